using Torveto.Local.Licensing;

namespace Torveto.Local.Online;

/// <summary>
/// Vysledek ziskani/overeni online entitlementu z rozhrani webove stranky.
/// </summary>
public sealed record OnlineEntitlementResult(
    OnlineEntitlementStatus Status,
    SignedEntitlement? Entitlement = null,
    EntitlementStatus? VerificationStatus = null);

/// <summary>
/// Vysledek ziskani/overeni identity uzivatele webu TORVETO (vydavatel a subjekt).
/// </summary>
public sealed record TorvetoIdentityResult(
    TorvetoIdentityStatus Status,
    string? Issuer = null,
    string? Subject = null);

/// <summary>
/// Vysledek dotazu na profil uzivatele webu TORVETO (jmeno, e-mail, plan a datum platnosti).
/// </summary>
public sealed record TorvetoProfileResult(
    TorvetoIdentityStatus Status,
    string? DisplayName = null,
    string? Email = null,
    string? Plan = null,
    DateTimeOffset? ValidUntilUtc = null);

/// <summary>
/// Metriky o lokalnim ADVOKu pro inventarizaci pocitace. Kazde pole je nullable.
/// </summary>
public sealed record LocalUsageStatistics(
    int? ProjectsMode1,
    int? ProjectsMode2,
    int? ProjectsMode3,
    int? ArchivedProjects,
    int? ModelCount,
    int? EssCases,
    int? EssDocuments,
    int? EssMaxDocumentsInCase,
    string? Theme,
    IReadOnlyList<string>? Models = null,
    bool? ModelsTruncated = null);

/// <summary>
/// Lokalni pocitac pro "Sprava pocitacu" (nazev, uzivatel, hardware a software).
/// </summary>
public sealed record LocalUsagePc(
    string? Name,
    string? Username,
    LocalUsageHardware? Hw,
    LocalUsageSoftware? Sw);
