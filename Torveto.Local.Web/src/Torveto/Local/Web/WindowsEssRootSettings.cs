/*
 * Remembers the chosen ESS root as plain text in the state directory and holds one Storage bundle
 * built from it. At startup, a saved path wins, then the startup root; otherwise local data goes
 * to an ESS-data folder under the state directory. Save validates the folder, writes it through a
 * temporary file and a rename, and then publishes the new bundle with Volatile.Write. Readers of
 * Current therefore never take a lock.
 */
using Torveto.Local.Access;

namespace Torveto.Local.Web;

/// <summary>
/// Persists the Windows client's selected ESS root and replaces the
/// current storage without restarting the app.
/// </summary>
sealed class WindowsEssRootSettings
{
    private const int MaxPathLength = 32767;
    private readonly string settingFile;
    private readonly string defaultRoot;
    private Storage current;
    /// <summary>
    /// gate serialises Save calls. storeGate is passed to every EssLocalStore, so old and new
    /// bundles share a single lock.
    /// </summary>
    private readonly object gate = new();
    private readonly object storeGate = new();

    internal WindowsEssRootSettings(string stateDirectory, string startupRoot)
    {
        settingFile = Path.Combine(stateDirectory, "ess-root.txt");
        defaultRoot = Path.GetFullPath(Path.Combine(stateDirectory, "ESS-data"));
        var saved = ReadSavedRoot();
        if (saved is null && !string.IsNullOrWhiteSpace(startupRoot))
            saved = Path.GetFullPath(startupRoot);
        // An unreadable or invalid setting file falls back to the startup root instead of failing
        // construction.
        current = CreateStorage(saved);
    }

    internal Storage Current => Volatile.Read(in current);

    internal Storage Save(string folder)
    {
        var path = ParsePath(folder)
            ?? throw new ArgumentException("Zadajte absolútnu cestu k priečinku ESS.");
        var root = TxtProject.ValidateRoot(path).FullName;
        lock (gate)
        {
            // Storage is built before the file is written, so a failing store constructor leaves
            // the saved setting untouched.
            RejectSettingLink();
            var storage = CreateStorage(root);
            // A unique name combined with CreateNew prevents reuse of any existing file.
            var temporary = settingFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(
                           temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    output.Write(System.Text.Encoding.UTF8.GetBytes(root));
                    // Flushing to disk before the rename keeps the setting file from being
                    // replaced by a partly written one.
                    output.Flush(flushToDisk: true);
                }
                File.Move(temporary, settingFile, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is already gone. This only clears
                // leftovers from a failed write or move.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            // The new bundle becomes visible only after the file has been replaced.
            Volatile.Write(ref current, storage);
            return storage;
        }
    }

    private Storage CreateStorage(string? configuredRoot)
    {
        var folder = configuredRoot ?? defaultRoot;
        // The export store gets null when no root is configured, while the local store always gets
        // a folder.
        return new Storage(folder, new EssExportStore(configuredRoot),
            new EssLocalStore(folder, storeGate));
    }

    private string? ReadSavedRoot()
    {
        try
        {
            RejectSettingLink();
            var file = new FileInfo(settingFile);
            // 131,068 bytes is 32,767 characters at four UTF-8 bytes each, the longest text
            // ParsePath could accept.
            if (!file.Exists || file.Length > 131_068) return null;
            return ParsePath(File.ReadAllText(settingFile));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void RejectSettingLink()
    {
        var file = new FileInfo(settingFile);
        // In ReadSavedRoot this IOException is caught and treated as no saved root. In Save it
        // propagates to the caller.
        if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Nastavenie priečinka ESS obsahuje presmerovanie.");
    }

    private static string? ParsePath(string? value)
    {
        var path = value?.Trim();
        // Drive-relative forms such as C:data are not fully qualified and return null.
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaxPathLength
            || !Path.IsPathFullyQualified(path) || path.Any(char.IsControl))
            return null;
        try
        {
            // For example, a value of C:\Data\ESS\ followed by spaces becomes C:\Data\ESS.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException
            or IOException)
        {
            return null;
        }
    }

    internal sealed record Storage(
        string Folder,
        EssExportStore Export,
        EssLocalStore Local);
}
