using System.Diagnostics;
using System.Numerics;
using System.Text;
using Miningcore.Abc.Consensus;
using Silk.NET.OpenCL;

namespace SuperMiner.Gpu;

/// <summary>
/// An OpenCL call that returned an error code; the worker reports it as gpu-error and retries.
/// </summary>
public sealed class OpenClException(string call, int code)
    : Exception($"{call} 返回错误 {code}");

/// <summary>
/// Lists the OpenCL devices and searches MQ nonces on one of them. One solver per device, shared
/// by the worker and the benchmark; each Search is one short kernel launch, so that the caller can
/// stop, apply the duty cycle or switch jobs between launches.
/// </summary>
public sealed unsafe class GpuSolver : IDisposable
{
    /// <summary>
    /// Each work-item fixes the variables from Low up from its id and walks the lower ones in
    /// Gray-code order, one XOR of a first-derivative word into the running value per step; the
    /// first derivatives are kept current by the second derivatives (the x_k1·x_k2 words).
    /// </summary>
    private const string Source = """
        #define LOW 16
        #define PAIR(i, j) ((i) * n - (i) * ((i) + 1) / 2 + (j) - (i) - 1)
        __kernel void search(__global const ulong *terms, const uint n, const uint low,
                             const ulong first, const ulong mask, __global volatile uint *found,
                             __global ulong *nonces, const uint capacity)
        {
            ulong upper = first + get_global_id(0);
            uint pairs = n * (n - 1) / 2;
            ulong value = terms[pairs + n];
            ulong d[LOW];
            for (uint i = 0; i < low; i++) d[i] = terms[pairs + i];
            for (uint k = low; k < n; k++) {
                if (!((upper >> (k - low)) & 1)) continue;
                value ^= terms[pairs + k];
                for (uint i = 0; i < low; i++) d[i] ^= terms[PAIR(i, k)];
                for (uint l = k + 1; l < n; l++)
                    if ((upper >> (l - low)) & 1) value ^= terms[PAIR(k, l)];
            }
            for (uint i = 1; i < low; i++) d[i] ^= terms[PAIR(i - 1, i)];
            ulong base = upper << low;
            if (!(value & mask)) {
                uint slot = atomic_inc(found);
                if (slot < capacity) nonces[slot] = base;
            }
            for (uint step = 1; step < (1u << low); step++) {
                uint k1 = 31 - clz(step & -step);
                uint rest = step & (step - 1);
                if (rest) {
                    uint k2 = 31 - clz(rest & -rest);
                    d[k1] ^= terms[PAIR(k1, k2)];
                }
                value ^= d[k1];
                if (!(value & mask)) {
                    uint slot = atomic_inc(found);
                    if (slot < capacity) nonces[slot] = base | (step ^ (step >> 1));
                }
            }
        }
        """;

    /// <summary>
    /// The most variables one work-item walks (the kernel's LOW), and the most candidates one
    /// launch can hand back.
    /// </summary>
    private const int Low = 16, Capacity = 4096;

    private static CL? api;
    private static CL Api => api ??= CL.GetApi();
    /// <summary>
    /// The ICD loader sets itself up on the first platform query and crashes when two threads do
    /// that at once, so listings take turns.
    /// </summary>
    private static readonly object Listing = new();

    private readonly nint context, queue, program, kernel, found, nonces;
    private nint terms;
    private AbcPow? loaded;
    private int loadedEquations;
    /// <summary>
    /// Work-items per launch, tuned so that one launch stays near a tenth of a second.
    /// </summary>
    private ulong items = 1;

