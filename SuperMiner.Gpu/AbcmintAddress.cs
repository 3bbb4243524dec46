using System.Numerics;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu;

/// <summary>
/// Checks wallet addresses before they reach the pool, so a typo is refused in the form instead of
/// paying out to nobody.
/// </summary>
public static class AbcmintAddress
{
    /// <summary>
    /// Base58 with 8 and 1 swapped, so leading zero bytes are written as 8.
    /// </summary>
    private const string Alphabet = "823456719ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

    /// <summary>
    /// An address is version (0 mainnet, 111 testnet) ‖ 32-byte key id ‖ the first 3 bytes of
    /// SHA256d over the first 33.
    /// </summary>
    public static bool IsValid(string address, bool testnet)
    {
        var value = BigInteger.Zero;
        foreach (var c in address)
        {
            var digit = Alphabet.IndexOf(c);
            if (digit < 0) return false;
            value = value * 58 + digit;
        }
        var zeros = address.TakeWhile(c => c == Alphabet[0]).Count();
        var bytes = new byte[zeros].Concat(value.IsZero
            ? []
            : value.ToByteArray(isUnsigned: true, isBigEndian: true)).ToArray();
        if (bytes.Length != 36 || bytes[0] != (testnet ? 111 : 0)) return false;
        var checksum = AbcPow.Hash256(bytes[..33]);
        return checksum.AsSpan(0, 3).SequenceEqual(bytes.AsSpan(33));
    }
}
