/*
 * Reads the description of this Windows computer that usage reports and support messages carry:
 * computer and user name, processor count and name, memory size, and the operating system and
 * runtime. The processor name comes from the registry, so this runs on Windows only.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

/// <summary>
/// The computer description of a usage report on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsHardwareInfo
{
    /// <summary>
    /// Runs on a worker thread; a value that cannot be read is left null. Off Windows the registry
    /// read throws PlatformNotSupportedException.
    /// </summary>
    internal static Task<LocalUsagePc> ReadUsagePcAsync() => Task.Run(() =>
    {
        using var processor = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var cpu = (processor?.GetValue("ProcessorNameString") as string)?.Trim();
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new LocalUsagePc(
            Environment.MachineName,
            Environment.UserName,
            new LocalUsageHardware(
                Environment.ProcessorCount,
                string.IsNullOrEmpty(cpu) ? null : cpu,
                memory > 0 ? memory / (1024 * 1024) : null,
                null),
            new LocalUsageSoftware(
                RuntimeInformation.OSDescription,
                RuntimeInformation.OSArchitecture.ToString(),
                RuntimeInformation.ProcessArchitecture.ToString(),
                RuntimeInformation.FrameworkDescription));
    });
}
