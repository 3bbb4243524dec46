/*
 * Code-behind for the miner's main window. Detect fills Rows with one GpuRow per OpenCL device.
 * StartMining checks the form through ReadConfig and runs one MiningWorker per selected row until
 * a stop, a failure or shutdown. Each worker's events are posted back to the UI thread, where
 * ApplyEvent updates the rows and the log. The stop, benchmarkStop, mining and benchmark fields
 * gate every action; IsBusy blocks a second run while one of them is set. Closing and minimizing
 * hide the window to the tray unless ExitApplication or PrepareForShutdown has set closing first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SuperMiner.Gpu;

namespace SuperMiner.Desktop;

public partial class MainWindow : Window
{
    internal readonly ObservableCollection<GpuRow> Rows = [];
    /// <summary>
    /// Log lines kept for LogBox; AddLog trims this queue to the newest 350 entries.
    /// </summary>
    private readonly Queue<string> lines = [];
    private readonly Stopwatch elapsed = new();
    private readonly DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Completed once, after the first detection in the Loaded handler.
    /// RunContinuationsAsynchronously keeps code that awaits Ready from running inline inside that
    /// handler.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TrayController? tray;
    /// <summary>
    /// Token source of the current mining session; it is non-null exactly while IsMining is true,
    /// and StartMining compares it by reference to tell whether its session is still current.
    /// </summary>
    private CancellationTokenSource? stop;
    private CancellationTokenSource? benchmarkStop;
    private Task? mining;
    private Task? benchmark;
    /// <summary>
    /// Starts true so that control changes made while the constructor fills the form do not save
    /// preferences; PreferenceChanged also sets it as a guard against re-entry.
    /// </summary>
    private bool preferencesLoading = true;
    private string secret = "";
    /// <summary>
    /// Time of the last worker event; the one-second timer compares it with now to detect a silent
    /// session.
    /// </summary>
    private DateTime lastEventUtc = DateTime.UtcNow;
    private readonly bool testMode;
    private bool closing;
    private bool initialized;
    private bool stallReported;
    /// <summary>
    /// Legacy settings file, read by LoadSettings only when the preferences store has nothing
    /// saved.
    /// </summary>
    private readonly string settingsPath = Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
     "SuperMiner",
     "connection.json");
    private readonly PreferencesStore preferences = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SuperMiner"),
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        "SuperMiner");

    /// <summary>
    /// A running benchmark counts as busy too, so mining and benchmarking never overlap.
    /// </summary>
    internal bool IsBusy => IsMining || benchmarkStop != null;
    internal bool TrayVisible => tray?.Visible ?? false;
    internal Task Ready => ready.Task;
    internal bool IsMining => stop != null;
    internal static string MachineWorker
    {
        get
        {
            // The worker name derives from a SHA-256 of the machine name, so it is the same on
            // every launch on the same machine.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
            // Keeps the first six hex digits in lower case; a hash starting with A1B2C3 gives
            // "pca1b2c3".
            return "pc" + Convert.ToHexString(hash)[..6].ToLowerInvariant();
        }
    }

    internal void HideToTray()
    {
        // Without a tray icon the window could not be brought back, so it stays visible.
        if (tray == null) return;
        ShowInTaskbar = false;
        Hide();
    }
    internal void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }
    internal async Task StartOnLogin()
    {
        // Without auto-start the login launch only shows the window.
        if (AutoStart.IsChecked != true)
        {
            RestoreFromTray();
            return;
        }
        HideToTray();
        // StartMining runs synchronously up to its first await, so by the next line stop is set if
        // a session began. If validation or saving failed, stop is still null and the window is
        // shown so the error can be seen.
        var start = StartMining();
        if (!IsMining) RestoreFromTray();
        await start;
    }
    internal async Task ExitApplication()
    {
        closing = true;
        // The benchmark is cancelled first. If it is running, StopMining waits up to 10 seconds
        // for it and returns; if not, StopMining stops the mining session.
        benchmarkStop?.Cancel();
        await StopMining();
        if (benchmark != null)
        {
            // The benchmark's failure does not matter on exit; waiting for it keeps the window
            // from closing under a task that still writes to it.
            try { await benchmark; } catch { }
        }
        // closing is already true, so OnClosing lets this close through instead of hiding to the
        // tray.
        Close();
    }
    /// <summary>
    /// Cancels both runs without waiting for them and lets the next close actually close.
    /// </summary>
    internal void PrepareForShutdown()
    {
        closing = true;
        stop?.Cancel();
        benchmarkStop?.Cancel();
    }
    private void TrayClick(object sender, RoutedEventArgs e) => HideToTray();

    private void PreferenceChanged(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked below fires this handler again; the flag turns those nested calls into
        // no-ops.
        if (preferencesLoading || testMode) return;
        preferencesLoading = true;
        try
        {
            // Auto-start needs a remembered address, so clearing Remember also clears AutoStart.
            if (sender == RememberAddress && RememberAddress.IsChecked != true)
                AutoStart.IsChecked = false;
            if (AutoStart.IsChecked == true)
            {
                // ReadConfig throws if the form is not a valid configuration, so auto-start can
                // only be turned on with settings that could start a session.
                ReadConfig();
                RememberAddress.IsChecked = true;
            }
            SavePreferences();
        }
        catch (Exception ex)
        {
            // On any failure auto-start is switched off and a best-effort save records that state.
            AutoStart.IsChecked = false;
            ShowError(ex.Message);
            try { SavePreferences(); } catch { }
        }
        finally
        {
            preferencesLoading = false;
        }
    }
    private void SavePreferences()
    {
        var remember = RememberAddress.IsChecked == true;
        // The process path is passed with the preferences, along with the AutoStart flag.
        preferences.Save(
            new DesktopPreferences(
                PoolUrl.Text.Trim(),
                WalletAddress.Text.Trim(),
                WorkerName.Text.Trim(),
                CertificatePin.Text.Trim(),
                Duty.Text.Trim(),
                remember,
                AutoStart.IsChecked == true,
                TestnetMode.IsChecked == true),
            Environment.ProcessPath);
    }
    private void LoadPreferences()
    {
        var saved = preferences.Load();
        if (saved == null)
        {
            // With no saved preferences, the older connection file is tried instead.
            LoadSettings();
            return;
        }
        PoolUrl.Text = saved.Pool;
        WalletAddress.Text = saved.Wallet;
        WorkerName.Text = saved.Worker;
        CertificatePin.Text = saved.Pin;
        // An empty saved duty falls back to 80, the same default the constructor uses.
        Duty.Text = string.IsNullOrWhiteSpace(saved.Duty) ? "80" : saved.Duty;
        RememberAddress.IsChecked = saved.Remember;
        TestnetMode.IsChecked = saved.Testnet;
        DutyTestnetHint.Visibility = saved.Testnet ? Visibility.Visible : Visibility.Collapsed;
        // AutoStart shows as checked only if it was saved that way and the store reports the
        // startup entry as present.
        AutoStart.IsChecked = saved.AutoStart && preferences.StartupRegistered;
    }
    internal async Task RunBenchmark(int seconds = 5)
    {
        if (IsBusy) return;
        // Takes a snapshot of the selected rows, so changes to the checkboxes during the run have
        // no effect on which cards are measured.
        var selected = Rows.Where(r => r.Selected).ToArray();
        if (selected.Length == 0)
        {
            ShowError("请至少选择一张显卡。");
            return;
        }
        // Setting benchmarkStop makes IsBusy true; the finally block clears it again on every
        // outcome.
        benchmarkStop = new CancellationTokenSource();
        var token = benchmarkStop.Token;
        ConnectionFields.IsEnabled = StartButton.IsEnabled =
            RefreshButton.IsEnabled = BenchmarkButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        foreach (var r in Rows) r.Editable = false;
        RunStatus.Text = "●  性能检测中";
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateTotals();
        // Cards are measured one after another on a pool thread; the results are put together and
        // posted to the UI thread only when all of them have finished.
        benchmark = Task.Run(async () =>
        {
            var results = new List<string>();
            foreach (var row in selected)
            {
                // A cancellation between cards ends the loop with OperationCanceledException,
                // which the catch below reports as cancelled.
                token.ThrowIfCancellationRequested();
                var rate = MqBenchmark.Measure(row.Device, seconds, token).Rate;
                results.Add($"{row.Device.Name}：{rate:0.00} MP/s");
                await Task.Delay(4, token);
            }
            await Dispatcher.InvokeAsync(() =>
                PerformanceText.Text = "性能参考（合成检测，单位 MP/s，与矿池一致）：" +
                    string.Join("；", results));
        });
        try
        {
            await benchmark;
        }
        catch (OperationCanceledException)
        {
            PerformanceText.Text = "性能检测已取消。";
        }
        catch (Exception ex)
        {
            ShowError("性能检测失败：" + ex.Message);
        }
        finally
        {
            // Resets every control to idle whether the run finished, was cancelled or failed.
            benchmarkStop.Dispose();
            benchmarkStop = null;
            benchmark = null;
            foreach (var r in Rows) r.Editable = true;
            ConnectionFields.IsEnabled = StartButton.IsEnabled =
                RefreshButton.IsEnabled = BenchmarkButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            RunStatus.Text = "●  未启动";
            UpdateTotals();
        }
    }
    /// <summary>
    /// async void, because WPF event handlers must return void; RunBenchmark catches its own
    /// errors.
    /// </summary>
    private async void BenchmarkClick(object sender, RoutedEventArgs e) => await RunBenchmark();

    public MainWindow(bool testMode = false)
    {
        InitializeComponent();
        this.testMode = testMode;
        GpuGrid.ItemsSource = Rows;
        // First-run values: the mainnet pool and pin, this machine's worker name and 80 percent;
        // saved preferences replace them below.
        TestnetChanged(this, null);
        WorkerName.Text = MachineWorker;
        Duty.Text = "80";
        // the log scrolls itself: WPF scrolls a focusable control into view when it
        // is updated, which would drag the whole page left with its horizontal scrollbar
        LogBox.RequestBringIntoView += (_, e) => e.Handled = true;
        // Test mode skips the user's stored preferences and keeps the defaults.
        if (!testMode)
            try { LoadPreferences(); }
            catch
            {
                // Unreadable preferences leave the defaults in place and turn auto-start off.
                ShowError("保存的密码或设置无法读取，请重新填写。");
                AutoStart.IsChecked = false;
            }
        // From here on, changes to the checkboxes are saved by PreferenceChanged.
        preferencesLoading = false;
        // tray: minimized windows disappear from the taskbar; the icon brings them back
        tray = new TrayController(this);
        timer.Tick += (_, _) =>
        {
            ElapsedText.Text = $"运行时间  {elapsed.Elapsed:dd\\.hh\\:mm\\:ss}";
            // watchdog: 3 minutes without any miner event means the session
            // wedged; tell the user instead of leaving a frozen screen
            if (IsMining && !stallReported &&
                (DateTime.UtcNow - lastEventUtc).TotalSeconds > 180)
            {
                // Reported once per silent stretch; the next event in ApplyEvent clears the flag,
                // so a later stall is reported again.
                stallReported = true;
                foreach (var r in Rows.Where(r => r.Selected))
                    r.State = "无响应";
                AddLog("已超过 3 分钟没有收到任何矿工状态事件，会话可能卡住：" +
                       "请点“停止挖矿”后再点“开始挖矿”（新版无需重启程序；停止最多等 15 秒）。");
            }
        };
        Loaded += async (_, _) =>
        {
            // Loaded can be raised more than once in a window's life; detection and completing
            // Ready happen only the first time.
            if (initialized) return;
            initialized = true;
            await Detect();
            ready.TrySetResult();
        };
        Closing += OnClosing;
        StateChanged += (_, _) =>
        {
            // Minimizing sends the window to the tray instead of the taskbar.
            if (WindowState == WindowState.Minimized) HideToTray();
        };
        Closed += (_, _) =>
        {
            // Stops the timer and releases the tray icon once the window is really gone.
            timer.Stop();
            tray?.Dispose();
            tray = null;
        };
    }
    private async Task Detect()
    {
        // Start, Benchmark and Refresh stay disabled while detection runs, so no run can begin
        // with a half-filled Rows.
        StartButton.IsEnabled = BenchmarkButton.IsEnabled = RefreshButton.IsEnabled = false;
        try
        {
            // OpenCL property queries enumerate platforms/drivers: keep them off the UI thread
            var devices = await Task.Run(GpuSolver.Devices);
            Rows.Clear();
            // Only the devices that DefaultDevices returns start out selected; the hint below
            // tells the user the others can be checked by hand.
            var defaults = GpuSolver.DefaultDevices(devices)
                .Select(d => d.Index).ToHashSet();
            foreach (var device in devices)
            {
                var row = new GpuRow(device) { Selected = defaults.Contains(device.Index) };
                // Any change to a row, such as its rate, counts or selection, recomputes the
                // totals at once.
                row.PropertyChanged += (_, _) => UpdateTotals();
                Rows.Add(row);
            }
            // Three cases: no device, some devices left unselected by default, or all selected.
            GpuHint.Text = devices.Count == 0
                ? "未找到 OpenCL 显卡，请安装显卡厂商驱动后刷新。"
                : (defaults.Count < devices.Count
                    ? $"检测到 {devices.Count} 张显卡，默认启用 {defaults.Count} 张独显；核显可手动勾选。"
                    : $"检测到 {devices.Count} 张显卡。每卡独立连接、独立份额统计。");
            UpdateTotals();
            AddLog($"检测完成：{devices.Count} 张 OpenCL 显卡，默认启用 {defaults.Count} 张。");
        }
        catch (Exception ex)
        {
            ShowError("显卡检测失败：" + ex.Message);
            AddLog("显卡检测失败。请检查显卡驱动中的 OpenCL 支持。");
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            // Start and Benchmark need at least one row; Refresh is turned back on even after a
            // failure so detection can be retried.
            StartButton.IsEnabled = BenchmarkButton.IsEnabled = Rows.Count > 0;
        }
    }
    internal MinerConfig ReadConfig()
    {
        if (!Uri.TryCreate(PoolUrl.Text.Trim(), UriKind.Absolute, out var pool) ||
            pool.Scheme is not "stratum+ssl" and not "stratum+tls" || pool.Port < 1 ||
            !string.IsNullOrEmpty(pool.UserInfo) ||
            pool.AbsolutePath is not ("" or "/") ||
            !string.IsNullOrEmpty(pool.Query) || !string.IsNullOrEmpty(pool.Fragment))
            throw new InvalidDataException("挖矿连接请填写 stratum+ssl://服务器地址:端口。");
        var name = WorkerName.Text.Trim();
        var wallet = WalletAddress.Text.Trim();
        if (name.Length == 0)
            throw new InvalidDataException("请填写矿工名称。");
        // The address check depends on the testnet checkbox, and the error message names the
        // prefix each network expects.
        if (!AbcmintAddress.IsValid(wallet, TestnetMode.IsChecked == true))
            throw new InvalidDataException(TestnetMode.IsChecked == true
                ? "当前为测试网模式，矿工地址需为 q 或 r 开头（version 111）。"
                : "当前为主网模式，矿工地址需为 8 开头（version 0）。");
        if (!Rows.Any(x => x.Selected))
            throw new InvalidDataException("请至少选择一张显卡。");
        // Duty must be an integer from 1 to 100; "0", "101" and "80%" all fail.
        if (!int.TryParse(Duty.Text.Trim(), out var duty) || duty is < 1 or > 100)
            throw new InvalidDataException("GPU 工作占比需为 1–100 的整数。");
        var devices = Rows.Where(r => r.Selected).Select(r => r.Device).ToArray();
        var config = new MinerConfig
        {
            Host = pool.Host,
            Port = pool.Port,
            // always strict TLS; the optional SHA-256 field can pin the certificate.
            Tls = true,
            Wallet = wallet,
            Worker = name,
            DutyPercent = duty,
            CertificateSha256 = string.IsNullOrWhiteSpace(CertificatePin.Text) ? null : CertificatePin.Text.Trim(),
            Devices = devices.Select(r => r.Index).ToArray(),
            WorkerIds = GpuSolver.StableWorkerIds(Rows.Select(r => r.Device).ToArray())
        };
        try
        {
            // Any failure in Validate becomes one message for the user, with the original
            // exception kept as the inner exception.
            config.Validate();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("配置无效：矿工名称需为 1–50 位字母、数字、横线或下划线；请检查矿工地址与证书指纹。", ex);
        }
        return config;
    }
    internal async Task StartMining()
    {
        // A run that is still busy is stopped first. If it has still not ended after StopMining,
        // it is abandoned so the new session can start.
        if (IsBusy)
        {
            AddLog("上一次挖矿会话尚未结束，正在尝试停止…");
            await StopMining();
            if (IsBusy)
            {
                AddLog("上一次会话未能及时退出（可能卡在显卡驱动里），已强制放弃，重新开始挖矿。");
                ForceResetRun();
            }
        }
        MinerConfig config;
        ErrorText.Visibility = Visibility.Collapsed;
        try { config = ReadConfig(); }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            return;
        }
        // Settings are saved before the session starts; if saving fails, no session starts.
        if (!testMode)
        {
            try
            {
                SavePreferences();
            }
            catch (Exception ex)
            {
                ShowError("设置保存失败：" + ex.Message);
                return;
            }
        }
        // Kept in a local as well as in stop, so the finally block can check whether this session
        // is still the current one.
        var run = new CancellationTokenSource();
        stop = run;
        var token = run.Token;
        // Resets the watchdog so the new session starts with a full three minutes.
        lastEventUtc = DateTime.UtcNow;
        stallReported = false;
        foreach (var r in Rows)
        {
            // Unselected rows are cleared too, so the totals show only this session.
            r.Accepted = r.Rejected = 0;
            r.Rate = 0;
            r.Authorized = false;
            r.State = r.Selected ? "正在连接" : "未选择";
            r.Editable = false;
        }
        ConnectionFields.IsEnabled = StartButton.IsEnabled =
            RefreshButton.IsEnabled = BenchmarkButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        RunStatus.Text = "●  正在运行";
        elapsed.Restart();
        timer.Start();
        UpdateTotals();
        AddLog($"连接 {config.Host}:{config.Port}，启动 {config.Devices.Length} 张显卡。");
        foreach (var r in Rows.Where(r => r.Selected))
            AddLog($"GPU {r.Device.Index} 矿工名：{config.Username(r.Device.Index)}");
        // One pool task per selected card; the WhenAll task is stored in mining so StopMining can
        // wait on it.
        mining = Task.WhenAll(Rows.Where(r => r.Selected).Select(row => Task.Run(async () =>
        {
            // Worker events arrive on pool threads; each one is serialized to a JsonElement and
            // queued to the UI thread, where ApplyEvent reads it by property name.
            void Report(object value) => Dispatcher.BeginInvoke(
                () => ApplyEvent(row, JsonSerializer.SerializeToElement(value)));
            var worker = new MiningWorker(config, row.Device, Report);
            // A cancellation is ignored only when this session's token asked for it; any other
            // cancellation counts as a failure.
            try { await worker.Run(token); }
            catch (OperationCanceledException) // expected on user stop or app shutdown
                when (token.IsCancellationRequested) { }
            catch
            {
                // a failing GPU worker cancels the whole session.
                run.Cancel();
                throw;
            }
        })));
        try
        {
            // If any worker failed, the first exception is rethrown here.
            await mining;
        }
        catch (Exception ex)
        {
            ShowError("挖矿已停止：" + ex.Message);
            AddLog("连接或计算异常：" + ex.Message);
        }
        finally
        {
            // Queued GPU progress callbacks may still be dispatched after worker
            // cancellation. Let those drain before releasing the UI gate, or a
            // previous session could mutate a fresh session's rows.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            // ForceResetRun clears stop, so an abandoned session reaches this branch and leaves
            // the newer session's state alone.
            if (!ReferenceEquals(stop, run))
            {
                // This task was abandoned by a forced reset. A newer session now owns
                // every gate and row; finishing here must not clear its controls/status.
                AddLog("已放弃的旧会话收尾完成（界面保持当前状态）。");
            }
            else
            {
                elapsed.Stop();
                timer.Stop();
                stop?.Dispose();
                stop = null;
                mining = null;
                foreach (var r in Rows)
                {
                    r.Rate = 0;
                    r.Authorized = false;
                    r.State = r.Selected ? "已停止" : "未选择";
                    r.Editable = true;
                }
                ConnectionFields.IsEnabled = StartButton.IsEnabled =
                    RefreshButton.IsEnabled = BenchmarkButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                RunStatus.Text = "●  已停止";
                UpdateTotals();
                AddLog("所有显卡已停止。");
                // Clears the masking value used by AddLog and ShowError when the session ends.
                secret = "";
            }
        }
    }

    // Abandon a wedged session: it may still be blocked inside a graphics-driver
    // call, in which case cancellation can not stop it, so forget it and return
    // to the idle state so the user can start again.
    private void ForceResetRun()
    {
        // Clearing stop first makes the abandoned session's finally block see that it is no longer
        // current. Its token source is neither cancelled again nor disposed here.
        stop = null;
        mining = null;
        elapsed.Stop();
        timer.Stop();
        foreach (var r in Rows)
        {
            r.Rate = 0;
            r.Authorized = false;
            r.State = r.Selected ? "已停止" : "未选择";
            r.Editable = true;
        }
        ConnectionFields.IsEnabled = StartButton.IsEnabled =
            RefreshButton.IsEnabled = BenchmarkButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        RunStatus.Text = "●  已停止";
        UpdateTotals();
    }
    internal async Task StopMining()
    {
        // A benchmark gets the same button; wait up to 10 seconds and leave the reset of the
        // controls to RunBenchmark's finally block.
        if (benchmarkStop != null)
        {
            benchmarkStop.Cancel();
            if (benchmark != null)
            {
                try { await Task.WhenAny(benchmark, Task.Delay(TimeSpan.FromSeconds(10))); }
                catch { }
            }
            return;
        }
        if (stop == null) return;
        // Disabled at once so repeated clicks do not start a second stop.
        StopButton.IsEnabled = false;
        RunStatus.Text = "●  正在停止";
        stop.Cancel();
        if (mining != null)
        {
            try
            {
                // a worker wedged inside a graphics-driver call can outlive
                // cancellation; bound the wait so the stop button always recovers
                if (await Task.WhenAny(mining, Task.Delay(TimeSpan.FromSeconds(15))) != mining)
                {
                    AddLog("停止超时：会话未在 15 秒内退出（可能卡在显卡驱动里），已强制回到停止状态。");
                    ForceResetRun();
                    return;
                }
                // Awaited again only to end the wait; StartMining's finally block already reports
                // failures, so exceptions are swallowed here.
                await mining;
            }
            catch { }
        }
    }
    internal void ApplyEvent(GpuRow row, JsonElement data)
    {
        // any event resets the watchdog that reports a wedged session
        lastEventUtc = DateTime.UtcNow;
        stallReported = false;
        // Every event must carry a "state" string; GetProperty throws if it is missing.
        var state = data.GetProperty("state").GetString();
        string? text = null;
        // An "error" that is not a string is treated as absent, and the messages then show empty
        // parentheses.
        var error = data.TryGetProperty("error", out var errorElement) &&
            errorElement.ValueKind == JsonValueKind.String
            ? errorElement.GetString()
            : null;
        switch (state)
        {
            case "authorized":
                row.Authorized = true;
                row.State = "等待任务";
                text = "授权成功，等待任务。";
                break;
            case "waiting-node":
                row.State = "等待节点同步";
                row.Rate = 0;
                text = "节点未就绪，暂停计算。";
                break;
            case "waiting-job":
                row.State = "等待新任务";
                row.Rate = 0;
                text = "当前任务已结束，等待新的计算任务。";
                break;
            case "job":
                row.State = "计算中";
                // Height and equation counts are written as raw JSON values.
                text = $"收到任务：高度 {data.GetProperty("Height")}，方程数 {data.GetProperty("Equations")}，份额方程数 {data.GetProperty("ShareEquations")}。";
                break;
            case "reconnecting":
                row.State = "重新连接";
                row.Authorized = false;
                row.Rate = 0;
                text = "连接中断，自动重连（" + error + "）。";
                break;
            case "gpu-error":
                row.State = "显卡异常";
                row.Authorized = false;
                row.Rate = 0;
                text = "显卡/OpenCL 出错（" + error + "）。正在重试；若反复出现请重启程序或更新显卡驱动。";
                break;
            case "protocol-error":
                row.State = "矿池数据异常";
                row.Authorized = false;
                row.Rate = 0;
                text = "矿池下发数据与约定不符（" + error + "）。正在重试；若持续出现请检查矿池版本与 notify 字段格式。";
                break;
            case "auth-rejected":
                row.State = "授权被拒绝";
                row.Authorized = false;
                row.Rate = 0;
                text = "矿池拒绝授权，已停止自动重连。请检查矿工名是否已被他人绑定、钱包地址是否与绑定地址一致。矿池返回：" + error;
                break;
            // A progress report overwrites the row's rate and both share counts with the worker's
            // running totals.
            case "mining":
                row.Rate = data.GetProperty("mps").GetDouble();
                row.Accepted = data.GetProperty("acceptedShares").GetInt64();
                row.Rejected = data.GetProperty("rejectedShares").GetInt64();
                text = $"计算速率 {row.RateText} MP/s，有效 {row.Accepted}，拒绝 {row.Rejected}。";
                break;
            case "share-response":
                // Only the accepted count is updated; the log adds the result state only when
                // "result" is an object with a "state" property.
                row.Accepted = data.GetProperty("acceptedShares").GetInt64();
                var result = data.TryGetProperty("result", out var resultElement) &&
                    resultElement.ValueKind == JsonValueKind.Object &&
                    resultElement.TryGetProperty("state", out var shareState)
                        ? "，结果：" + shareState.GetString()
                        : "";
                text = $"份额已接收 #{row.Accepted}{result}。";
                break;
            case "share-rejected":
                row.Rejected = data.GetProperty("rejectedShares").GetInt64();
                text = $"份额被拒绝，代码 {data.GetProperty("code")}。";
                break;
        }
        // States not listed above update nothing but the totals.
        if (text != null) AddLog($"GPU {row.Device.Index}  {text}");
        UpdateTotals();
    }
    private void UpdateTotals()
    {
        RateText.Text = GpuRow.FormatRate(Rows.Sum(r => r.Rate));
        AcceptedText.Text = Rows.Sum(r => r.Accepted).ToString("N0");
        RejectedText.Text = Rows.Sum(r => r.Rejected).ToString("N0");
        // Shown as authorized over selected; one of two cards authorized gives "1 / 2".
        DevicesText.Text = $"{Rows.Count(r => r.Authorized)} / {Rows.Count(r => r.Selected)}";
        // The tray shows the busy flag and the same total rate text.
        tray?.Update(IsBusy, RateText.Text);
    }
    private void AddLog(string text)
    {
        if (secret.Length > 0) text = text.Replace(secret, "[密码已隐藏]");
        lines.Enqueue($"[{DateTime.Now:HH:mm:ss}] {text}");
        while (lines.Count > 350) lines.Dequeue();
        // The whole text is rebuilt on each call from at most 350 lines.
        LogBox.Text = string.Join(Environment.NewLine, lines);
        LogBox.ScrollToEnd();
    }
    /// <summary>
    /// Shows the message in the error area, masked the same way as the log.
    /// </summary>
    private void ShowError(string text)
    {
        ErrorText.Text = secret.Length > 0 ? text.Replace(secret, "[密码已隐藏]") : text;
        ErrorText.Visibility = Visibility.Visible;
        // bring the window back if validation ran while it sits in the tray
        if (!testMode && tray != null && !IsVisible) RestoreFromTray();
    }
    private void LoadSettings()
    {
        try
        {
            // Fills only pool, worker and pin; any missing file, parse error or missing property
            // leaves the defaults as they are.
            if (!File.Exists(settingsPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            var root = doc.RootElement;
            PoolUrl.Text = root.GetProperty("pool").GetString();
            WorkerName.Text = root.GetProperty("worker").GetString();
            CertificatePin.Text = root.GetProperty("pin").GetString();
        }
        catch
        {
        }
    }
    private async void StartClick(object sender, RoutedEventArgs e) => await StartMining();
    private async void StopClick(object sender, RoutedEventArgs e) => await StopMining();
    private async void RefreshClick(object sender, RoutedEventArgs e) => await Detect();
    private void ClearLogClick(object sender, RoutedEventArgs e)
    {
        lines.Clear();
        LogBox.Clear();
    }
    private void GpuGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The grid's own ScrollViewer handles the wheel while it can still move in that direction;
        // at its top or bottom the wheel moves the outer page instead.
        if (FindScrollViewer((DependencyObject)sender) is { } inner &&
            (e.Delta > 0
                ? inner.VerticalOffset > 0
                : inner.VerticalOffset < inner.ScrollableHeight))
            return;
        e.Handled = true;
        const double LinePixels = 16;
        // A system value of 0 leaves the page unmoved.
        var lines = SystemParameters.WheelScrollLines;
        if (lines == 0) return;
        // One notch is 120 units of delta. With Delta −240 and 3 lines per notch, the page moves
        // down 2 × 3 × 16 = 96 pixels. A negative value means one viewport per notch. The result is
        // clamped to the scrollable range.
        var notches = Math.Max(1, Math.Abs(e.Delta) / 120);
        var step = lines < 0 ? PageScroll.ViewportHeight : lines * LinePixels;
        var offset = PageScroll.VerticalOffset + (e.Delta > 0 ? -1 : 1) * step * notches;
        PageScroll.ScrollToVerticalOffset(
            Math.Max(0, Math.Min(PageScroll.ScrollableHeight, offset)));
    }
    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, which can
    /// be the root itself.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root is ScrollViewer exact) return exact;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            if (FindScrollViewer(VisualTreeHelper.GetChild(root, index)) is { } found)
                return found;
        return null;
    }
    private void TestnetChanged(object sender, RoutedEventArgs e)
    {
        // 主网 3334 / 测试网 3335 均为 TLS；钱包 version 分别为 0（8 开头）与 111（q/r 开头）
        var test = TestnetMode.IsChecked == true;
        // Each switch of network overwrites the pool address and pin, so values the user edited by
        // hand are replaced.
        PoolUrl.Text = test
            ? "stratum+ssl://mqscan.io:3335"
            : "stratum+ssl://mqscan.io:3334";
        CertificatePin.Text = test
            ? "3941d70010d012c4d834a3d4ddb245eae1d2bb4a1ee42c38a2b9f2b1199d41ea"
            : "3b7bd94c9515257b17c61af72c82239df8906026e49513ec42f5365ac638e0f7";
        DutyTestnetHint.Visibility = test ? Visibility.Visible : Visibility.Collapsed;
    }
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // closing the window just tucks it into the tray; setting closing = true
        // bypasses this
        if (closing) return;
        // Closing from the title bar only hides the window, so mining keeps running in the tray.
        e.Cancel = true;
        HideToTray();
    }
}
