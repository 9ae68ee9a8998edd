/*
 * The installer's --extract-only mode, and its upgrade mode with no App beside it, run as a user runs
 * it: the built setup program (net48) under mono (xvfb-run for the error box), with an App zip and
 * its trailer appended by the build's packing step or, for damaged packages, by the tests themselves
 * in the same layout.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Tests.Installer;

public sealed class SetupExtractionTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("torveto-setup-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void PackedByBuild_ExtractsAppIntoNewFolderOnly()
    {
        var app = Path.Combine(dir, "App");
        Directory.CreateDirectory(Path.Combine(app, "wwwroot"));
        File.WriteAllText(Path.Combine(app, "wwwroot", "windows.html"), "<p>ok</p>");
        File.WriteAllText(Path.Combine(app, "torveto-local.windows.json"), "{\"port\": 8080}");
        var setup = Path.Combine(dir, "setup.exe");
        var (code, output) = Run("dotnet", "msbuild", Meta("TorvetoSetupProject"), "-t:PackSetup", "-nologo", "-v:q",
            "-p:Configuration=" + Meta("TorvetoConfiguration"), "-p:SetupApp=" + app, "-p:PackedSetup=" + setup);
        Assert.True(code == 0, output);

        var target = Path.Combine(dir, "out");
        Assert.Equal((0, ""), Extract(setup, target));
        Assert.Equal("<p>ok</p>", File.ReadAllText(Path.Combine(target, "App", "wwwroot", "windows.html")));
        Assert.Equal("{\"port\": 8080}", File.ReadAllText(Path.Combine(target, "App", "torveto-local.windows.json")));
        // The temporary archive copy is gone: only the two packed files remain.
        Assert.Equal(2, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
        Assert.Equal((1, "Cieľový priečinok už existuje."), Extract(setup, target));
    }

    [Theory]
    [InlineData(-58, 0, "Inštalátor neobsahuje platný balík.")]
    [InlineData(-33, 0x80, "Neplatná veľkosť inštalačného balíka.")]
    [InlineData(-1, 0, "Inštalačný balík je poškodený. Stiahnite ho znova.")]
    public void TamperedPackage_IsRefusedAndLeavesNoFolder(int fromEnd, byte value, string message)
    {
        var setup = Pack(Zip(("App/a.txt", "a")));
        var bytes = File.ReadAllBytes(setup);
        // Offsets from the end: tag at -58, length at -40 (its top byte at -33), hash at -32, zip before.
        bytes[bytes.Length + fromEnd] = value == 0 ? (byte)~bytes[bytes.Length + fromEnd] : value;
        File.WriteAllBytes(setup, bytes);

        var target = Path.Combine(dir, "out");
        Assert.Equal((1, message), Extract(setup, target));
        Assert.False(Directory.Exists(target));
    }

    [Theory]
    [InlineData("App/../../escape.txt", "Inštalačný balík obsahuje neplatnú cestu.")]
    [InlineData("/escape.txt", "Inštalačný balík obsahuje neplatnú cestu.")]
    [InlineData("App/a.txt", "a.txt")] // a duplicate: mono's "File already exists" for the second one
    public void BadEntry_IsRefusedAndNothingIsWritten(string name, string shown)
    {
        var setup = Pack(Zip(("App/a.txt", "a"), (name, "b")));
        var target = Path.Combine(dir, "out");

        var (code, output) = Extract(setup, target);
        Assert.Equal(1, code);
        Assert.Contains(shown, output);
        Assert.False(Directory.Exists(target));
        Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
    }

    [Theory]
    [InlineData(false, @"ENTER: TorvetoLocalSetup:ValidateApp \(string\)\(\[STRING:\w+:.*/stage-\w+/App\]\)\n.*LEAVE: TorvetoLocalSetup:ValidateApp")]
    [InlineData(true, @"MessageBox:Show .*:Inštalačný balík je poškodený\. Stiahnite ho znova\.\]")]
    public void UpgradeWithNoAppBeside_StagesTheAppFromItsPackage(bool damaged, string seen)
    {
        var app = Directory.CreateDirectory(Path.Combine(dir, "pkg", "App", "wwwroot")).Parent!.FullName;
        File.Copy(Meta("TorvetoWebDll"), Path.Combine(app, "Torveto.Local.Web.dll"));
        foreach (var file in new[] { "Torveto.Local.Web.exe", "wwwroot/windows.html", "torveto-license-public.pem", "torveto-update-public.pem" })
            File.WriteAllText(Path.Combine(app, file), "x");
        File.WriteAllText(Path.Combine(app, "torveto-local.windows.json"), "{\"port\": 8080}");
        ZipFile.CreateFromDirectory(app, Path.Combine(dir, "app.zip"), CompressionLevel.Fastest, true);
        var setup = Pack(File.ReadAllBytes(Path.Combine(dir, "app.zip")));
        var bytes = File.ReadAllBytes(setup);
        bytes[^1] ^= (byte)(damaged ? 0xff : 0);
        File.WriteAllBytes(setup, bytes);

        // Intact, the staged App passes its checks and the first Windows-only step (URL access under
        // mono) shows the error box; damaged, the package is refused. Either way the staging is gone.
        Assert.Matches(seen, Upgrade(setup));
        Assert.Equal(["install.lock"], Directory.GetFileSystemEntries(Path.Combine(dir, "data", "Programs", "TorvetoAI Local")).Select(Path.GetFileName));
    }

    private static string Meta(string key) => typeof(SetupExtractionTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var entry = new StreamWriter(zip.CreateEntry(name).Open()))
                    entry.Write(text);
        return memory.ToArray();
    }

    /// <summary>The setup program, then the zip, the tag, its 8-byte length and its SHA-256.</summary>
    private string Pack(byte[] zip)
    {
        var setup = Path.Combine(dir, "setup.exe");
        File.WriteAllBytes(setup, [.. File.ReadAllBytes(Meta("TorvetoSetupExe")), .. zip,
            .. Encoding.ASCII.GetBytes("TORVETO-LOCAL-ZIP1"), .. BitConverter.GetBytes((long)zip.Length), .. SHA256.HashData(zip)]);
        return setup;
    }

    /// <summary>
    /// Runs the setup alone in upgrade mode (for a process that runs no more) under xvfb-run and mono, its
    /// user data in this test's folder; returns mono's trace up to the error box, then closes the box by ending mono.
    /// </summary>
    private string Upgrade(string setup)
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        foreach (var arg in new[] { "-a", "mono", "--trace=M:TorvetoLocalSetup:ValidateApp,M:System.Windows.Forms.MessageBox:Show", setup, "--upgrade", "999999", "1" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var trace = Task.Run(() =>
        {
            var text = new StringBuilder();
            for (var line = process.StandardOutput.ReadLine(); line != null; line = process.StandardOutput.ReadLine())
                if (text.Append(line).Append('\n').ToString().Contains("MessageBox:Show"))
                    break;
            return text.ToString();
        });
        Assert.True(trace.Wait(120_000), "no error box");
        foreach (var id in File.ReadAllText($"/proc/{process.Id}/task/{process.Id}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            using (var child = Process.GetProcessById(int.Parse(id)))
                if (child.ProcessName == "mono")
                    child.Kill();
        Assert.True(process.WaitForExit(60_000), "xvfb-run did not finish");
        return trace.Result;
    }

    private static (int, string) Extract(string setup, string target) => Run("mono", setup, "--extract-only", target);

    /// <summary>Runs a program (mono must be installed: a missing one fails the test) and returns its exit code and output.</summary>
    private static (int, string) Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), file + " did not finish");
        return (process.ExitCode, (output + error.Result).Trim());
    }
}
