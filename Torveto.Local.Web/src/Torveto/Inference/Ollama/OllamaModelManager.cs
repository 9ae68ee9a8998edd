/*
 * Immutable records that combine into one inventory view, where the inventory holds
 * installed-model records and one active job snapshot, and both the inventory and the snapshot
 * carry a Revision number.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torveto.Inference.Ollama;
/// <summary>
/// The byte counts and Error default to null, so a snapshot can be built from Id, Model, Revision,
/// Status and Phase alone.
/// </summary>
internal sealed record OllamaModelJobSnapshot(
    Guid Id,
    string Model,
    long Revision,
    string Status,
    string Phase,
    long? CompletedBytes = null,
    long? TotalBytes = null,
    string Error = null);
internal sealed record OllamaInventoryModel(
    string Model,
    long? SizeBytes,
    string Digest,
    bool IsCompletion,
    string ParameterSize,
    string Quantization,
    bool IsDefault,
    bool CanRemove,
    string RemoveBlockedReason);
internal sealed record OllamaModelInventory(
    long Revision,
    bool CanManage,
    IReadOnlyList<OllamaCatalogModel> Catalog,
    IReadOnlyList<OllamaInventoryModel> Installed,
    OllamaModelJobSnapshot ActiveJob,
    string Diagnostic,
    string DefaultModel);
