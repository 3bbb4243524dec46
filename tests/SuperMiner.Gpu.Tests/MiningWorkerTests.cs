/*
 * TestPool runs a loopback TLS server with a fresh self-signed certificate and answers one
 * JSON-RPC request per line. It replies to subscribe, authorize and submit, and sends one notify
 * right after the subscribe reply. It checks each submitted nonce against a system rebuilt from
 * the submitted extranonce2. Public fields set by each test change its replies, and counters
 * record connections and share outcomes. MiningWorkerTests drives a real MiningWorker against it
 * through Mine, which polls the worker's events until a condition holds, then cancels and collects
 * them for the assertions.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Miningcore.Abc.Consensus;

namespace SuperMiner.Gpu.Tests;

/// <summary>
/// A loopback Stratum-over-TLS pool that speaks as the desktop's synthetic pool does and checks
/// every submitted share against the job's system with AbcPow.
/// </summary>
internal sealed class TestPool : IDisposable
{
    internal const string Wallet = "r8682W2Z36AmxhLepvKCiFfSPr3YwYAzgTR27EikNtJq7PTxH";
    /// <summary>
    /// System hashes these two halves with extranonce1 and extranonce2 between them to get the
    /// coinbase hash.
    /// </summary>
    private const string Coinbase1 = "01000000010000ffffffff1103e0930404a1b2c3d4", Coinbase2 = "0800000000000000000100";
    private const string Branch = "1111111111111111111111111111111111111111111111111111111111111111";
    private const int Height = 300000;

    private readonly X509Certificate2 certificate;
    /// <summary>
    /// Port 0 lets the system choose a free port, which Config reads back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    private readonly string prevHash = AbcPow.Hex(RandomNumberGenerator.GetBytes(32));
    private readonly string extranonce1 = AbcPow.Hex(RandomNumberGenerator.GetBytes(4));
    private readonly Task serving;
    /// <summary>
    /// These are read on every request, so tests set them in the object initializer before the
    /// worker connects.
    /// </summary>
    internal int NBits = 24, ShareEquations = 24, Extranonce2Size = 4;
    internal bool Authorize = true;
    internal object? SubmitError;
    internal object? Notify;
    /// <summary>
    /// Updated with Interlocked on the serving task while the test thread reads them.
    /// </summary>
    internal int Connections, Verified, Invalid;

    internal TestPool()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Starts two minutes in the past so the certificate is already valid at the handshake, and
        // lasts one hour.
        using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-2), DateTimeOffset.UtcNow.AddHours(1));
        // Reloading through PKCS#12 gives a certificate loaded together with its private key,
        // which SslStream needs to act as server.
        certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pfx, "test"), "test");
        // The pin is lower-case hex SHA-256 of the DER certificate; one test passes it
        // upper-cased, so the worker must compare it without regard to case.
        Pin = Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
        listener.Start();
        serving = Task.Run(Serve);
    }

    internal string Pin { get; }

    /// <summary>
    /// Authorize accepts only the user test.00001, so StableWorkerIds must give device 0 the id
    /// 00001 on the machine running the tests.
    /// </summary>
    internal MinerConfig Config(string? pin) => new()
    {
        Host = "127.0.0.1",
        Port = ((IPEndPoint)listener.LocalEndpoint).Port,
        Wallet = Wallet,
        Worker = "test",
        CertificateSha256 = pin,
        Devices = [0],
        WorkerIds = GpuSolver.StableWorkerIds(GpuSolver.Devices())
    };

    private async Task Serve()
    {
        // Serves one client at a time, and each accepted TCP connection counts, even if its TLS
        // handshake fails.
        while (!stop.IsCancellationRequested)
        {
            using var tcp = await listener.AcceptTcpClientAsync(stop.Token);
            Interlocked.Increment(ref Connections);
            try
            {
                await using var tls = new SslStream(tcp.GetStream());
                // A client that refuses the certificate aborts here, so the catch clauses below
                // absorb the failure and the loop accepts the next connection.
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, stop.Token);
                using var reader = new StreamReader(tls);
                await using var writer = new StreamWriter(tls, new UTF8Encoding(false)) { AutoFlush = true };
                while (await reader.ReadLineAsync(stop.Token) is { } line)
                {
                    using var document = JsonDocument.Parse(line);
                    var id = document.RootElement.GetProperty("id").GetInt64();
                    var method = document.RootElement.GetProperty("method").GetString();
                    var p = document.RootElement.GetProperty("params");
                    // Any method not handled below gets the reply true with no error.
                    object? result = true, error = null;
                    if (method == "mining.subscribe") result = new object[] { new[] { "mining.notify", "sub" }, extranonce1, Extranonce2Size };
                    // True only if Authorize is set and the user and password are exactly
                    // test.00001 and the wallet.
                    if (method == "mining.authorize") result = Authorize && p[0].GetString() == "test.00001" && p[1].GetString() == Wallet;
                    if (method == "mining.submit")
                    {
                        // The bytes are read as an unsigned little-endian number, since
                        // isBigEndian defaults to false.
                        var nonce = new BigInteger(Convert.FromHexString(p[4].GetString()!), isUnsigned: true);
                        // A share counts as valid only for job-1 with a 64-hex-character nonce
                        // that passes ShareEquations under version 2, against the system rebuilt
                        // from the extranonce2 in p[2].
                        var valid = p[1].GetString() == "job-1" && p[4].GetString()!.Length == 64 &&
                            System(p[2].GetString()!).VerifyEquations(nonce, 2, ShareEquations);
                        Interlocked.Increment(ref valid ? ref Verified : ref Invalid);
                        // Shares are counted before SubmitError replaces the reply, so a rejected
                        // share still counts as Verified or Invalid.
                        if (SubmitError is not null) (result, error) = (null, SubmitError);
                    }
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { id, result, error }));
                    // The notify has a null id; Notify, when set, replaces the whole default
                    // params array.
                    if (method == "mining.subscribe")
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new { id = (object?)null, method = "mining.notify", @params = Notify ?? new object[]
                        {
                            "job-1", prevHash, Coinbase1, Coinbase2, new[] { Branch }, "0x20000000", NBits, "6553f100",
                            true, Height, ShareEquations
                        } }));
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
        }
    }

    /// <summary>
    /// The job's system for one extranonce2, rebuilt from coinb1, extranonce1, extranonce2, coinb2
    /// and the branch.
    /// </summary>
    private AbcPow System(string extranonce2)
    {
        // The coinbase hash is Hash256 over coinb1, extranonce1, extranonce2 and coinb2 in that
        // order.
        var merkle = AbcPow.Hash256(Convert.FromHexString(Coinbase1 + extranonce1 + extranonce2 + Coinbase2));
        merkle = AbcPow.Hash256([.. merkle, .. Convert.FromHexString(Branch)]);
        // The reversed prev hash is XORed with the merkle root, and the hash of that becomes the
        // seed, as Genesis does in AbcPowTests.
        var previous = Convert.FromHexString(prevHash).Reverse().ToArray();
        for (var i = 0; i < 32; i++) previous[i] ^= merkle[i];
        return new AbcPow(AbcPow.Hash256(previous), NBits, Height);
    }

    public void Dispose()
    {
        // Cancelling ends the pending awaits and stopping the listener ends the accept; Wait
        // surfaces the cancelled task as an AggregateException, which is ignored.
        stop.Cancel();
        listener.Stop();
        try { serving.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}

public class MiningWorkerTests
{
    /// <summary>
    /// Runs one worker against the pool, as the window does, until done says the events suffice or
    /// 60 seconds pass; returns the events and whether Run ended by itself.
    /// </summary>
    private static async Task<(List<JsonElement> Events, bool Ended)> Mine(
        MinerConfig config, Func<List<JsonElement>, bool> done)
    {
        // The worker calls back from its own thread, so events go into a concurrent queue, each
        // serialized to a JsonElement for lookup by property name.
        var events = new ConcurrentQueue<JsonElement>();
        using var cancel = new CancellationTokenSource();
        var worker = new MiningWorker(config, GpuSolver.Devices()[0], e => events.Enqueue(JsonSerializer.SerializeToElement(e)));
        var run = Task.Run(() => worker.Run(cancel.Token));
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Polls a snapshot every 50 ms until Run finishes, done returns true, or the 60-second
        // deadline passes.
        while (!run.IsCompleted && !done([.. events]) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // Read before cancelling, so it tells whether Run returned by itself rather than because
        // of the cancellation.
        var ended = run.IsCompleted;
        cancel.Cancel();
        // Throws a TimeoutException if Run is still going 15 s after the cancel, and rethrows any
        // fault from Run.
        await run.WaitAsync(TimeSpan.FromSeconds(15));
        return ([.. events], ended);
    }

    private static IEnumerable<JsonElement> Of(List<JsonElement> events, string state)
        => events.Where(e => e.GetProperty("state").GetString() == state);

    [Fact]
    public async Task SessionAuthorizesMinesAndGetsVerifiedSharesAccepted()
    {
        using var pool = new TestPool();
        var (events, ended) = await Mine(pool.Config(pool.Pin.ToUpperInvariant()), e =>
            Of(e, "share-response").Count() >= 3 && Of(e, "mining").Any());
        // The worker must still be running; only the test's cancel stops it.
        Assert.False(ended);
        Assert.Single(Of(events, "authorized"));
        var job = Assert.Single(Of(events, "job"));
        Assert.Equal(24, job.GetProperty("Equations").GetInt32());
        Assert.Equal(300000, job.GetProperty("Height").GetInt32());
        Assert.True(Of(events, "share-response").Last().GetProperty("acceptedShares").GetInt64() >= 3);
        Assert.True(Of(events, "mining").First().GetProperty("mps").GetDouble() > 0);
        Assert.True(pool.Verified >= 3);
        Assert.Equal(0, pool.Invalid);
        // A single connection shows the session never reconnected.
        Assert.Equal(1, pool.Connections);
    }

    [Fact]
    public async Task UsedUpSearchSpaceWaitsForANewJob()
    {
        // With 12 equations the space is 2^20, and an extranonce2 size of 0 leaves only one system
        // per job, so the worker soon runs out of space and must wait for a new job.
        using var pool = new TestPool { NBits = 12, ShareEquations = 12, Extranonce2Size = 0 };
        var (events, _) = await Mine(pool.Config(pool.Pin), e => Of(e, "waiting-job").Any());
        Assert.NotEmpty(Of(events, "waiting-job"));
        Assert.True(pool.Verified > 0);
        Assert.Equal(0, pool.Invalid);
    }

    [Fact]
    public async Task WrongPinNeverAuthorizesAndReconnects()
    {
        using var pool = new TestPool();
        // A well-formed pin that differs from the certificate's hash must make the worker refuse
        // the server and report reconnecting.
        var (events, _) = await Mine(pool.Config(new string('0', 64)), e => Of(e, "reconnecting").Any());
        Assert.NotEmpty(Of(events, "reconnecting"));
        Assert.Empty(Of(events, "authorized"));
    }

    [Fact]
    public async Task RefusedLoginEndsRun()
    {
        using var pool = new TestPool { Authorize = false };
        // done never holds, so the loop stops early only if Run ends; ended and a single
        // connection show that a refused login ends Run without retrying.
        var (events, ended) = await Mine(pool.Config(pool.Pin), _ => false);
        Assert.True(ended);
        Assert.Single(Of(events, "auth-rejected"));
        Assert.Equal(1, pool.Connections);
    }

    [Fact]
    public async Task RejectedShareReportsThePoolsCode()
    {
        // The error array carries a code and a message; the event must carry code 23 and count one
        // rejection, and no share-response may appear.
        using var pool = new TestPool { SubmitError = new object?[] { 23, "low difficulty share", null } };
        var (events, _) = await Mine(pool.Config(pool.Pin), e => Of(e, "share-rejected").Any());
        var rejected = Of(events, "share-rejected").First();
        Assert.Equal(23, rejected.GetProperty("code").GetInt32());
        Assert.Equal(1, rejected.GetProperty("rejectedShares").GetInt64());
        Assert.Empty(Of(events, "share-response"));
    }

    [Fact]
    public async Task MalformedNotifyIsAProtocolError()
    {
        // A notify with only a job id and a non-hex second field must raise protocol-error and
        // produce no job event.
        using var pool = new TestPool { Notify = new object[] { "job-1", "not hex" } };
        var (events, _) = await Mine(pool.Config(pool.Pin), e => Of(e, "protocol-error").Any());
        Assert.NotEmpty(Of(events, "protocol-error"));
        Assert.Empty(Of(events, "job"));
    }

    [Fact]
    public void ValidateRefusesBadWorkerNamesAndPins()
    {
        // The pin mixes upper-case 'A' and lower-case 'f' characters and must still pass.
        var config = new MinerConfig
        {
            Host = "localhost", Port = 3335, Wallet = TestPool.Wallet, Worker = "rig-1_a", DutyPercent = 80,
            CertificateSha256 = new string('A', 32) + new string('f', 32),
            WorkerIds = new Dictionary<int, string> { [0] = "00001" }
        };
        config.Validate();
        Assert.Equal("rig-1_a.00001", config.Username(0));
        // Refused names: empty, containing a space, non-ASCII, containing a newline, and 51
        // characters long.
        foreach (var worker in new[] { "", "a b", "名字", "w\n", new string('w', 51) })
        {
            config.Worker = worker;
            Assert.ThrowsAny<Exception>(config.Validate);
        }
        config.Worker = "rig";
        // A 63-character pin and a 64-character pin containing the non-hex 'g' are both refused.
        foreach (var pin in new[] { new string('a', 63), new string('a', 63) + "g" })
        {
            config.CertificateSha256 = pin;
            Assert.ThrowsAny<Exception>(config.Validate);
        }
    }
}
