/*
 * Creates a project from an uploaded zip archive: the multipart form carries the archive (file),
 * the parent folder to unpack into (folder), the project name (name) and its mode (mode, 2 if
 * missing). The archive is checked for entry count, total size and unsafe paths, unpacked into a
 * staging folder beside the destination and published through LocalStore, which registers it or
 * moves it back. The staging folder never outlives the request.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

internal static class ZipProjectImport
{
    private const long MaxArchiveBytes = 512L * 1024 * 1024;
    private const long MaxUnpackedBytes = 2L * 1024 * 1024 * 1024;
    private const int MaxEntries = 20000;

    /// <summary>
    /// Answers the new project. Bad input throws ArgumentException, an occupied destination
    /// InvalidOperationException (the project filter turns both into 400/409).
    /// </summary>
    internal static async Task<WebProject> HandleAsync(HttpRequest request, LocalStore store,
        CancellationToken ct)
    {
        // The global 1 MiB body cap is raised for this route only, before the body is read.
        if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            limit.MaxRequestBodySize = MaxArchiveBytes;
        if (!request.HasFormContentType)
            throw new ArgumentException("Pošli archív ZIP ako formulár.");
        var form = await request.ReadFormAsync(new FormOptions { MultipartBodyLengthLimit = MaxArchiveBytes }, ct);
        var file = form.Files.GetFile("file") ?? throw new ArgumentException("Chýba archív ZIP.");
        var parent = form["folder"].ToString();
        var name = form["name"].ToString();
        if (string.IsNullOrWhiteSpace(parent) || !Path.IsPathFullyQualified(parent))
            throw new ArgumentException("Zadaj úplnú cestu k cieľovému priečinku.");
        if (string.IsNullOrWhiteSpace(name))
            name = Path.GetFileNameWithoutExtension(file.FileName);
        var mode = int.TryParse(form["mode"], out var parsed) ? parsed : 2;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim() is "" or "." or "..")
            throw new ArgumentException("Názov projektu nemožno použiť ako názov priečinka.");
        var destination = Path.Combine(Path.GetFullPath(parent), name.Trim());
        var staging = Path.Combine(Path.GetFullPath(parent), ".torveto-import-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using (var input = file.OpenReadStream())
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > MaxEntries)
                    throw new ArgumentException("Archív obsahuje priveľa súborov.");
                if (archive.Entries.Sum(entry => entry.Length) > MaxUnpackedBytes)
                    throw new ArgumentException("Rozbalený archív by bol priveľký.");
                Directory.CreateDirectory(staging);
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(staging)) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                        throw new ArgumentException("Archív obsahuje nebezpečnú cestu.");
                    if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, false);
                }
            }
            return store.PublishImportedProject(staging, destination, name, mode, ct);
        }
        catch (InvalidDataException)
        {
            throw new ArgumentException("Súbor nie je platný archív ZIP.");
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
