/*
 * Runs against the OpenCL devices actually present, using the first one. The tests cover device
 * listing, worker-id order and default device choice, a full search of a small system compared
 * with brute-force verification, and the benchmark's rate and cancellation.
 */
using System.Numerics;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu.Tests;

public class GpuSolverTests
{
    [Fact]
    public void DevicesListsTheOpenClDevice()
    {
        var device = GpuSolver.Devices()[0];
        Assert.Equal(0, device.Index);
        Assert.False(string.IsNullOrWhiteSpace(device.Name));
    }

    [Fact]
    public void DiscreteCardsComeFirstAndAreTheDefault()
    {
        GpuDevice cpu = new(0, "cpu", false, true), integrated = new(1, "igpu", true, true),
            discrete = new(2, "dgpu", true, false);
        var ids = GpuSolver.StableWorkerIds([cpu, integrated, discrete]);
        // Discrete card index 2 gets 00001, then the CPU at index 0 gets 00002, and the integrated
        // GPU at index 1 gets 00003.
        Assert.Equal(["00002", "00003", "00001"], new[] { ids[0], ids[1], ids[2] });
        Assert.Equal([discrete], GpuSolver.DefaultDevices([cpu, integrated, discrete]));
        // When no discrete card is present, every device given is the default.
        Assert.Equal([cpu, integrated], GpuSolver.DefaultDevices([cpu, integrated]));
    }

    [Fact]
    public void SolverFindsExactlyTheSolutionsOfASmallSystem()
    {
        var pow = new AbcPow(AbcPow.Hash256([7]), 12, 300000);
        using var solver = new GpuSolver(GpuSolver.Devices()[0]);
        var found = new List<BigInteger>();
        long evaluated = 0;
        // Each batch reports where the next batch starts, so the loop covers the whole space once.
        for (ulong position = 0; position < GpuSolver.Space(pow);)
        {
            var batch = solver.Search(pow, 12, position);
            found.AddRange(batch.Nonces);
            evaluated += batch.Evaluated;
            position = batch.Next;
        }
        var expected = Enumerable.Range(0, 1 << 20).Select(x => new BigInteger(x))
            .Where(x => pow.VerifyEquations(x, 1, 12));
        // For 12 equations the space is 2^20 = 1,048,576 candidates, all evaluated once, and the
        // solutions found must match the brute-force set in any order.
        Assert.Equal(1L << 20, evaluated);
        Assert.Equal(expected.Order(), found.Order());
    }

    [Fact]
    public void BenchmarkMeasuresARateAndStopsWhenCancelled()
    {
        var device = GpuSolver.Devices()[0];
        Assert.True(MqBenchmark.Measure(device, 1, CancellationToken.None).Rate > 0);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The token fires after 500 ms, so a 60-second run must throw well within 10 s, which
        // requires Measure to check the token between batches.
        Assert.ThrowsAny<OperationCanceledException>(() => MqBenchmark.Measure(device, 60, cancel.Token));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
