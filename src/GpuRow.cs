/*
 * A bindable row for one GPU device. Set raises PropertyChanged only when a value really changes,
 * so bound UI refreshes without redundant notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SuperMiner.Gpu;

namespace SuperMiner.Desktop;

public sealed class GpuRow : INotifyPropertyChanged
{
    bool selected, editable, authorized;
    string state;
    double rate; long accepted, rejected;
    /// <summary>
    /// New rows start selected and editable, with the ready state text.
    /// </summary>
    public GpuRow(GpuDevice device) { Device = device; selected = true; editable = true; state = "就绪"; }
    public GpuDevice Device { get; }
    public string Name => $"{Device.Index} · {Device.Name}";
    public bool Selected { get => selected; set => Set(ref selected, value); }
    public bool Editable { get => editable; set => Set(ref editable, value); }
    public bool Authorized { get => authorized; set => Set(ref authorized, value); }
    public string State { get => state; set => Set(ref state, value); }
    /// <summary>
    /// RateText is computed, so it is notified explicitly on every assignment, even when Set found
    /// no change.
    /// </summary>
    public double Rate { get => rate; set { Set(ref rate, value); Changed(nameof(RateText)); } }
    public string RateText => FormatRate(Rate);
    public long Accepted { get => accepted; set => Set(ref accepted, value); }
    public long Rejected { get => rejected; set => Set(ref rejected, value); }
    /// <summary>
    /// Divides by the largest fitting power of a thousand and keeps two decimals. For example,
    /// 2_500_000 gives "2.50 M" and 999 gives "999.00". Negative values fall through unscaled.
    /// </summary>
    public static string FormatRate(double value)
        => value >= 1e9 ? $"{value / 1e9:0.00} G" : value >= 1e6 ? $"{value / 1e6:0.00} M"
           : value >= 1_000 ? $"{value / 1_000:0.00} K" : $"{value:0.00}";
    public event PropertyChangedEventHandler PropertyChanged;
    void Changed([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value)) { field = value; Changed(name); }
    }
}
