/*
 * Carries the fields of a settings request for preview and save, along with the two conflict
 * exceptions those calls throw. The model conflict exception adds a machine-readable code such as
 * model_in_use next to its message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

internal sealed record OllamaSettingsRequest(
    string? Mode = null,
    string? Url = null,
    string? Token = null,
    bool ClearToken = false,
    long? ExpectedRevision = null,
    string? Model = null,
    int? Port = null,
    bool OfficeConsent = false);

internal sealed class OllamaProfileConflictException(string message) : InvalidOperationException(message);

internal sealed class OllamaModelConflictException(string code, string message) : InvalidOperationException(message)
{
    internal string Code { get; } = code;
}
