/*
 * Maps the HTTP routes that list local Ollama models, start pulls, poll or cancel jobs, and remove
 * models. Every route except the listing goes through the local Manage check, which needs an
 * account, the settings owner and a profile that allows model management. Pull and remove also
 * compare the client's expected revision with the current one. Both hand the management layer a
 * callback that registers the model change against that checked profile.
 */
using System.Text.Json.Serialization;
using Torveto.Local.Identity.Sqlite;

namespace Torveto.Local.Web;

internal static class OllamaModelEndpoints {
	internal static void Map(WebApplication app, WindowsOllamaSettings settings,
		OllamaModelManagement management, IdentityStore identities,
		Func<HttpContext, Guid> requireAccount, Func<HttpContext, bool> isSettingsOwner) {
		var group = app.MapGroup("/api/windows/settings/ollama/models");
		group.MapGet("", async (HttpContext ctx) => {
			var account = requireAccount(ctx);
			var snapshot = settings.Current;
			// Only the owner on a manageable profile gets the active defaults loaded. Otherwise
			// defaults stays null, and the reason callback never reports a model as a default.
			var includeDefaults = isSettingsOwner(ctx)
				&& WindowsOllamaSettings.AllowsModelManagement(snapshot);
			var defaults = includeDefaults
				? identities.ReadActiveDefaultModels().Select(OllamaModelOperations.NormalizeModelName)
					.ToHashSet(StringComparer.Ordinal)
				: null;
			// Each model gets a reason text. Default-model comes first, then use by a pending or
			// running job, otherwise null. Names are normalized on both sides so different
			// spellings of one model match.
			return Results.Ok(await management.GetInventoryAsync(snapshot, includeDefaults,
				identities.ReadDefaultModel(account),
				model => defaults?.Contains(OllamaModelOperations.NormalizeModelName(model)) == true
					? "Tento model je predvolený pre aktívny účet Torveto."
					: settings.IsModelInUse(model) ? "Model používa čakajúca alebo prebiehajúca úloha." : null,
					ctx.RequestAborted));
		});
		group.MapPost("/pull", (HttpContext ctx, ModelChangeRequest request) => {
			var profile = Manage(ctx, request.ExpectedRevision);
			try {
				return Results.Accepted(value: management.StartPull(profile, request.Model,
					model => settings.BeginModelChange(profile, model)));
			} catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
		});
		// Job routes call Manage without a revision. They skip the conflict check but still need
		// owner rights, and they pass the current revision on.
		group.MapGet("/jobs/{id:guid}", (HttpContext ctx, Guid id) =>
			Results.Ok(management.GetJob(id, Manage(ctx).Revision)));
		group.MapPost("/jobs/{id:guid}/cancel", (HttpContext ctx, Guid id) =>
			Results.Ok(management.Cancel(id, Manage(ctx).Revision)));
		group.MapPost("/remove", async (HttpContext ctx, ModelChangeRequest request) => {
			var profile = Manage(ctx, request.ExpectedRevision);
			try {
				// Remove also passes the expected digest, and BeginModelChange receives a deferred
				// check of whether the model is an active account's default.
				await management.RemoveAsync(profile, request.Model, request.ExpectedDigest,
					model => settings.BeginModelChange(profile, model,
						() => IsDefaultModel(identities, model)), ctx.RequestAborted);
				return Results.NoContent();
			} catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
		});
		WindowsOllamaSettings.Snapshot Manage(HttpContext ctx, long? revision = null) {
			requireAccount(ctx);
			var snapshot = settings.Current;
			if (!isSettingsOwner(ctx) || !WindowsOllamaSettings.AllowsModelManagement(snapshot))
				throw new UnauthorizedAccessException();
			// With a revision given, expected 4 against a current 5 throws the conflict exception.
			if (revision is not null && snapshot.Revision != revision)
				throw new OllamaProfileConflictException("Pripojenie k Ollame sa zmenilo. Obnov katalóg modelov.");
			return snapshot;
		}
	}

	private static bool IsDefaultModel(IdentityStore identities, string model) {
		var key = OllamaModelOperations.NormalizeModelName(model);
		return identities.ReadActiveDefaultModels().Any(name =>
			OllamaModelOperations.NormalizeModelName(name) == key);
	}

	/// <summary>
	/// Because ExpectedRevision is JsonRequired, a body without it fails to bind instead of
	/// arriving as 0.
	/// </summary>
	private sealed record ModelChangeRequest(string Model, [property: JsonRequired] long ExpectedRevision,
		string? ExpectedDigest = null);
}
