/*
 * Builds random seed bytes from thread timing: a thread-pool worker increments a shared counter in
 * a tight loop while the calling thread samples it. Timing differences between the two threads
 * make the sampled values vary. Each call of the outer method creates a new inner generator, so
 * the counter and stop flag belong to one call. The event is static and shared by every instance.
 */
using System;
using System.Threading;
namespace Org.BouncyCastle.Crypto.Prng
{
    public class ThreadedSeedGenerator
    {
        /// <summary>
        /// Both arguments pass straight through to a fresh generator, so no counter state carries
        /// over between calls.
        /// </summary>
        public byte[] GenerateSeed(
            int	 numBytes,
            bool fast) {
            return new SeedGenerator().GenerateSeed(
                numBytes,
                fast); }
        private class SeedGenerator
        {
            private static ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

            /// <summary>
            /// Volatile so that each thread sees the other's writes to the counter and the stop
            /// flag.
            /// </summary>
            private volatile int counter = 0;
            private volatile bool stop = false;
            private void Run(object ignored)
            {
                while (!stop)
                    counter++;
            }

            public byte[] GenerateSeed(int numBytes, bool fast)
            {
                counter = 0; //counter reset
                stop = false; //stop flag reset
                byte[] result = new byte[numBytes]; //var init
                int last = 0;
                // Fast mode takes one sample per byte. Slow mode takes eight samples per byte, one
                // bit each, so numBytes 2 gives end 16.
                int end = fast ? numBytes : numBytes * 8;

                try
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(Run)); //System.ThreadPool calling Run(), Run() fires "while (!stop) counter++;" increased indefinitely until stop flag = true
                    _manualResetEvent.Set();

                    for (int i = 0; i < end; ++i)
                    {

                        // Waits until the worker has moved the counter past the previous sample,
                        // so each sample is a fresh value.
                        while (counter == last)
                        {
                            try
                            {
                                _manualResetEvent.WaitOne(1); //ManualResetEvent.WaitOne() wait signal and 1: TimeSpan Value=1 ms
                            }
                            catch (Exception)
                            {
                                // ignore
                            }
                        }
                        last = counter;
                        if (fast)
                        {
                            // Keeps only the low 8 bits of the counter.
                            result[i] = (byte)last;
                        }
                        else
                        {
                            int v = i / 8;
                            // Shifts in the counter's lowest bit. With i from 0 to 7 this fills
                            // result[0], and with i from 8 to 15 it fills result[1].
                            result[v] = (byte)((((uint)result[v]) << 1) | (last & 1));
                        }
                    }
                }
                finally
                {
                    _manualResetEvent.Reset();  //ManualResetEvent.Reset() setting non-signaled
                    // Ends the worker's loop even if sampling throws.
                    stop = true; //stop flag for escaping the Run(), Run() while loop
                }
                return result;
            }
        }
    }
}
