using System.Numerics;
using System.Security.Cryptography;

namespace Miningcore.Abc.Consensus;

/// <summary>
/// The MQ system of one block: nbits quadratic equations over GF(2) in nbits + 8 variables, whose
/// coefficients are drawn from the seed by the generator that the block height selects. A nonce
/// is a proof of work when its low bits solve the equations.
/// </summary>
public sealed class AbcPow
{
    /// <summary>
    /// The heights at which the chain moved to its second and third coefficient generator.
    /// </summary>
    private const int SecondGenerator = 25217, ThirdGenerator = 267120;

    /// <summary>
    /// One bit string per equation, Terms bits long: x_i·x_j for i &lt; j (i outer), then x_i, then
    /// the constant.
    /// </summary>
    private readonly ulong[][] coefficients;

    public AbcPow(byte[] seed, int nbits, int height)
    {
        Equations = nbits;
        Variables = nbits + 8;
        Terms = 1 + Variables * (Variables + 1) / 2;
        coefficients = new ulong[nbits][];
        if (height < SecondGenerator)
        {
            // G1 draws one bit string and rotates it right once more for every equation.
            var hash = SHA256.HashData(seed);
            var drawn = Draw(ref hash);
            for (var e = 0; e < nbits; e++)
            {
                coefficients[e] = new ulong[(Terms + 63) / 64];
                for (var j = 0; j < Terms; j++)
                    if (Bit(drawn, ((j - e - 1) % Terms + Terms) % Terms))
                        coefficients[e][j / 64] |= 1UL << (j % 64);
            }
            return;
        }
        // G2 and G3 run one hash chain through all equations, dropping what is left of the hash
        // that completes each one; G3 only starts the chain from SHA-512 of the seed.
        var chain = SHA256.HashData(height < ThirdGenerator ? seed : SHA512.HashData(seed));
        for (var e = 0; e < nbits; e++)
            coefficients[e] = Draw(ref chain);
    }

    public int Equations { get; }
    public int Variables { get; }
    public int Terms { get; }

    /// <summary>
    /// Hashes the chain forward and collects the bits of every new hash, low bit of byte 0 first,
    /// until one equation's worth of Terms bits is filled.
    /// </summary>
    private ulong[] Draw(ref byte[] chain)
    {
        var bits = new ulong[(Terms + 63) / 64];
        for (var k = 0; k < Terms;)
        {
            chain = SHA256.HashData(chain);
            for (var b = 0; b < 256 && k < Terms; b++, k++)
                if ((chain[b / 8] >> (b % 8) & 1) != 0)
                    bits[k / 64] |= 1UL << (k % 64);
        }
        return bits;
    }

    private static bool Bit(ulong[] bits, int k) => (bits[k / 64] >> (k % 64) & 1) != 0;

    /// <summary>
    /// The solver's form of the first count equations (at most 64): one word per term, in term
    /// order, whose bit e is that term's coefficient in equation e.
    /// </summary>
    public ulong[] Words(int count)
    {
        var words = new ulong[Terms];
        for (var e = 0; e < Math.Min(count, 64); e++)
            for (var t = 0; t < Terms; t++)
                if (Bit(coefficients[e], t))
                    words[t] |= 1UL << e;
        return words;
    }

    /// <summary>
    /// True when the nonce, read as a little-endian number whose bit i is x_i, satisfies equations
    /// 0 to count − 1. From version 2 on, 2^128 − 1 is the node's "no solution" marker and never
    /// counts as a proof.
    /// </summary>
    public bool VerifyEquations(BigInteger nonce, int version, int count)
    {
        if (version > 1 && nonce == (BigInteger.One << 128) - 1) return false;
        var bytes = nonce.ToByteArray(isUnsigned: true, isBigEndian: false);
        var x = new bool[Variables];
        for (var i = 0; i < Variables && i / 8 < bytes.Length; i++)
            x[i] = (bytes[i / 8] >> (i % 8) & 1) != 0;
        for (var e = 0; e < count; e++)
        {
            var equation = coefficients[e];
            var value = Bit(equation, Terms - 1);
            var k = 0;
            for (var i = 0; i < Variables; i++)
                for (var j = i + 1; j < Variables; j++, k++)
                    value ^= x[i] && x[j] && Bit(equation, k);
            for (var i = 0; i < Variables; i++, k++)
                value ^= x[i] && Bit(equation, k);
            if (value) return false;
        }
        return true;
    }

    /// <summary>
    /// SHA-256 applied twice, the chain's hash for coinbases, merkle steps and seeds.
    /// </summary>
    public static byte[] Hash256(byte[] data) => SHA256.HashData(SHA256.HashData(data));

    public static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
}
