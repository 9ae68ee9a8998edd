/// <summary>
/// Plain records holding case text fields, and a case list with a HasExport flag.
/// </summary>
internal sealed record EssCase(string Id,string Number,string Subject,string Court,string Filed);
internal sealed record EssCaseList(bool HasExport,IReadOnlyList<EssCase> Cases);
