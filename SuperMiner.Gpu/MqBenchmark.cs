using System.Diagnostics;
using System.Security.Cryptography;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu;

/// <summary>
/// Measures a card without a pool, so the user can compare cards and settings before mining.
/// </summary>
public static class MqBenchmark
{
    /// <summary>
    /// Today's mainnet sizes: 41 equations, and a height that selects the current generator.
    /// </summary>
    private const int NBits = 41, Height = 267120;

    /// <summary>
    /// Runs the mining solver on a system from a random seed for the given seconds and returns the
    /// rate in MP/s (millions of candidates per second, as the worker reports it) and the number of
    /// full solutions found and verified.
    /// </summary>
    public static (double Rate, int Solutions) Measure(GpuDevice device, int seconds, CancellationToken token)
    {
        var pow = new AbcPow(RandomNumberGenerator.GetBytes(32), NBits, Height);
        using var solver = new GpuSolver(device);
        var watch = Stopwatch.StartNew();
        long evaluated = 0;
        var solutions = 0;
        ulong position = 0;
        while (watch.Elapsed.TotalSeconds < seconds && position < GpuSolver.Space(pow))
        {
            token.ThrowIfCancellationRequested();
            var batch = solver.Search(pow, NBits, position);
            evaluated += batch.Evaluated;
            solutions += batch.Nonces.Length;
            position = batch.Next;
        }
        return (evaluated / watch.Elapsed.TotalSeconds / 1e6, solutions);
    }
}
