/*
 * Everything runs in one static class, and Main picks one of three modes from its arguments. The
 * first mode unpacks the embedded zip into a new folder. The second is the elevated helper that
 * adds URL reservations. The third is the normal or upgrade install. An install stages a copy of
 * the App folder that sits beside the setup executable, checks its files and version, and secures
 * the local port. It then writes the ownership marker, creates shortcuts, swaps the staged copy
 * into App, keeps the old copy as PreviousApp, and starts the program. Every step runs under an
 * exclusive lock file. Deletion and replacement only touch folders that carry the marker and sit
 * on no reparse point.
 * Without an App folder beside the setup, the install stages the App from the embedded zip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class TorvetoLocalSetup {
    private const string Title = "TorvetoAI Local – inštalácia";
    private const string AppName = "Torveto.Local.Web";
    private const string AppExe = AppName + ".exe";
    private const string InstalledMarker = ".torveto-local-installed";
    private const string ZipTag = "TORVETO-LOCAL-ZIP1";
    /// <summary>
    /// Bytes of the trailer that sits just before the payload end: ZipTag.Length (18 ASCII
    /// characters) plus an 8-byte archive length plus a 32-byte SHA-256 hash, 18 + 8 + 32 = 58.
    /// </summary>
    private const int FooterLength = 58;
    /// <summary>
    /// Limits are 512 MiB for the compressed archive and 2 GiB for the sum of its expanded entry
    /// lengths.
    /// </summary>
    private const long MaxZipSize = 512L * 1024L * 1024L;
    private const long MaxExpandedSize = 2048L * 1024L * 1024L;
    private static readonly string SetupExe = Assembly.GetExecutingAssembly().Location;
    private static readonly Version SetupVersion = Assembly.GetExecutingAssembly().GetName().Version;
    [STAThread]
    private static int Main(string[] args) {
        // The flag is set before the try so the catch can send errors to stderr instead of a
        // message box in this mode.
        bool extract = args.Length == 2 && args[0] == "--extract-only";
        try {
            // This is the helper mode that EnsureUrlAccess launches elevated: the port, the user
            // SID and a bit mask of the prefixes still to reserve.
            if (args.Length == 4 && args[0] == "--reserve-urls") {
                return ReserveUrls(ParsePort(args[1]),
                    new SecurityIdentifier(args[2]), ParseReservations(args[3]));
            }
            if (extract) {
                string target = Path.GetFullPath(args[1]);
                RequireNewDirectory(target);
                // If extraction fails, the half-filled folder this call just created is removed
                // before the error goes on.
                try { ExtractEmbeddedPackage(target); } catch { TryDeleteOwnedDirectory(target); throw; }
                return 0;
            }
            // Upgrade mode takes a process id and start-time ticks and skips the confirmation
            // prompt.
            bool upgrade = args.Length == 3 && args[0] == "--upgrade";
            if (!upgrade && args.Length != 0) {
                throw new ArgumentException("Neplatné parametre inštalátora.");
            }
            if (!upgrade && MessageBox.Show(
                    "Nainštalovať TorvetoAI Local pre tento účet Windows? Po inštalácii sa aplikácia otvorí v prehliadači.",
                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return 0;
            }
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs", "TorvetoAI Local");
            string current = Path.Combine(root, "App");
            string executable = Path.Combine(current, AppExe);
            if (upgrade) {
                WaitForAppExit(args[1], args[2], executable);
            }
            // The check runs once before the lock is taken and again after it, so a copy started
            // in between is still caught.
            EnsureAppStopped(executable);
            EnsureNoReparsePoints(root);
            Directory.CreateDirectory(root);
            // With FileShare.None, a second installer cannot open the lock file while this one
            // holds it and fails with an IOException.
            using (FileStream installLock = new FileStream(
                    Path.Combine(root, "install.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None)) {
                EnsureAppStopped(executable);
                string previous = Path.Combine(root, "PreviousApp");
                // This resolves an App/PreviousApp pair left by an interrupted run, so ReplaceApp
                // can later move App to PreviousApp without a clash.
                RecoverPreviousApp(current, previous);
                string stagingRoot = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
                RequireNewDirectory(stagingRoot);
                try {
                    string stagedApp = Path.Combine(stagingRoot, "App");
                    // Without an App folder beside it, the setup stages the App from the package
                    // it carries (a downloaded update or a setup started alone).
                    string sourceApp = Path.Combine(Path.GetDirectoryName(SetupExe), "App");
                    if (Directory.Exists(sourceApp)) {
                        CopyTree(sourceApp, stagedApp);
                    } else {
                        ExtractEmbeddedPackage(stagingRoot);
                    }
                    ValidateApp(stagedApp);
                    // Only a newer installed build is refused. An equal or older one is replaced,
                    // so re-running the same installer reinstalls.
                    if (File.Exists(executable) && ReadVersion(current) > SetupVersion) {
                        throw new InvalidOperationException("V počítači je už nainštalovaná novšia verzia TorvetoAI Local.");
                    }
                    EnsureUrlAccess(ReadPort(stagedApp));
                    // The marker goes into the staged copy before the swap, so RequireOwnedApp
                    // accepts this folder in later runs. It holds three version parts, e.g. 1.4.2.
                    File.WriteAllText(Path.Combine(stagedApp, InstalledMarker), SetupVersion.ToString(3));
                    // Shortcuts point at the final App path, so they can be written before the
                    // folder exists there.
                    SaveShortcuts(executable);
                    ReplaceApp(stagedApp, current, previous);
                    try { StartApp(executable); }
                    catch {
                        // Rollback only when there was an earlier install; on a first install the
                        // new App stays in place even though it did not start.
                        if (Directory.Exists(previous)) {
                            DeletePreviousApp(current);
                            Directory.Move(previous, current);
                        }
                        throw;
                    }
                    // Removing the old copy is best effort. A leftover PreviousApp is deleted by
                    // RecoverPreviousApp on the next run, because App exists then.
                    try {
                        DeletePreviousApp(previous);
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                } finally {
                    TryDeleteOwnedDirectory(stagingRoot);
                }
            }
            return 0;
        } catch (Exception ex) {
            if (extract) {
                Console.Error.WriteLine(ex.Message);
            } else {
                MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
    /// <summary>
    /// A package counts as complete only with the executable, the start page, both public keys, and
    /// an assembly version equal to the setup's own.
    /// </summary>
    private static void ValidateApp(string directory) {
        if (!File.Exists(Path.Combine(directory, AppExe)) ||
            !File.Exists(Path.Combine(directory, "wwwroot", "windows.html")) ||
            !File.Exists(Path.Combine(directory, "torveto-license-public.pem")) ||
            !File.Exists(Path.Combine(directory, "torveto-update-public.pem")) ||
            ReadVersion(directory) != SetupVersion) {
            throw new InvalidDataException("Balík aplikácie je neúplný alebo má nesprávnu verziu.");
        }
    }
    /// <summary>
    /// The version comes from the assembly metadata of the dll, read without loading it into this
    /// process.
    /// </summary>
    private static Version ReadVersion(string directory) {
        return AssemblyName.GetAssemblyName(Path.Combine(directory, "Torveto.Local.Web.dll")).Version;
    }
    private static int ReadPort(string directory) {
        string path = Path.Combine(directory, "torveto-local.windows.json");
        // The file is capped at 4096 bytes before it is read or parsed.
        if (new FileInfo(path).Length > 4096) {
            throw new InvalidDataException("Neplatná konfigurácia TorvetoAI Local.");
        }
        Dictionary<string, object> values = new JavaScriptSerializer()
                .DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
        object value;
        // The port must deserialize as an int: "port": 8080 passes, while "port": "8080" is a
        // string and is rejected.
        if (values == null || !values.TryGetValue("port", out value) || !(value is int)) {
            throw new InvalidDataException("V konfigurácii TorvetoAI Local chýba port.");
        }
        // The number is turned back into text so the same range check as the command-line path
        // applies.
        return ParsePort(((int)value).ToString(CultureInfo.InvariantCulture));
    }
    private static int ParsePort(string value) {
        int port;
        // NumberStyles.None rejects signs, spaces and separators, so "+8080" or " 8080" fail.
        // Accepted ports are 1025 to 65535.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1025 || port > 65535) {
            throw new ArgumentException("Neplatný port služby TorvetoAI Local.");
        }
        return port;
    }
    /// <summary>
    /// The process id together with its start time identifies one process, so a reused id that
    /// belongs to another process is ignored.
    /// </summary>
    private static void WaitForAppExit(string processId, string started, string executable) {
        int id;
        long startedTicks;
        if (!int.TryParse(processId, NumberStyles.None, CultureInfo.InvariantCulture, out id) ||
                id <= 0 || !long.TryParse(started, NumberStyles.None,
                    CultureInfo.InvariantCulture, out startedTicks) || startedTicks <= 0) {
            throw new ArgumentException("Neplatný identifikátor spustenej aplikácie.");
        }
        Process process;
        // GetProcessById throws ArgumentException when no such process runs; the app has then
        // already exited, so there is nothing to wait for.
        try { process = Process.GetProcessById(id); }
        catch (ArgumentException) { return; }
        using (process) {
            try {
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startedTicks) {
                    return;
                }
                if (!string.Equals(process.MainModule.FileName, executable,
                        StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Aktualizáciu môže spustiť iba nainštalovaná aplikácia.");
                }
                // The wait lasts up to 60 seconds; a process still running after that aborts the
                // upgrade with an IOException.
                if (!process.WaitForExit(60000)) {
                    throw new IOException("Aplikácia sa stále ukončuje. Skúste aktualizáciu znova.");
                }
            } catch (InvalidOperationException) {
                // Reading process details of a process that exits meanwhile can throw; the
                // exception is swallowed only if the process really has ended.
                if (!process.HasExited) {
                    throw;
                }
            }
        }
    }
    private static void EnsureAppStopped(string executable) {
        foreach (Process process in Process.GetProcessesByName(AppName)) {
            using (process) {
                string path;
                // Processes whose module path cannot be read are skipped, so only a readable match
                // to the installed executable blocks the install.
                try { path = process.MainModule.FileName; }
                catch (Win32Exception) { continue; }
                catch (InvalidOperationException) { continue; }
                if (string.Equals(path, executable, StringComparison.OrdinalIgnoreCase) &&
                        !process.HasExited) {
                    throw new IOException("Ukončite TorvetoAI Local v jeho okne pomocou Ctrl+C a spustite inštalátor znova.");
                }
            }
        }
    }
    private static string[] Prefixes(int port) {
        return new[] {
            "http://localhost:" + port + "/",
            "http://127.0.0.1:" + port + "/"
        };
    }
    private static int ParseReservations(string value) {
        int mask;
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out mask) ||
                mask < 1 || mask > 3) {
            throw new ArgumentException("Neplatné adresy služby TorvetoAI Local.");
        }
        return mask;
    }
    private static void EnsureUrlAccess(int port) {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            int missing = isAdmin ? 3 : FindMissingReservations(port);
            if (missing == 0) {
                return;
            }
            // An administrator whose netsh attempt or re-probe fails falls through to the final
            // port error without elevation.
            if (isAdmin && ReserveUrls(port, identity.User, missing) == 0 &&
                    FindMissingReservations(port) == 0) {
                return;
            }
            if (!isAdmin) {
                // The helper is the same setup executable, started through the shell with the
                // runas verb, so Windows asks for elevation.
                ProcessStartInfo start = new ProcessStartInfo(SetupExe,
                        "--reserve-urls " + port + " " + identity.User.Value + " " + missing) {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                try {
                    using (Process process = Process.Start(start)) {
                        process.WaitForExit();
                        // The helper's exit code alone is not trusted; the prefixes are probed
                        // again as the current user.
                        if (process.ExitCode == 0 && FindMissingReservations(port) == 0) {
                            return;
                        }
                    }
                } catch (Win32Exception ex) {
                    // Native error 1223 becomes the message asking for the one-time Windows
                    // permission; any other launch error is rethrown unchanged.
                    if (ex.NativeErrorCode != 1223) {
                        throw;
                    }
                    throw new IOException("Inštalácia potrebuje jednorazové povolenie Windows pre lokálnu adresu aplikácie.");
                }
            }
            throw new IOException("Windows nepovolil lokálne adresy aplikácie na porte " +
                port + ". Skontrolujte, či ho nepoužíva iná služba alebo či je pre váš účet povolený.");
        }
    }
    private static int FindMissingReservations(int port) {
        string[] prefixes = Prefixes(port);
        int missing = 0;
        for (int i = 0; i < prefixes.Length; i++) {
            // Each prefix is probed by actually starting a listener, which is disposed at the end
            // of the block.
            using (HttpListener listener = new HttpListener()) {
                listener.Prefixes.Add(prefixes[i]);
                try {
                    listener.Start();
                } catch (HttpListenerException ex) {
                    // Native error 5 marks the prefix as missing a reservation; any other start
                    // failure means the port is unusable, and the install stops.
                    if (ex.NativeErrorCode != 5) {
                        throw new IOException("Lokálne adresy TorvetoAI Local na porte " + port + " nie sú dostupné.", ex);
                    }
                    missing |= 1 << i;
                }
            }
        }
        return missing;
    }
    private static int ReserveUrls(int port, SecurityIdentifier sid, int missing) {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
            // The administrator check is repeated here because this method is also reached
            // straight from the command line.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
                return 1;
            }
        }
        // The SDDL string grants the GX right to the given SID, and later serves as the search
        // text in the show output.
        string sddl = "D:(A;;GX;;;" + sid.Value + ")";
        List<string> added = new List<string>();
        string[] prefixes = Prefixes(port);
        for (int i = 0; i < prefixes.Length; i++) {
            if ((missing & (1 << i)) == 0) {
                continue;
            }
            string prefix = prefixes[i];
            // A failed add is not fatal by itself; the prefix may already be reserved for the same
            // SID.
            if (RunNetsh("add urlacl url=" + prefix + " sddl=" + sddl).ExitCode == 0) {
                added.Add(prefix);
                continue;
            }
            CommandResult shown = RunNetsh("show urlacl url=" + prefix);
            // If the existing entry lacks this exact SDDL, the reservations added in this call are
            // deleted again and failure (1) is returned.
            if (shown.ExitCode != 0 || shown.Output.IndexOf(sddl, StringComparison.OrdinalIgnoreCase) < 0) {
                foreach (string created in added) {
                    RunNetsh("delete urlacl url=" + created);
                }
                return 1;
            }
        }
        return 0;
    }
    private static CommandResult RunNetsh(string arguments) {
        // netsh is run from the system folder by full path, not looked up on PATH.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
        ProcessStartInfo info = new ProcessStartInfo(path, "http " + arguments) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using (Process process = Process.Start(info)) {
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // stall both processes.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new CommandResult { ExitCode = process.ExitCode, Output = output };
        }
    }
    private sealed class CommandResult {
        public int ExitCode;
        public string Output;
    }
    private static void SaveShortcuts(string executable) {
        // Shortcuts are created through the WScript.Shell COM object, using late-bound dynamic
        // calls.
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        object shell = Activator.CreateInstance(type);
        try {
            dynamic wrapper = shell;
            foreach (Environment.SpecialFolder folder in new[] {
                    Environment.SpecialFolder.Programs,
                    Environment.SpecialFolder.DesktopDirectory }) {
                string location = Environment.GetFolderPath(folder);
                // A known folder that resolves to an empty path is skipped.
                if (String.IsNullOrEmpty(location)) { continue; }
                dynamic shortcut = wrapper.CreateShortcut(Path.Combine(location, "TorvetoAI Local.lnk"));
                try {
                    shortcut.TargetPath = executable;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(executable);
                    shortcut.Description = "TorvetoAI Local";
                    shortcut.Save();
                } finally {
                    // Each COM object is released in a finally block, so a failed Save does not
                    // keep it alive.
                    Marshal.FinalReleaseComObject(shortcut);
                }
            }
        } finally {
            Marshal.FinalReleaseComObject(shell);
        }
    }
    private static void StartApp(string executable) {
        ProcessStartInfo info = new ProcessStartInfo(executable) {
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = true
        };
        using (Process process = Process.Start(info)) {
            // A missing process handle, or an exit within 1.5 seconds, counts as a failed start,
            // which makes Main restore the previous copy.
            if (process == null || process.WaitForExit(1500)) {
                throw new IOException("TorvetoAI Local sa po inštalácii nespustil. Skontrolujte lokálnu adresu a skúste ho spustiť zo skratky.");
            }
        }
    }
    /// <summary>
    /// The method requires that previous does not exist yet; RecoverPreviousApp ensures that before
    /// staging.
    /// </summary>
    private static void ReplaceApp(string staged, string current, string previous) {
        if (Directory.Exists(current)) {
            Directory.Move(current, previous);
        }
        try {
            Directory.Move(staged, current);
        } catch {
            // If the second move fails, the old copy is moved back, but only when App is still
            // absent.
            if (Directory.Exists(previous) && !Directory.Exists(current)) {
                Directory.Move(previous, current);
            }
            throw;
        }
    }
    /// <summary>
    /// Both folders must be absent or carry the marker. If both exist, the stale backup is deleted;
    /// if only the backup exists, it becomes App again.
    /// </summary>
    private static void RecoverPreviousApp(string current, string previous) {
        RequireOwnedApp(current);
        RequireOwnedApp(previous);
        if (!Directory.Exists(previous)) {
            return;
        }
        if (Directory.Exists(current)) {
            DeletePreviousApp(previous);
        } else {
            Directory.Move(previous, current);
        }
    }
    private static void RequireOwnedApp(string directory) {
        EnsureNoReparsePoints(directory);
        // A missing folder passes; an existing folder without the marker is never treated as an
        // install.
        if (Directory.Exists(directory) && !File.Exists(Path.Combine(directory, InstalledMarker))) {
            throw new IOException("Cieľový priečinok nepatrí existujúcej inštalácii TorvetoAI Local: " + directory);
        }
    }
    private static void DeletePreviousApp(string path) {
        if (!Directory.Exists(path)) {
            return;
        }
        RequireOwnedApp(path);
        // Contents are removed before the marker, so a delete interrupted midway still leaves the
        // folder recognizable as owned.
        foreach (string directory in Directory.GetDirectories(path)) {
            DeleteOwnedDirectory(directory);
        }
        string marker = Path.Combine(path, InstalledMarker);
        foreach (string file in Directory.GetFiles(path)) {
            if (!string.Equals(file, marker, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(file);
            }
        }
        File.Delete(marker);
        Directory.Delete(path);
    }
    /// <summary>
    /// The folder is created here, so every caller starts with an empty folder that this run made
    /// itself.
    /// </summary>
    private static void RequireNewDirectory(string directory) {
        EnsureNoReparsePoints(directory);
        if (Directory.Exists(directory) || File.Exists(directory)) {
            throw new IOException("Cieľový priečinok už existuje.");
        }
        Directory.CreateDirectory(directory);
    }
    private static void EnsureNoReparsePoints(string directory) {
        // The walk covers the folder and every ancestor up to the root; ancestors that do not
        // exist are skipped.
        for (DirectoryInfo info = new DirectoryInfo(directory); info != null; info = info.Parent) {
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("Inštalačný priečinok nesmie byť presmerovaný.");
            }
        }
    }
    private static void CopyTree(string source, string destination) {
        EnsureNoReparsePoints(source);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source)) {
            // Only files are checked here; each subfolder is checked again, through its whole
            // path, by the recursive call.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("Inštalačný balík obsahuje neplatný odkaz na súbor.");
            }
            // File.Copy without overwrite fails if the target file already exists.
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        foreach (string directory in Directory.GetDirectories(source)) {
            CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
    /// <summary>
    /// Cleanup errors are swallowed so they cannot hide the exception that caused the cleanup.
    /// </summary>
    private static void TryDeleteOwnedDirectory(string path) {
        try {
            DeleteOwnedDirectory(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
    private static void DeleteOwnedDirectory(string path) {
        if (!Directory.Exists(path)) {
            return;
        }
        // The path is checked before listing it, so the recursion never follows a redirected
        // folder.
        EnsureNoReparsePoints(path);
        foreach (string directory in Directory.GetDirectories(path)) {
            DeleteOwnedDirectory(directory);
        }
        foreach (string file in Directory.GetFiles(path)) {
            File.Delete(file);
        }
        Directory.Delete(path);
    }
    private static void ExtractEmbeddedPackage(string destination) {
        // The temporary archive file is opened with DeleteOnClose, so it disappears once this
        // using block ends, whether or not extraction succeeds.
        string archivePath = Path.Combine(destination, ".archive-" + Guid.NewGuid().ToString("N"));
        using (FileStream input = File.OpenRead(SetupExe))
        using (BinaryReader reader = new BinaryReader(input))
        using (FileStream archive = new FileStream(archivePath, FileMode.CreateNew, FileAccess.ReadWrite,
                   FileShare.None, 65536, FileOptions.DeleteOnClose)) {
            // The payload ends where the signature table begins, or at the end of the file if
            // there is none. The trailer is the last 58 bytes before that point.
            long payloadEnd = ReadPayloadEnd(reader);
            if (payloadEnd < FooterLength) {
                throw new InvalidDataException("Inštalátor neobsahuje dáta.");
            }
            input.Position = payloadEnd - FooterLength;
            string marker = Encoding.ASCII.GetString(reader.ReadBytes(ZipTag.Length));
            if (marker != ZipTag) {
                throw new InvalidDataException("Inštalátor neobsahuje platný balík.");
            }
            long archiveLength = reader.ReadInt64();
            byte[] expectedHash = reader.ReadBytes(32);
            // Requiring archiveLength < payloadEnd − 58 keeps the zip start at a positive offset.
            // For payloadEnd 10,000,058 the length must stay below 10,000,000.
            if (archiveLength < 1 || archiveLength > MaxZipSize || archiveLength >= payloadEnd - FooterLength) {
                throw new InvalidDataException("Neplatná veľkosť inštalačného balíka.");
            }
            // The zip bytes lie directly before the trailer and are copied out in 64 KiB chunks. A
            // zero-byte read before the count is reached means the file is cut short.
            input.Position = payloadEnd - FooterLength - archiveLength;
            byte[] buffer = new byte[65536];
            while (archiveLength > 0) {
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, archiveLength));
                if (read == 0) {
                    throw new EndOfStreamException("Neúplný inštalačný balík.");
                }
                archive.Write(buffer, 0, read);
                archiveLength -= read;
            }
            archive.Position = 0;
            using (SHA256 sha = SHA256.Create()) {
                // The hash is taken over the copied archive, not the setup file, and compared by
                // value through Base64 strings.
                if (Convert.ToBase64String(sha.ComputeHash(archive)) != Convert.ToBase64String(expectedHash)) {
                    throw new InvalidDataException("Inštalačný balík je poškodený. Stiahnite ho znova.");
                }
            }
            archive.Position = 0;
            ExtractZip(archive, destination);
        }
    }
    private static long ReadPayloadEnd(BinaryReader reader) {
        Stream stream = reader.BaseStream;
        stream.Position = 0x3c;
        int offset = reader.ReadInt32();
        // Position 0x3c holds the header offset. 176 bytes must follow it, since the last read at
        // offset + 24 + 112 + 32 = offset + 168 takes 8 bytes.
        if (offset < 64 || offset > stream.Length - 176) {
            throw new InvalidDataException("Neplatný inštalátor.");
        }
        stream.Position = offset;
        if (reader.ReadUInt32() != 0x00004550) {
            throw new InvalidDataException("Neplatný inštalátor.");
        }
        stream.Position = offset + 24;
        if (reader.ReadUInt16() != 0x20b) {
            throw new InvalidDataException("Neplatný 64-bitový inštalátor.");
        }
        // Certificate table entry of the PE32+ data directories.
        stream.Position = offset + 24 + 112 + 32;
        long address = reader.ReadUInt32();
        long size = reader.ReadUInt32();
        if (address == 0 && size == 0) {
            return stream.Length;
        }
        // The signature table must start after the header, hold at least 8 bytes and lie inside
        // the file; its start is returned as the payload end.
        if (address < offset || size < 8 || address + size > stream.Length)
            throw new InvalidDataException("Neplatná hlavička podpisu inštalátora.");
        return address;
    }
    private static void ExtractZip(Stream input, string destination) {
        // The root ends with a separator, so a sibling such as C:\dest2\x cannot pass the prefix
        // test for C:\dest\.
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        long totalLength = 0;
        using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                // The limit is written as a subtraction so the running total cannot overflow. A 1
                // GiB entry after 1.5 GiB already counted is rejected.
                if (entry.Length > MaxExpandedSize - totalLength) {
                    throw new InvalidDataException("Inštalačný balík je príliš veľký.");
                }
                totalLength += entry.Length;
                if (Path.IsPathRooted(entry.FullName) || entry.FullName.IndexOf(':') >= 0) {
                    throw new InvalidDataException("Inštalačný balík obsahuje neplatnú cestu.");
                }
                // Relative parts such as .. are resolved by GetFullPath, and the result must still
                // lie under the root.
                string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Inštalačný balík obsahuje neplatnú cestu.");
                }
                // An entry with an empty Name is a folder entry and only creates the folder.
                if (entry.Name.Length == 0) {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = entry.Open()) {
                    // FileMode.CreateNew makes a duplicate entry name fail instead of overwriting
                    // the earlier file.
                    using (FileStream file = new FileStream(target, FileMode.CreateNew)) {
                        source.CopyTo(file);
                    }
                }
            }
        }
    }
}