    public GpuSolver(GpuDevice device)
    {
        var id = device.Id;
        int error;
        try
        {
            context = Api.CreateContext(null, 1, &id, null, null, &error);
            Check(error, "clCreateContext");
            queue = Api.CreateCommandQueue(context, id, CommandQueueProperties.None, &error);
            Check(error, "clCreateCommandQueue");
            program = Api.CreateProgramWithSource(context, 1, [Source], null, &error);
            Check(error, "clCreateProgramWithSource");
            error = Api.BuildProgram(program, 1, &id, "", null, null);
            if (error != 0)
            {
                nuint size;
                Api.GetProgramBuildInfo(program, id, ProgramBuildInfo.BuildLog, 0, null, &size);
                var log = new byte[size];
                fixed (byte* text = log)
                    Api.GetProgramBuildInfo(program, id, ProgramBuildInfo.BuildLog, size, text, null);
                throw new OpenClException("clBuildProgram: " + Encoding.UTF8.GetString(log).TrimEnd('\0'), error);
            }
            kernel = Api.CreateKernel(program, "search", &error);
            Check(error, "clCreateKernel");
            found = Api.CreateBuffer(context, MemFlags.ReadWrite, sizeof(uint), null, &error);
            Check(error, "clCreateBuffer");
            nonces = Api.CreateBuffer(context, MemFlags.ReadWrite, Capacity * sizeof(ulong), null, &error);
            Check(error, "clCreateBuffer");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every OpenCL device of every platform, of every type, so that a CPU driver is listed too.
    /// No platform at all is an empty list; a missing OpenCL library throws.
    /// </summary>
    public static IReadOnlyList<GpuDevice> Devices()
    {
        lock (Listing) return List();
    }

    private static IReadOnlyList<GpuDevice> List()
    {
        const int PlatformNotFound = -1001, DeviceNotFound = -1;
        uint count;
        var error = Api.GetPlatformIDs(0, null, &count);
        if (error == PlatformNotFound || count == 0) return [];
        Check(error, "clGetPlatformIDs");
        var platforms = new nint[count];
        fixed (nint* list = platforms) Check(Api.GetPlatformIDs(count, list, null), "clGetPlatformIDs");
        var devices = new List<GpuDevice>();
        foreach (var platform in platforms)
        {
            error = Api.GetDeviceIDs(platform, DeviceType.All, 0, null, &count);
            if (error == DeviceNotFound) continue;
            Check(error, "clGetDeviceIDs");
            var ids = new nint[count];
            fixed (nint* list = ids) Check(Api.GetDeviceIDs(platform, DeviceType.All, count, list, null), "clGetDeviceIDs");
            foreach (var id in ids)
            {
                nuint size;
                Check(Api.GetDeviceInfo(id, DeviceInfo.Name, 0, null, &size), "clGetDeviceInfo");
                var name = new byte[size];
                ulong type;
                uint unified;
                fixed (byte* text = name) Check(Api.GetDeviceInfo(id, DeviceInfo.Name, size, text, null), "clGetDeviceInfo");
                Check(Api.GetDeviceInfo(id, DeviceInfo.Type, sizeof(ulong), &type, null), "clGetDeviceInfo");
                // Deprecated since OpenCL 2.0, yet still the one query that tells integrated from
                // discrete graphics.
#pragma warning disable CS0618
                Check(Api.GetDeviceInfo(id, DeviceInfo.HostUnifiedMemory, sizeof(uint), &unified, null), "clGetDeviceInfo");
#pragma warning restore CS0618
                devices.Add(new GpuDevice(devices.Count, Encoding.UTF8.GetString(name).TrimEnd('\0').Trim(),
                    (type & (ulong)DeviceType.Gpu) != 0, unified != 0) { Id = id });
            }
        }
        return devices;
    }

    /// <summary>
    /// A graphics card with its own memory, as opposed to integrated graphics or a CPU driver.
    /// </summary>
    public static bool IsDiscrete(GpuDevice device) => device.IsGpu && !device.HostUnifiedMemory;

    /// <summary>
    /// The discrete cards, or every device when there is none, so that something is always ticked.
    /// </summary>
    public static IReadOnlyList<GpuDevice> DefaultDevices(IReadOnlyList<GpuDevice> devices)
    {
        var discrete = devices.Where(IsDiscrete).ToArray();
        return discrete.Length > 0 ? discrete : devices;
    }

    /// <summary>
    /// Worker suffixes by device index: discrete cards first, then the rest, each group in listing
    /// order, from 00001 on; so a discrete card keeps 00001 whatever order the driver lists in.
    /// </summary>
    public static IReadOnlyDictionary<int, string> StableWorkerIds(IReadOnlyList<GpuDevice> devices)
        => devices.Where(IsDiscrete).Concat(devices.Where(d => !IsDiscrete(d)))
            .Select((device, rank) => (device.Index, Id: (rank + 1).ToString("D5")))
            .ToDictionary(pair => pair.Index, pair => pair.Id);

    /// <summary>
    /// The number of positions (work-items) that cover all 2^n nonces of a system.
    /// </summary>
    public static ulong Space(AbcPow pow) => 1UL << (pow.Variables - Math.Min(pow.Variables, Low));

    /// <summary>
    /// One launch from the given position: returns the nonces that solve the first equations
    /// (checked again on the host with AbcPow), how many candidates were evaluated, and the
    /// position to go on from.
    /// </summary>
    public (BigInteger[] Nonces, long Evaluated, ulong Next) Search(AbcPow pow, int equations, ulong position)
    {
        if (!ReferenceEquals(pow, loaded) || equations != loadedEquations) Load(pow, equations);
        var watch = Stopwatch.StartNew();
        var n = (uint)pow.Variables;
        var low = (uint)Math.Min(pow.Variables, Low);
        var mask = equations >= 64 ? ulong.MaxValue : (1UL << equations) - 1;
        var capacity = (uint)Capacity;
        var count = Math.Min(items, Space(pow) - position);
        var global = (nuint)count;
        var zero = 0u;
        Check(Api.EnqueueWriteBuffer(queue, found, true, 0, sizeof(uint), &zero, 0, null, null), "clEnqueueWriteBuffer");
        var buffer = terms;
        var results = found;
        var output = nonces;
        Check(Api.SetKernelArg(kernel, 0, (nuint)sizeof(nint), &buffer), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 1, sizeof(uint), &n), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 2, sizeof(uint), &low), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 3, sizeof(ulong), &position), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 4, sizeof(ulong), &mask), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 5, (nuint)sizeof(nint), &results), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 6, (nuint)sizeof(nint), &output), "clSetKernelArg");
        Check(Api.SetKernelArg(kernel, 7, sizeof(uint), &capacity), "clSetKernelArg");
        Check(Api.EnqueueNdrangeKernel(queue, kernel, 1, null, &global, null, 0, null, null), "clEnqueueNDRangeKernel");
        uint hits;
        Check(Api.EnqueueReadBuffer(queue, found, true, 0, sizeof(uint), &hits, 0, null, null), "clEnqueueReadBuffer");
        var candidates = new ulong[Math.Min(hits, capacity)];
        if (candidates.Length > 0)
            fixed (ulong* list = candidates)
                Check(Api.EnqueueReadBuffer(queue, nonces, true, 0, (nuint)(candidates.Length * sizeof(ulong)), list, 0, null, null), "clEnqueueReadBuffer");
        // The kernel sees at most 64 equations at once; the host check covers them all. Version 1
        // because a nonce below 2^64 can never be the 2^128 − 1 marker.
        var verified = candidates.Select(c => new BigInteger(c))
            .Where(nonce => pow.VerifyEquations(nonce, 1, equations)).ToArray();
        if (watch.ElapsedMilliseconds < 50) items *= 2;
        else if (watch.ElapsedMilliseconds > 200 && items > 1) items /= 2;
        return (verified, (long)count << (int)low, position + count);
    }

    /// <summary>
    /// Uploads the solver's form of the system; done once per system and share count.
    /// </summary>
    private void Load(AbcPow pow, int equations)
    {
        loaded = null;
        if (terms != 0) Api.ReleaseMemObject(terms);
        terms = 0;
        var words = pow.Words(equations);
        int error;
        fixed (ulong* data = words)
            terms = Api.CreateBuffer(context, MemFlags.ReadOnly | MemFlags.CopyHostPtr,
                (nuint)(words.Length * sizeof(ulong)), data, &error);
        Check(error, "clCreateBuffer");
        loaded = pow;
        loadedEquations = equations;
    }

    private static void Check(int error, string call)
    {
        if (error != 0) throw new OpenClException(call, error);
    }

    public void Dispose()
    {
        if (terms != 0) Api.ReleaseMemObject(terms);
        if (nonces != 0) Api.ReleaseMemObject(nonces);
        if (found != 0) Api.ReleaseMemObject(found);
        if (kernel != 0) Api.ReleaseKernel(kernel);
        if (program != 0) Api.ReleaseProgram(program);
        if (queue != 0) Api.ReleaseCommandQueue(queue);
        if (context != 0) Api.ReleaseContext(context);
    }
}
