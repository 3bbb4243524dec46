namespace SuperMiner.Gpu;

/// <summary>
/// One OpenCL device as the driver lists it; Index is its position in that listing, which the
/// window, the config and the worker names all key on.
/// </summary>
public sealed record GpuDevice(int Index, string Name, bool IsGpu, bool HostUnifiedMemory)
{
    /// <summary>
    /// The driver's handle, kept so that a solver opens exactly the listed device.
    /// </summary>
    internal nint Id { get; init; }
}
