using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DorlaVel.Core;

/// <summary>This PC as the requirements page rates it: the graphics card, its video memory and the RAM.</summary>
public sealed class PcInfo
{
    /// <summary>The display adapters' device class in the registry.</summary>
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public string? Gpu { get; init; }
    public long VramBytes { get; init; }
    public long RamBytes { get; init; }
    public double VramGb => VramBytes / (double)(1L << 30);
    public double RamGb => RamBytes / (double)(1L << 30);

    /// <summary>
    /// The requirements column that this PC's video memory reaches: 0-3 for Minimum, Recommended, Epic and
    /// Cinematic (6, 8, 10 and 12 GB), -1 below the minimum, null while the video memory is unknown.
    /// </summary>
    public int? Tier()
    {
        if (VramBytes <= 0) return null;
        // Cards report a little under their nominal size, so the GB are rounded as the page shows them.
        var gb = Math.Round(VramGb);
        return gb < 6 ? -1 : gb < 8 ? 0 : gb < 10 ? 1 : gb < 12 ? 2 : 3;
    }

    /// <summary>Reads the hardware. Slow enough to belong on a worker thread.</summary>
    public static PcInfo Detect()
    {
        var (gpu, vram) = OperatingSystem.IsWindows() ? LargestAdapter() : (null, 0L);
        return new PcInfo { Gpu = gpu, VramBytes = vram, RamBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes };
    }

    /// <summary>The display adapter with the most video memory, as its driver records it.</summary>
    [SupportedOSPlatform("windows")]
    private static (string? Name, long Vram) LargestAdapter()
    {
        (string? Name, long Vram) best = (null, 0);
        using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass);
        foreach (var sub in cls?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            try
            {
                using var key = cls!.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") is not string name) continue;
                long vram = key.GetValue("HardwareInformation.qwMemorySize") switch
                {
                    long q => q,
                    _ => key.GetValue("HardwareInformation.MemorySize") switch
                    {
                        int d => (uint)d,
                        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
                        _ => 0,
                    },
                };
                if (best.Name is null || vram > best.Vram) best = (name, vram);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        return best;
    }
}
