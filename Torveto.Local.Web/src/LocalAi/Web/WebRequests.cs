/*
 * Declares the request records for questions, knowledge-base rebuilds and decisions on proposed
 * knowledge edits, plus ProjectEssOrigin, which links a project to an export package or a justice
 * case. ProjectEssOrigin.Valid checks the origin's shape before any store is opened, and the
 * Justice factory builds origins in the form that check accepts.
 */
using Torveto.Local.Online;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Torveto.Local.Identity;
using Torveto.Local.Identity.Sqlite;
using Torveto.Local.Identity.Windows;
using Torveto.Local.Access;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;

#nullable enable
#pragma warning disable CA1416

namespace LocalAi.Web;
internal sealed record KnowledgeMetadataRequest(SelectedDocument[]? Documents = null);
internal sealed record KnowledgeRequest(string Model, SelectedDocument[]? Documents = null, bool RebuildWhole = false);
/// <summary>A new chat; a null or blank Title becomes the default title.</summary>
internal sealed record CreateChat(string? Title = null);
/// <summary>The documents whose research profiles or timeline are read; null means all.</summary>
internal sealed record ResearchReadRequest(SelectedDocument[]? Documents = null);
/// <summary>
/// ExpectedRevision may be null, and Action is a plain string that nothing in this record limits to
/// particular values.
/// </summary>
internal sealed record KnowledgeDecisionRequest(
    string Model,
    string ProposalId,
    int? ExpectedRevision,
    string Action,
    string? EditedText = null,
    SelectedDocument[]? Documents = null,
    bool RebuildWhole = false);

/// <summary>
/// When a caller omits them, Model defaults to "qwen3:4b", Top to 8 and Mode to "search".
/// Documents, ChatId, Timeline and Knowledge default to null.
/// </summary>
internal sealed record AskRequest(
    string Question,
    string Model = "qwen3:4b",
    int Top = 8,
    SelectedDocument[]? Documents = null,
    string Mode = "search",
    string? ChatId = null,
    TimelineAskSelection? Timeline = null,
    UserKnowledgeAskSelection? Knowledge = null);

/// <summary>
/// The ESS origin of one Project linkage: which ESS objects furnished its Model/RAG.
/// The ESS counterpart of <see cref="ProjectMedicalOrigin"/>:
///  <para><c>export</c> — a <see cref="TransferArchive"/> export package resolved by package hash;</para>
///  <para><c>justice</c> — a Justice case (<see cref="CaseType.Justice"/>) resolved in the account ESS.</para>
/// The account is always part of the identity.
/// </summary>
internal sealed record ProjectEssOrigin(Guid AccountId, string Kind, string CaseId, long? JusticeId = null)
{
    /// <summary>The requests are validated before the store opens anything, so a malformed id can never
    /// become a path: export ids are 64 lowercase hex, justice case ids are positive invariant integers.</summary>
    internal bool Valid()
        => AccountId != Guid.Empty
        && Kind switch
        {
            "justice" => JusticeId is > 0
                && long.TryParse(CaseId, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var caseId)
                && caseId > 0 && caseId.ToString(System.Globalization.CultureInfo.InvariantCulture) == CaseId,
            "export" => JusticeId is null && CaseId is { Length: 64 } && CaseId.All(ch
                => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')),
            _ => false,
        };

    /// <summary>
    /// The case id is written with invariant formatting so that Valid's round trip matches it. For
    /// example, Justice(account, 3, 42) stores CaseId "42" with JusticeId 3, which passes if the
    /// account is non-empty. A caseId of -42 becomes "-42", which NumberStyles.None rejects. A
    /// hand-built "042" fails too, because it formats back as "42".
    /// </summary>
    internal static ProjectEssOrigin Justice(Guid account, long justice, long caseId)
        => new(account, "justice", caseId.ToString(System.Globalization.CultureInfo.InvariantCulture), justice);
}
