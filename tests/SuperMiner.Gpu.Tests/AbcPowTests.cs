/*
 * Checks AbcPow against the genesis block and small made-up systems, covering full and partial
 * equation checks, the version rule for the no-solution marker, and the heights where the
 * generator changes. It also checks that AbcmintAddress accepts an address only on its own network
 * and only unaltered.
 */
using System.Numerics;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu.Tests;

public class AbcPowTests
{
    private const long GenesisNonce = 0x1ee7340a9a1d6;

    /// <summary>
    /// The chain's genesis block: the seed is SHA256d of the zero prev hash XOR the merkle root.
    /// </summary>
    private static AbcPow Genesis()
    {
        var merkle = Convert.FromHexString("aef6a6cb3767fa5d965b10f9d1e3e183ddea21a5f7ffce9bd7a86c065e7c6865");
        // The root is reversed before hashing, the same order TestPool.System gives its prev hash
        // before the XOR.
        Array.Reverse(merkle);
        return new AbcPow(AbcPow.Hash256(merkle), 41, 0);
    }

    [Fact]
    public void GenesisNonceSolvesAllEquationsAndOneFlippedBitDoesNot()
    {
        var pow = Genesis();
        Assert.True(pow.VerifyEquations(GenesisNonce, 1, 41));
        // Flipping only the lowest nonce bit must make at least one of the 41 equations fail.
        Assert.False(pow.VerifyEquations(GenesisNonce ^ 1, 1, 41));
    }

    [Fact]
    public void ShareCountChecksOnlyTheFirstEquations()
    {
        var pow = Genesis();
        // Finds a nonce below 65536 that passes the first 8 equations but not all 41; First
        // throws, failing the test, if there is none.
        var nonce = Enumerable.Range(0, 1 << 16).Select(x => new BigInteger(x))
            .First(x => pow.VerifyEquations(x, 1, 8) && !pow.VerifyEquations(x, 1, 41));
        Assert.True(pow.VerifyEquations(nonce, 2, 8));
        // Bits from n up are not variables, so they change nothing.
        Assert.True(pow.VerifyEquations(GenesisNonce | BigInteger.One << 49, 1, 41));
    }

    [Fact]
    public void NoSolutionMarkerIsRefusedFromVersionTwo()
    {
        var pow = Genesis();
        // All 128 bits set: version 1 accepts it with zero equations, version 2 refuses it.
        var marker = (BigInteger.One << 128) - 1;
        Assert.True(pow.VerifyEquations(marker, 1, 0));
        Assert.False(pow.VerifyEquations(marker, 2, 0));
    }

    [Fact]
    public void HeightSelectsTheGeneratorAtItsBoundaries()
    {
        var seed = AbcPow.Hash256([1, 2, 3]);
        ulong[] At(int height) => new AbcPow(seed, 12, height).Words(12);
        // The generator changes between 25216 and 25217, stays the same up to 267119, and changes
        // again at 267120, the height MqBenchmark uses.
        Assert.NotEqual(At(25216), At(25217));
        Assert.Equal(At(25217), At(267119));
        Assert.NotEqual(At(267119), At(267120));
    }

    [Theory]
    [InlineData("r8682W2Z36AmxhLepvKCiFfSPr3YwYAzgTR27EikNtJq7PTxH", true)]
    [InlineData("8QuKs7NwfvQNKdXNTvCj3xPmP4JV6Bn5iwDGquiCsQR1617TJ", false)]
    public void AddressIsValidOnlyOnItsOwnNetworkAndUnchanged(string address, bool testnet)
    {
        Assert.True(AbcmintAddress.IsValid(address, testnet));
        Assert.False(AbcmintAddress.IsValid(address, !testnet));
        // Swaps the character at index 20 for 'a' or 'b', whichever differs, so the address
        // checksum must fail.
        var changed = address[..20] + (address[20] == 'a' ? 'b' : 'a') + address[21..];
        Assert.False(AbcmintAddress.IsValid(changed, testnet));
    }
}
