using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu;

/// <summary>
/// Mines with one card over its own Stratum-over-TLS connection and tells the window what happens
/// through report, one object per event whose state property names it.
/// </summary>
public sealed class MiningWorker(MinerConfig config, GpuDevice device, Action<object> report)
{
    /// <summary>
    /// The wait before a new connection, so that a pool that is down is not hammered.
    /// </summary>
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReportEvery = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The kernel holds a nonce in 64 bits, so a system may have at most 56 equations.
    /// </summary>
    private const int MaxEquations = 56;

    private long accepted, rejected;

    /// <summary>
    /// Reconnects after every failure until the token is cancelled; only a refused login ends it
    /// early, since retrying the same credentials cannot succeed.
    /// </summary>
    public async Task Run(CancellationToken token)
    {
        GpuSolver? solver = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    solver ??= new GpuSolver(device);
                    if (!await Session(solver, token)) return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (OpenClException ex)
                {
                    solver?.Dispose();
                    solver = null;
                    report(new { state = "gpu-error", error = ex.Message });
                }
                catch (InvalidDataException ex)
                {
                    report(new { state = "protocol-error", error = ex.Message });
                }
                catch (Exception ex)
                {
                    report(new { state = "reconnecting", error = ex.Message });
                }
                try { await Task.Delay(Pause, token); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally
        {
            solver?.Dispose();
        }
    }

    /// <summary>
    /// One connection: subscribe, authorize, then mine until the connection, the pool's data or the
    /// card fails (thrown) or the login is refused (false). The connection is closed on every way
    /// out.
    /// </summary>
    private async Task<bool> Session(GpuSolver solver, CancellationToken token)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(config.Host, config.Port, token);
        await using Stream connection = config.Tls ? new SslStream(tcp.GetStream(), false, Trusted) : tcp.GetStream();
        if (connection is SslStream tls)
            await tls.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions { TargetHost = config.Host }, token);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        var link = new Link(new StreamWriter(connection, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true });
        var reading = Read(link, new StreamReader(connection, Encoding.UTF8), session.Token);
        var mining = Task.CompletedTask;
        try
        {
            var subscribed = await link.Call("mining.subscribe", ["SuperMiner"], reading, session.Token);
            if (subscribed.Error is not null || subscribed.Result.ValueKind != JsonValueKind.Array ||
                subscribed.Result.GetArrayLength() < 3 ||
                !subscribed.Result[2].TryGetInt32(out var size) || size is < 0 or > 8)
                throw new InvalidDataException("mining.subscribe 的应答无效");
            var extranonce1 = Convert.FromHexString(subscribed.Result[1].GetString()!);
            var username = config.Username(device.Index);
            var authorized = await link.Call("mining.authorize", [username, config.Wallet], reading, session.Token);
            if (authorized.Error is not null || authorized.Result.ValueKind != JsonValueKind.True)
            {
                report(new
                {
                    state = "auth-rejected",
                    error = (authorized.Error ?? authorized.Result).GetRawText()
                });
                return false;
            }
            report(new { state = "authorized" });
            mining = Task.Run(() => Mine(solver, link, username, extranonce1, size, session.Token));
            await await Task.WhenAny(reading, mining);
            throw new IOException("连接已结束");
        }
        finally
        {
            session.Cancel();
            tcp.Dispose();
            try { await Task.WhenAll(reading, mining); } catch { }
        }
    }

    private bool Trusted(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        => config.CertificateSha256 is { } pin
            ? certificate != null && string.Equals(pin,
                Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())),
                StringComparison.OrdinalIgnoreCase)
            : errors == SslPolicyErrors.None;

    /// <summary>
    /// Takes every line the pool sends: replies complete their call or count a share, a notify
    /// replaces the current job. Ends only by throwing, when the pool closes or sends nonsense.
    /// </summary>
    private async Task Read(Link link, StreamReader reader, CancellationToken token)
    {
        while (true)
        {
            var line = await reader.ReadLineAsync(token) ?? throw new IOException("矿池关闭了连接");
            if (line.Length == 0) continue;
            try { Handle(link, line); }
            catch (Exception ex) when (ex is not InvalidDataException)
            {
                throw new InvalidDataException("矿池数据无效：" + ex.Message, ex);
            }
        }
    }

    private void Handle(Link link, string line)
    {
        using var document = JsonDocument.Parse(line);
        var message = document.RootElement;
        if (message.TryGetProperty("method", out var method))
        {
            if (method.GetString() == "mining.notify")
                link.Job = Job.Parse(message.GetProperty("params"));
            return;
        }
        var id = message.GetProperty("id").GetInt64();
        var reply = new Reply(message.TryGetProperty("result", out var result) ? result.Clone() : default,
            message.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null
                ? error.Clone()
                : null);
        if (link.Calls.TryRemove(id, out var call)) call.TrySetResult(reply);
        else if (link.Submits.TryRemove(id, out _)) Counted(reply);
    }

    /// <summary>
    /// A share counts as accepted when the pool answers true or an object without an error.
    /// </summary>
    private void Counted(Reply reply)
    {
        if (reply.Error is null && reply.Result.ValueKind is JsonValueKind.True or JsonValueKind.Object)
        {
            report(new { state = "share-response", acceptedShares = Interlocked.Increment(ref accepted), result = reply.Result });
            return;
        }
        var error = reply.Error;
        var code = error?.ValueKind == JsonValueKind.Array && error.Value.GetArrayLength() > 0 ? error.Value[0]
            : error?.ValueKind == JsonValueKind.Object && error.Value.TryGetProperty("code", out var value) ? value
            : (JsonElement?)null;
        report(new { state = "share-rejected", rejectedShares = Interlocked.Increment(ref rejected), code });
    }

    /// <summary>
    /// Searches the newest job in short launches: every extranonce2 in turn gives a new system of
    /// 2^n nonces, and each solution is submitted at once. After a launch that took t, the card
    /// rests t·(100 − duty)/duty.
    /// </summary>
    private async Task Mine(GpuSolver solver, Link link, string username, byte[] extranonce1, int size, CancellationToken token)
    {
        var last = size >= 8 ? ulong.MaxValue : (1UL << (8 * size)) - 1;
        Job? job = null;
        AbcPow? pow = null;
        var extranonce2 = new byte[size];
        ulong counter = 0, position = 0;
        long evaluated = 0;
        var rate = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(link.Job, job))
            {
                job = link.Job!;
                counter = position = 0;
                Array.Clear(extranonce2);
                pow = job.System(extranonce1, extranonce2);
                report(new { state = "job", job.Height, Equations = job.NBits, job.ShareEquations });
            }
            if (pow is null || job is null)
            {
                await Task.Delay(100, token);
                continue;
            }
            var watch = Stopwatch.StartNew();
            var batch = solver.Search(pow, job.ShareEquations, position);
            var busy = watch.Elapsed;
            evaluated += batch.Evaluated;
            foreach (var nonce in batch.Nonces)
            {
                var bytes = new byte[32];
                nonce.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
                await link.Submit(username, job.Id, AbcPow.Hex(extranonce2), job.NTime, AbcPow.Hex(bytes));
            }
            position = batch.Next;
            if (position == GpuSolver.Space(pow))
            {
                if (counter == last)
                {
                    pow = null;
                    report(new { state = "waiting-job" });
                    continue;
                }
                position = 0;
                var bytes = new byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(bytes, ++counter);
                bytes.AsSpan(0, size).CopyTo(extranonce2);
                pow = job.System(extranonce1, extranonce2);
            }
            if (config.DutyPercent < 100)
                await Task.Delay(busy * (100 - config.DutyPercent) / config.DutyPercent, token);
            if (rate.Elapsed >= ReportEvery)
            {
                report(new
                {
                    state = "mining",
                    mps = evaluated / rate.Elapsed.TotalSeconds / 1e6,
                    acceptedShares = Interlocked.Read(ref accepted),
                    rejectedShares = Interlocked.Read(ref rejected)
                });
                evaluated = 0;
                rate.Restart();
            }
        }
    }

    private sealed record Reply(JsonElement Result, JsonElement? Error);

    /// <summary>
    /// The shared state of one connection: the writer, the calls waiting for their reply, the
    /// submits not yet answered and the newest job.
    /// </summary>
    private sealed class Link(StreamWriter writer)
    {
        private readonly SemaphoreSlim writing = new(1, 1);
        private long nextId;
        internal readonly ConcurrentDictionary<long, TaskCompletionSource<Reply>> Calls = new();
        internal readonly ConcurrentDictionary<long, bool> Submits = new();
        internal volatile Job? Job;

        private async Task Send(long id, string method, object[] parameters)
        {
            var line = JsonSerializer.Serialize(new { id, method, @params = parameters });
            await writing.WaitAsync();
            try { await writer.WriteLineAsync(line); }
            finally { writing.Release(); }
        }

        /// <summary>
        /// Sends a request and waits for its reply, or for the reader to fail, which then throws
        /// here too.
        /// </summary>
        internal async Task<Reply> Call(string method, object[] parameters, Task reading, CancellationToken token)
        {
            var reply = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            var id = Interlocked.Increment(ref nextId);
            Calls[id] = reply;
            await Send(id, method, parameters);
            await await Task.WhenAny(reply.Task, reading).WaitAsync(token);
            return await reply.Task;
        }

        internal Task Submit(string username, string job, string extranonce2, string ntime, string nonce)
        {
            var id = Interlocked.Increment(ref nextId);
            Submits[id] = true;
            return Send(id, "mining.submit", [username, job, extranonce2, ntime, nonce]);
        }
    }

    /// <summary>
    /// One mining.notify: [jobId, prevHash, coinb1, coinb2, branches, version, nbits, ntime, clean,
    /// height, shareEquations].
    /// </summary>
    private sealed record Job(string Id, byte[] Previous, byte[] Coinbase1, byte[] Coinbase2,
        byte[][] Branches, int NBits, string NTime, int Height, int ShareEquations)
    {
        internal static Job Parse(JsonElement p)
        {
            var previous = Convert.FromHexString(p[1].GetString()!);
            Array.Reverse(previous);
            var job = new Job(p[0].GetString()!, previous, Convert.FromHexString(p[2].GetString()!),
                Convert.FromHexString(p[3].GetString()!),
                p[4].EnumerateArray().Select(b => Convert.FromHexString(b.GetString()!)).ToArray(),
                p[6].GetInt32(), p[7].GetString()!, p[9].GetInt32(), p[10].GetInt32());
            if (previous.Length != 32 || job.Branches.Any(b => b.Length != 32) ||
                job.NBits is < 1 or > MaxEquations || job.ShareEquations < 1 || job.ShareEquations > job.NBits)
                throw new InvalidDataException("mining.notify 的字段超出范围");
            return job;
        }

        /// <summary>
        /// The system for one extranonce2: the coinbase (coinb1, the session's extranonce1,
        /// extranonce2, coinb2) is folded up the merkle branches, and the seed is SHA256d of
        /// prevHash XOR that root.
        /// </summary>
        internal AbcPow System(byte[] extranonce1, byte[] extranonce2)
        {
            var merkle = AbcPow.Hash256([.. Coinbase1, .. extranonce1, .. extranonce2, .. Coinbase2]);
            foreach (var branch in Branches)
                merkle = AbcPow.Hash256([.. merkle, .. branch]);
            var seed = new byte[32];
            for (var i = 0; i < 32; i++) seed[i] = (byte)(Previous[i] ^ merkle[i]);
            return new AbcPow(AbcPow.Hash256(seed), NBits, Height);
        }
    }
}
