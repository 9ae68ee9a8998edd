namespace Torveto.Local.Online;

/// <summary>Хардуер на машината.</summary>
public sealed record LocalUsageHardware(
    int? LogicalProcessors,
    string? CpuName,
    long? PhysicalMemoryMiB,
    IReadOnlyList<string>? GpuNames);

/// <summary>Софтуерна среда (без PII).</summary>
public sealed record LocalUsageSoftware(
    string OsDescription,
    string OsArchitecture,
    string ProcessArchitecture,
    string RuntimeVersion);

/// <summary>Парче кода/версия, което работи тази сесия.</summary>
public sealed record LocalUsageApp(
    string Id,
    string Version,
    Guid SessionId,
    Guid? UiSessionId = null);
