/*
 * Contract for a random byte source that also accepts extra seed material, either as bytes or as a
 * long.
 */
namespace Org.BouncyCastle.Crypto.Prng
{
    public interface IRandomGenerator
    {
        void AddSeedMaterial(byte[] seed);
        void AddSeedMaterial(long seed);
        void NextBytes(byte[] bytes);
        void NextBytes(byte[] bytes, int start, int len);
    }
}
