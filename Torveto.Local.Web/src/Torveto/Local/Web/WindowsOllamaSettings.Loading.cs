/*
 * Opens the Ollama connection settings: settings given through the environment are managed (read
 * only); otherwise the protected settings file in the state directory is read, and a missing file
 * means the default local connection at revision 0.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torveto.Local.Web;

internal sealed partial class WindowsOllamaSettings
{
    const string FileName = "ollama-settings.bin";

    /// <summary>
    /// Reads the settings kept under `directory`; with `managed` set the environment wins and
    /// nothing is read or written. A damaged file is an InvalidDataException.
    /// </summary>
    internal WindowsOllamaSettings(string directory, bool managed)
    {
        path = Path.Combine(Path.GetFullPath(directory), FileName);
        if (managed)
        {
            current = new Snapshot(0, OllamaStatus.ReadEnvironment(), true);
            return;
        }
        RejectRedirectedFile();
        if (!File.Exists(path))
        {
            current = new Snapshot(0, OllamaConnection.Local(), false);
            return;
        }
        var plain = WindowsUserDataProtection.Transform(File.ReadAllBytes(path), true, MaximumFileBytes);
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(plain)
                ?? throw new InvalidDataException("Nastavenie Ollamy je poškodené.");
            token = stored.Token;
            current = new Snapshot(stored.Revision,
                CreateConnection(stored.Mode, stored.Url, stored.Token, stored.Port), false);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        { throw new InvalidDataException("Nastavenie Ollamy je poškodené."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
