/*
 * Drives the main window through an end-to-end GUI run, recording each passed check and stopping
 * at the first failure. It first runs desktop and idle-state checks: defaults, tray, page
 * scrolling under the GPU grid, hide and restore, the benchmark, and input rejection. It then
 * starts a loopback TLS server that speaks line-based JSON Stratum, accepts two client
 * connections, hands out a job and verifies each submitted share through PowFor. The window is
 * pointed at that server and started twice, each time waiting for accepted shares and then
 * stopping. Proof lines, logs, row state and PNG screenshots go to the output directory.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Miningcore.Abc.Consensus;
using SuperMiner.Gpu;

namespace SuperMiner.Desktop;

internal static class UiSmoke
{
    /// <summary>
    /// These hex coinbase halves and merkle branches are sent in every mining.notify, and PowFor
    /// reuses the same values to rebuild the work a share is checked against, so both places must
    /// stay identical.
    /// </summary>
    private static readonly string Coinbase1 =
        "0100000001" + new string('0', 64) + "ffffffff1103e0930404a1b2c3d4";
    private static readonly string Coinbase2 =
        "08" + new string('0', 16) + "0100e40b54020000002576aa20" + new string('0', 64) +
        "88ac00000000";
    private static readonly string[] Branches =
    [
        "1111111111111111111111111111111111111111111111111111111111111111",
        "2222222222222222222222222222222222222222222222222222222222222222"
    ];
    /// <summary>
    /// These are shared by the notify parameters and the share verification; changing one side
    /// alone makes every submitted share fail.
    /// </summary>
    private const int NBits = 41, Height = 300000, ShareEquations = 33;
    private const int Version = 2;
    private const string Wallet =
        "r8682W2Z36AmxhLepvKCiFfSPr3YwYAzgTR27EikNtJq7PTxH";

    internal static async Task Run(MainWindow window, string output)
    {
        output = Path.GetFullPath(output);
        Directory.CreateDirectory(output);
        var proof = new List<string>();
        // Every check goes through here: a failure throws with the check's name and ends the run,
        // while a pass is appended to proof, which the finally block writes out even after a
        // failure.
        void Check(bool ok, string name)
        {
            if (!ok) throw new Exception(name);
            proof.Add($"PASS {name}");
        }
        DesktopChecks.Run(output, Check);
        // Waits for the window's Ready task before any of its rows or controls are inspected.
        await window.Ready;
        Check(window.Rows.Count > 0, "OpenCL devices shown in GUI");
        Check(window.TrayVisible, "native tray icon created");
        Check(window.RememberAddress.IsChecked != true && window.AutoStart.IsChecked != true,
            "remember and startup default off");
        // At 620 pixels the page must become scrollable, as the next check requires, so the wheel
        // has somewhere to scroll.
        window.Height = 620;
        window.UpdateLayout();
        window.PageScroll.ScrollToTop();
        Check(window.PageScroll.ScrollableHeight > 0, "page scrollable for wheel test");
        var wheelTarget = MainWindow.FindScrollViewer(window.GpuGrid)
                          ?? (UIElement)window.GpuGrid;
        // Simulates one downward notch (delta -120) over the grid. The tunnelling preview event is
        // raised first, and the bubbling wheel event only if nothing handled the preview,
        // mirroring WPF's own routing pair.
        var preview = new MouseWheelEventArgs(Mouse.PrimaryDevice,
            Environment.TickCount, -120)
        {
            RoutedEvent = UIElement.PreviewMouseWheelEvent
        };
        wheelTarget.RaiseEvent(preview);
        if (!preview.Handled)
            wheelTarget.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,
                Environment.TickCount, -120)
            {
                RoutedEvent = UIElement.MouseWheelEvent
            });
        window.UpdateLayout();
        var gridScroll = MainWindow.FindScrollViewer(window.GpuGrid);
        // The page, not the grid, must have moved. The check name carries offsets for diagnosis,
        // and gridScrollable shows as -1 when the grid has no ScrollViewer.
        Check(window.PageScroll.VerticalOffset > 0,
            $"mouse wheel over GPU grid scrolls the page " +
            $"[pageOffset={window.PageScroll.VerticalOffset:0.##} " +
            $"pageScrollable={window.PageScroll.ScrollableHeight:0.##} " +
            $"gridScrollable={gridScroll?.ScrollableHeight ?? -1:0.##} " +
            $"previewHandled={preview.Handled}]");
        window.PageScroll.ScrollToTop();
        window.Height = 820;
        window.UpdateLayout();
        window.HideToTray();
        Check(!window.IsVisible, "hide to tray hides main window");
        window.RestoreFromTray();
        Check(window.IsVisible, "restore from tray shows main window");
        await window.RunBenchmark(1);
        Check(window.PerformanceText.Text.Contains("合成检测") && !window.IsBusy,
            "real GPU performance test produces separate synthetic reference");
        // Two bad inputs, an unusable pool URL and then an empty worker name, must each leave the
        // window not mining.
        window.PoolUrl.Text = "invalid";
        await window.StartMining();
        Check(!window.IsMining && window.ErrorText.Visibility == Visibility.Visible,
            "invalid connection rejected before mining");
        window.PoolUrl.Text = "stratum+ssl://127.0.0.1:3333";
        window.WorkerName.Text = "";
        await window.StartMining();
        Check(!window.IsMining, "empty worker rejected before mining");
        window.ErrorText.Visibility = Visibility.Collapsed;
        Save(window, Path.Combine(output, "desktop-idle.png"));
        // The self-signed localhost certificate is valid from two minutes ago for one hour, so it
        // is already valid when the handshake happens.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var generated = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-2),
            DateTimeOffset.UtcNow.AddHours(1));
        // Reimporting the password-protected PFX export gives a certificate whose private key
        // comes from an imported key set, the form SslStream server authentication on Windows
        // works with.
        using var cert = new X509Certificate2(
            generated.Export(X509ContentType.Pfx, "synthetic"), "synthetic",
            X509KeyStorageFlags.DefaultKeySet);
        // Port 0 lets the OS choose a free loopback port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            window.TestnetMode.IsChecked = true;
            window.PoolUrl.Text = $"stratum+ssl://127.0.0.1:{port}";
            // The pin is the uppercase hex SHA-256 of the certificate's raw DER bytes.
            window.CertificatePin.Text = Convert.ToHexString(SHA256.HashData(cert.RawData));
            window.WorkerName.Text = "synthetic";
            window.WalletAddress.Text = Wallet;
            // Only the selected GPUs are mined; keep a single one selected so the
            // count bounds below stay meaningful.
            var drive = window.Rows.FirstOrDefault(r => r.Selected) ?? window.Rows[0];
            foreach (var r in window.Rows) r.Selected = r == drive;
            // The GUI worker name must come from the shared OpenCL enumeration
            // (StableWorkerIds).
            var stable = GpuSolver.StableWorkerIds(window.Rows.Select(r => r.Device).ToArray());
            // For example, if StableWorkerIds gives "00001" for the selected device,
            // mining.authorize must carry "synthetic.00001".
            var expectedWorker = "synthetic." + stable[drive.Device.Index];
            var discrete = window.Rows.FirstOrDefault(r => GpuSolver.IsDiscrete(r.Device));
            if (discrete != null)
                Check(stable[discrete.Device.Index] == "00001",
                    $"discrete GPU keeps the stable worker suffix 00001 " +
                    $"[name={discrete.Device.Name} suffix={stable[discrete.Device.Index]} " +
                    $"enumIndex={discrete.Device.Index}]");
            Check(drive.Selected && stable[drive.Device.Index].Length == 5,
                $"worker name derived from StableWorkerIds [expected={expectedWorker} " +
                $"selectedIndex={drive.Device.Index}]");

            // Four random bytes give an 8-character lowercase hex extranonce1, which is returned
            // from subscribe and reused by PowFor when verifying shares.
            var extranonce1 = Convert.ToHexString(
                RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            // Counts verified shares across both rounds; it is incremented with Interlocked on the
            // server task and read only after that task has finished.
            var total = 0;
            var server = Task.Run(async () =>
            {
                // Accepts exactly two connections, one per client start, each a TLS session
                // carrying one JSON request per line.
                for (var round = 0; round < 2; round++)
                {
                    using var tcp = await listener.AcceptTcpClientAsync(stop.Token);
                    using var tls = new SslStream(tcp.GetStream(), false);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = cert
                    }, stop.Token);
                    using var reader = new StreamReader(tls, Encoding.UTF8);
                    // UTF8Encoding(false) writes no byte order mark ahead of the first JSON reply;
                    // AutoFlush sends each line immediately.
                    using var writer = new StreamWriter(tls, new UTF8Encoding(false))
                    {
                        AutoFlush = true
                    };
                    async Task Send(object message) =>
                        await writer.WriteLineAsync(JsonSerializer.Serialize(message));
                    // An IOException when the client drops the connection on stop is swallowed, so
                    // the server goes on to accept the next round; any other exception faults the
                    // task.
                    try
                    {
                        // Each cycle is a fresh client job on a fresh mock header,
                        // so round two proves wait/remine/submit after stop/start.
                        var jobId = $"syn-{round}";
                        // Hashing the job id gives each round a different previous-block hash, so
                        // round two cannot reuse round one's work.
                        var prevHash = AbcPow.Hex(AbcPow.Hash256(Encoding.UTF8.GetBytes(jobId)));
                        var notify = new
                        {
                            id = (object?)null,
                            method = "mining.notify",
                            @params = new object[]
                            {
                                jobId, prevHash, Coinbase1, Coinbase2, Branches,
                                "0x20000000", NBits,
                                DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x"), true,
                                Height, ShareEquations
                            }
                        };
                        while (!stop.IsCancellationRequested)
                        {
                            // A null line means the client closed the connection, which ends this
                            // round.
                            var line = await reader.ReadLineAsync(stop.Token);
                            if (line == null) break;
                            using var doc = JsonDocument.Parse(line);
                            var request = doc.RootElement;
                            var rpcId = request.GetProperty("id").GetInt64();
                            var method = request.GetProperty("method").GetString();
                            var p = request.GetProperty("params");
                            object result = true;
                            // Subscribe returns the subscription pair, extranonce1 and an
                            // extranonce2 size of 4 bytes; any other method that is not rejected
                            // below answers true.
                            if (method == "mining.subscribe")
                                result = new object[]
                                {
                                    new object[] { "mining.notify", "syn-sub" },
                                    extranonce1, 4, 0
                                };
                            else if (method == "mining.authorize")
                            {
                                // Pins the GUI-derived worker name and wallet.
                                if (p[0].GetString() != expectedWorker ||
                                    p[1].GetString() != Wallet)
                                    throw new Exception(
                                        $"GUI credentials mismatch " +
                                        $"(got worker={p[0].GetString()} " +
                                        $"wallet={(p[1].GetString() == Wallet ? "ok" : "differs")}, " +
                                        $"expected worker={expectedWorker})");
                            }
                            else if (method == "mining.submit")
                            {
                                var extra = p[2].GetString();
                                var nonce = p[4].GetString();
                                // The nonce hex is read as an unsigned little-endian integer, so
                                // "0100" becomes 1 and "0001" becomes 256.
                                var numeric = new BigInteger(Convert.FromHexString(nonce),
                                    isUnsigned: true, isBigEndian: false);
                                // A share with a stale job id, or one that fails the equation
                                // check, throws and faults the server task, so the client-side
                                // polling loop rethrows it.
                                if (p[1].GetString() != jobId ||
                                    !PowFor(prevHash, extranonce1, extra).VerifyEquations(
                                        numeric, Version, ShareEquations))
                                    throw new Exception("Invalid GUI GPU share");
                                Interlocked.Increment(ref total);
                            }
                            // The subscribe reply goes out before the notify, so the client has
                            // extranonce1 before its first job arrives.
                            await Send(new { id = rpcId, result = result, error = (object?)null });
                            if (method == "mining.subscribe")
                                await Send(notify);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            for (var round = 0; round < 2; round++)
            {
                // One cycle per entry point: the login start first, then the GUI start.
                window.AutoStart.IsChecked = round == 0;
                // The start task is held in run and only awaited after StopMining has ended the
                // session.
                var run = round == 0 ? window.StartOnLogin() : window.StartMining();
                if (round == 0)
                    Check(window.IsMining && !window.IsVisible,
                        "startup entry begins mining in tray with valid settings");
                var deadline = DateTime.UtcNow.AddSeconds(25);
                // Polls every 50 ms for up to 25 seconds until the rows report at least three
                // accepted shares. A faulted server task is awaited so its exception surfaces here
                // instead of ending in a timeout.
                while (window.Rows.Sum(r => r.Accepted) < 3 && DateTime.UtcNow < deadline)
                {
                    if (server.IsFaulted) await server;
                    await Task.Delay(50);
                }
                Check(window.IsMining && window.Rows.Sum(r => r.Accepted) >= 3,
                    $"round {round + 1}: GUI start -> TLS auth -> real GPU -> verified shares -> displayed counters");
                Check(!window.StartButton.IsEnabled && window.StopButton.IsEnabled &&
                      !window.ConnectionFields.IsEnabled,
                    "running controls locked; stop enabled");
                Check(window.LogBox.Text.Contains("连接"),
                    "GUI log records the pool connection");
                if (round == 0)
                {
                    // Closing the window must hide it to the tray while mining continues, and this
                    // is checked again after 300 ms.
                    window.Close();
                    Check(!window.IsVisible && window.IsMining,
                        "close button keeps mining in tray");
                    await Task.Delay(300);
                    Check(window.IsMining, "mining task stays active while hidden");
                    window.RestoreFromTray();
                    // Wait for a live rate after restoring from the tray.
                    var rateDeadline = DateTime.UtcNow.AddSeconds(25);
                    // Polls every 100 ms for up to 25 seconds for a nonzero summed rate before
                    // taking the mining screenshot.
                    while (window.Rows.Sum(r => r.Rate) <= 0 &&
                           DateTime.UtcNow < rateDeadline)
                        await Task.Delay(100);
                    Check(window.Rows.Sum(r => r.Rate) > 0,
                        "live MQ rate updates while processing share responses");
                    Save(window, Path.Combine(output, "desktop-mining-test.png"));
                }
                // Stopping first lets the held start task complete; after that every row must show
                // zero rate and the start controls must be usable again.
                await window.StopMining();
                await run;
                Check(!window.IsMining && window.StartButton.IsEnabled &&
                      !window.StopButton.IsEnabled &&
                      window.Rows.All(r => r.Rate == 0),
                    "stop releases workers and resets live rate");
            }
            // Gives the server five seconds to finish its second round; WaitAsync throws a
            // TimeoutException otherwise.
            await server.WaitAsync(TimeSpan.FromSeconds(5));
            // Three accepted shares per round over two rounds gives the minimum of six.
            Check(total >= 6, "two start/stop cycles submitted verified GPU shares");
            window.Width = 850;
            window.Height = 650;
            Save(window, Path.Combine(output, "desktop-compact.png"));
            // The pass marker line is written only when every check succeeded.
            File.WriteAllLines(Path.Combine(output, "gui-tests.log"),
                proof.Append("ALL GUI TESTS PASSED (synthetic mqscan Stratum pool, one physical GPU)"));
        }
        finally
        {
            // Runs on success or failure. Progress, the window log and per-row state are written,
            // then the token and listener are stopped so a pending accept or read ends, and mining
            // is stopped.
            File.WriteAllLines(Path.Combine(output, "gui-progress.log"), proof);
            File.WriteAllText(Path.Combine(output, "gui-runtime.log"), window.LogBox.Text);
            File.WriteAllText(Path.Combine(output, "gui-state.json"),
                JsonSerializer.Serialize(window.Rows.Select(r => new
                {
                    r.State, r.Rate, r.Accepted, r.Rejected
                })));
            stop.Cancel();
            listener.Stop();
            await window.StopMining();
        }
    }

    /// <summary>
    /// Rebuilds the value a share is verified against. The coinbase is hashed, then folded with
    /// each branch in order as Hash256(current followed by branch), XORed byte by byte into the
    /// byte-reversed previous hash, and hashed again before being paired with NBits and Height.
    /// </summary>
    private static AbcPow PowFor(string prevHash, string extranonce1, string extranonce2)
    {
        // The extranonce1 given at subscribe and the submitted extranonce2 stand between the two
        // coinbase halves.
        var hash = AbcPow.Hash256(Convert.FromHexString(Coinbase1 + extranonce1 + extranonce2 + Coinbase2));
        foreach (var branch in Branches)
        {
            // Each step hashes 64 bytes: the running hash in the first 32 and the branch in the
            // last 32.
            var pair = new byte[64];
            hash.CopyTo(pair, 0);
            Convert.FromHexString(branch).CopyTo(pair, 32);
            hash = AbcPow.Hash256(pair);
        }
        var previous = Convert.FromHexString(prevHash);
        // Reversing the previous hash before the XOR means its last hex byte meets the merkle
        // result's first byte.
        Array.Reverse(previous);
        for (var i = 0; i < 32; i++) previous[i] ^= hash[i];
        return new AbcPow(AbcPow.Hash256(previous), NBits, Height);
    }

    /// <summary>
    /// Renders the laid-out window to a 96-DPI PNG at its actual size. The int casts drop
    /// fractions, so a width of 849.6 gives 849 pixels, and File.Create overwrites any existing
    /// file.
    /// </summary>
    private static void Save(MainWindow window, string path)
    {
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth,
            (int)window.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
