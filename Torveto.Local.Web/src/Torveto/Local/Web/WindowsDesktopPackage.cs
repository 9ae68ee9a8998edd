/*
 * Loads the Windows package settings from a small JSON file in the given directory, checks every
 * field, and returns a package holding the parsed addresses, pairing mode, port and licence public
 * keys. A missing file returns null, while any invalid content throws InvalidDataException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torveto.Local.Online;

namespace Torveto.Local.Web;

sealed record WindowsDesktopPackage(
    string Issuer,
    Uri BackendOrigin,
    Uri VerificationUri,
    string PairingMode,
    int Port,
    IReadOnlyDictionary<string, string> PublicKeys)
{
    internal const string ConfigurationFile = "torveto-local.windows.json";
    internal const string PublicKeyFile = "torveto-license-public.pem";

    public static WindowsDesktopPackage? Read(string directory)
    {
        var file = Path.Combine(directory, ConfigurationFile);
        if (!File.Exists(file)) return null;
        using var stream = File.OpenRead(file);
        // Rejects empty files and files over 4096 bytes before any parsing starts.
        if (stream.Length is <= 0 or > 4096) throw new InvalidDataException("Neplatná konfigurácia Windows balíka.");
        // Web defaults match property names case-insensitively. Unknown properties, missing
        // required constructor values and nulls for non-nullable strings all fail deserialization.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        var configuration = JsonSerializer.Deserialize<Configuration>(stream, options)
                            ?? throw new InvalidDataException("Chýba konfigurácia Windows balíka.");
        // For example, port 1024 fails, and an issuer with leading or trailing spaces fails. A key
        // id may use only ASCII letters, digits, hyphens, dots and underscores.
        if (configuration.Port is < 1025 or > 65535
            || string.IsNullOrWhiteSpace(configuration.Issuer)
            || configuration.Issuer.Length > 256
            || configuration.Issuer != configuration.Issuer.Trim()
            || configuration.Issuer.Any(char.IsControl)
            || configuration.KeyId is not { Length: > 0 and <= 64 }
            || !configuration.KeyId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            || configuration.PairingMode is not ("v2" or "legacy-test"))
            throw new InvalidDataException("Neplatné nastavenie portu, vydavateľa, kľúča alebo párovania.");
        // A relative or malformed address throws here instead of yielding a package.
        var origin = new Uri(configuration.BackendOrigin, UriKind.Absolute);
        var verification = new Uri(configuration.VerificationUri, UriKind.Absolute);
        using var probe = new PairingClient(
            origin,
            verification,
            TimeSpan.FromSeconds(15));
        // The legacy-test mode is accepted only for one exact issuer, backend and verification
        // address. AbsoluteUri normalises the backend to carry its trailing slash before the
        // comparison.
        if (configuration.PairingMode == "legacy-test"
            && (configuration.Issuer != "https://test-issuer.example"
                || origin.AbsoluteUri != "https://test-issuer.example/"
                || verification.AbsoluteUri != "https://pairing-web.example/desktop-pair"))
            throw new InvalidDataException("Staršie párovanie je dostupné iba pre izolovaný testovací Torveto.");
        var keys = WindowsLicenseKeys.Read(Path.Combine(directory, PublicKeyFile), configuration.KeyId);
        return new WindowsDesktopPackage(configuration.Issuer, origin, verification, configuration.PairingMode, configuration.Port, keys);
    }

    /// <summary>
    /// If the JSON omits them, Port becomes 5088 and PairingMode becomes v2. KeyId is used only to
    /// select keys and is not kept in the package.
    /// </summary>
    sealed record Configuration(
        string Issuer,
        string BackendOrigin,
        string VerificationUri,
        string KeyId,
        int Port = 5088,
        string PairingMode = "v2");
}
