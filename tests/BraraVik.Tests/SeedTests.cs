/*
 * Checks that ThreadedSeedGenerator returns exactly the sixteen bytes requested, in both fast and
 * slow modes.
 */
using Org.BouncyCastle.Crypto.Prng;
using Xunit;

namespace BraraVik.Tests
{
    public class SeedTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GenerateSeed_GivesTheBytesAskedFor(bool fast)
        {
            Assert.Equal(16, new ThreadedSeedGenerator().GenerateSeed(16, fast).Length);
        }
    }
}
