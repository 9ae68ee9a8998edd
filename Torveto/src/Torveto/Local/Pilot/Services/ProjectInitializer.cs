/*
 * Finds .zip and .asice archives under a source root, hashes each with SHA-256, and extracts their
 * entries into randomly named .bin blobs under the state directory's archives folder. A
 * manifest.json maps each archive's relative path and hash to its stored entries. Initialize
 * reuses manifest records whose archive hash and blobs still match, unpacks the rest, and writes
 * the new manifest last. GetStatus and CurrentArchives compare a fresh scan with the manifest
 * without changing anything. ReadBlob returns one stored entry only after checking its size and
 * hash against the manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
namespace Torveto.Local.Pilot.Services;

// Explicitný project-local ZIP/ASiC adapter.
internal static class ProjectInitializer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {WriteIndented=true, Encoder=JavaScriptEncoder.Create(UnicodeRanges.All)};
    /// <summary>
    /// Limits are 256 MiB per archive, 50 MiB per entry, 200 MiB unpacked per archive and 500
    /// entries per archive.
    /// </summary>
    private const int MaxArchiveBytes = 268_435_456, MaxEntryBytes=52_428_800; private const long MaxUnpackedBytes=209_715_200; private const int MaxEntries=500;
    internal static ProjectInitializationStatus GetStatus(string root, CancellationToken cancellationToken=default)=>GetStatus(ProjectPaths.InSource(root),cancellationToken);
    internal static ProjectInitializationStatus GetStatus(ProjectPaths paths, CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested(); var source=Scan(paths.SourceRoot,cancellationToken); var manifest=ReadManifest(paths);
        if(manifest is null)return new(false,source.Count,0,source.Count,0,null);
        // Failed records still count as current, so an archive that failed with an unchanged hash
        // is reported as failed, not pending.
        int current=source.Count(s=>manifest.Archives.Any(a=>a.RelativePath==s.Path&&a.Sha256==s.Hash)), failed=source.Count(s=>manifest.Archives.Any(a=>a.RelativePath==s.Path&&a.Sha256==s.Hash&&!a.Success));
        // Ready needs every source readable, every source matched by path and hash, and no extra
        // manifest records. For example, deleting one of three archives leaves 3 records against 2
        // sources, so ready is false.
        bool ready=source.All(s=>s.Hash!="unreadable")&&current==source.Count&&manifest.Archives.Length==source.Count;
        return new(ready,source.Count,current,source.Count-current,failed,manifest.Archives.Where(a=>!a.Success&&source.Any(s=>s.Path==a.RelativePath&&s.Hash==a.Sha256)).Select(a=>new ProjectInitializationIssue(a.RelativePath,a.Error??"Spracovanie archívu zlyhalo.")).ToArray());
    }
    internal static ProjectInitializationResult Initialize(string root,CancellationToken cancellationToken=default,Action<ProjectInitializationProgress>? progress=null)=>Initialize(ProjectPaths.InSource(root),cancellationToken,progress);
    internal static ProjectInitializationResult Initialize(ProjectPaths paths,CancellationToken cancellationToken=default,Action<ProjectInitializationProgress>? progress=null)
    {
        cancellationToken.ThrowIfCancellationRequested(); string sourceRoot=paths.SourceRoot;

        var sources=Scan(sourceRoot,cancellationToken); string storage=Storage(paths,true); var prior=ReadManifest(paths);
        // Scan marks files it could not hash, and directories it could not list, with the hash
        // "unreadable".
        var unreadable=sources.Where(item=>item.Hash=="unreadable").ToArray();
        // Any unreadable item stops the run before unpacking, so the existing manifest and blobs
        // stay as they were.
        if(unreadable.Length!=0)
        {
            var unreadableIssues=unreadable.Select(item=>new ProjectInitializationIssue(item.Path,"Priečinok alebo archív sa nedá prečítať. Po obnovení prístupu inicializáciu zopakuj.")).ToArray();
            return new(sources.Count,0,0,unreadableIssues.Length,unreadableIssues);
        }

        var archives=new List<ArchiveSnapshot>();
        var issues=new List<ProjectInitializationIssue>();
        // Only blobs written in this run are listed here, so rollback never deletes blobs owned by
        // reused records.
        var createdBlobs=new List<ArchiveStoredEntry>();
        bool committed=false;
        int processed=0;
        // Progress reports a start call (null, 0, total), then each item before and after. Failed
        // items also advance the count.
        progress?.Invoke(new ProjectInitializationProgress(null,0,sources.Count));
        try
        {
            foreach(var item in sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(new ProjectInitializationProgress(item.Path,processed,sources.Count));
                try
                {
                    // ReadManifest rejects duplicate relative paths, so SingleOrDefault finds at
                    // most one record. Only successful records are candidates, so failed archives
                    // are retried on every run.
                    var old=prior?.Archives.SingleOrDefault(a=>a.Success&&a.RelativePath==item.Path&&a.Sha256==item.Hash);
                    // With no prior record, old?... == false is false and the archive is unpacked.
                    // A record is reused only if it holds no entries that are now ignored and
                    // every blob still matches its size and hash.
                    if(old?.Entries.Any(e=>IgnoredAsiceEntry(item.Path,e.Name))==false&&SnapshotValid(paths,old,cancellationToken)){archives.Add(old);continue;}
                    var entries=Unpack(sourceRoot,storage,item.Path,item.Hash,cancellationToken);createdBlobs.AddRange(entries);archives.Add(new ArchiveSnapshot(item.Path,item.Hash,true,null,entries));
                }catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException)
                {
                    // The failure is stored in the manifest with no entries, which is what
                    // GetStatus later reports.
                    var message="Archív sa nepodarilo bezpečne spracovať. Skontrolujte jeho obsah a veľkosť.";
                    archives.Add(new ArchiveSnapshot(item.Path,item.Hash,false,message,Array.Empty<ArchiveStoredEntry>()));issues.Add(new ProjectInitializationIssue(item.Path,message));
                }
                progress?.Invoke(new ProjectInitializationProgress(item.Path,++processed,sources.Count));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The manifest is written only after every archive has been handled, so a cancelled or
            // failed run leaves the previous manifest in place.
            string manifestPath=Path.Combine(storage,"manifest.json"); RejectLink(manifestPath);
            // The temp name is unique and opened with CreateNew. The content is flushed to disk
            // before the move replaces manifest.json, so readers never load a half-written
            // manifest.
            string temp=Path.Combine(storage,$"manifest-{Guid.NewGuid():N}.tmp");
            try
            {
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    JsonSerializer.Serialize(stream,new ArchiveManifest(1,archives.ToArray()),Json);
                    stream.Flush(true);
                }
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temp,manifestPath,true); committed=true;
            }
            finally
            {
                // After a successful move the temp file no longer exists. This delete only removes
                // leftovers from a failed write.
                if(File.Exists(temp))File.Delete(temp);
            }
            return new(sources.Count,archives.Count(s=>s.Success),archives.Sum(s=>s.Entries.Length),issues.Count,issues);
        }
        finally
        {
            // If the manifest was not replaced, whether through an exception or cancellation,
            // blobs created in this run are deleted so none are left without a manifest record.
            // Delete errors are ignored so the original exception still propagates.
            if(!committed)foreach(var blob in createdBlobs)try{File.Delete(BlobPath(paths,blob));}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException){}
        }
    }
    internal static IReadOnlyList<ArchiveSnapshot> CurrentArchives(string root)=>CurrentArchives(ProjectPaths.InSource(root));
    internal static IReadOnlyList<ArchiveSnapshot> CurrentArchives(ProjectPaths paths,CancellationToken cancellationToken=default)
    {
        var manifest=ReadManifest(paths);if(manifest is null)return Array.Empty<ArchiveSnapshot>();
        var sources=Scan(paths.SourceRoot,cancellationToken).ToDictionary(s=>s.Path,s=>s.Hash,StringComparer.Ordinal);
        // Records for archives whose current hash differs are dropped. Entries that the .asice
        // rules now ignore are removed from the returned copies.
        return manifest.Archives.Where(a=>sources.TryGetValue(a.RelativePath,out var h)&&a.Sha256==h).Select(a=>a with {Entries=a.Entries.Where(e=>!IgnoredAsiceEntry(a.RelativePath,e.Name)).ToArray()}).ToArray();
    }
    internal static byte[] ReadBlob(string root,ArchiveStoredEntry entry)=>ReadBlob(ProjectPaths.InSource(root),entry);
    internal static byte[] ReadBlob(ProjectPaths paths,ArchiveStoredEntry entry,CancellationToken cancellationToken=default)
    {
        using var stream=new FileStream(BlobPath(paths,entry),FileMode.Open,FileAccess.Read,FileShare.Read);
        // The read stops with an error past 50 MiB. The bytes must match both the recorded size
        // and the SHA-256, or the read throws.
        var value=ReadBounded(stream,MaxEntryBytes,cancellationToken);if(value.Length!=entry.Size||Hash(value)!=entry.Sha256)throw new InvalidDataException("Obsah archívu sa zmenil.");
        return value;
    }
    private static string BlobPath(ProjectPaths paths,ArchiveStoredEntry entry)
    {
        // Only a bare name made of a 32-digit GUID in "N" form plus ".bin" is accepted, so a
        // manifest value cannot point outside the storage folder.
        if(!Guid.TryParseExact(Path.GetFileNameWithoutExtension(entry.Blob),"N",out _)||Path.GetFileName(entry.Blob)!=entry.Blob||!entry.Blob.EndsWith(".bin",StringComparison.Ordinal))throw new InvalidDataException("Neplatný obsah archívu.");
        var path=Path.Combine(Storage(paths,false),entry.Blob);RejectLink(path);return path;
    }
    private static bool SnapshotValid(ProjectPaths paths,ArchiveSnapshot snapshot,CancellationToken cancellationToken=default)
    {
        try
        {
            foreach(var entry in snapshot.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var stream=new FileStream(BlobPath(paths,entry),FileMode.Open,FileAccess.Read,FileShare.Read);
                // Any missing blob, link, read error or mismatch makes the record invalid, and
                // Initialize then unpacks the archive again.
                var hash=HashStream(stream,MaxEntryBytes,out long size,cancellationToken:cancellationToken);
                if(size!=entry.Size||hash!=entry.Sha256)return false;
            }
            return true;
        }catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException){return false;}
    }
    private static ArchiveStoredEntry[] Unpack(string root,string storage,string relativePath,string expectedHash,CancellationToken cancellationToken)
    {
        string input=Path.Combine(root,relativePath.Replace('/',Path.DirectorySeparatorChar));RejectLink(input);
        using var archiveStream=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The archive is re-hashed before parsing and must equal the hash from Scan, so the
        // manifest never records entries under a stale hash.
        if(HashStream(archiveStream,MaxArchiveBytes,out _,cancellationToken:cancellationToken)!=expectedHash)throw new InvalidDataException("Archív sa zmenil.");
        // Hashing reads to the end of the stream, so the position is rewound before ZipArchive
        // reads it. The leaveOpen argument keeps the stream usable after the archive is disposed.
        archiveStream.Position=0;
        using var archive=new ZipArchive(archiveStream,ZipArchiveMode.Read,true);
        if(archive.Entries.Count>MaxEntries)throw new InvalidDataException("Priveľa položiek archívu.");
        // The seen set compares names case-insensitively. created lists every blob opened in this
        // call so the catch can delete them if any later step throws.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var stored=new List<ArchiveStoredEntry>();var created=new List<string>();long unpacked=0;
        try
        {
            foreach(var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name=entry.FullName.Replace('\\','/');if(name.EndsWith('/'))continue;
                // The name is rejected if it is empty, longer than 1024 characters, absolute,
                // contains a drive colon or NUL, has an empty, "." or ".." segment, or duplicates
                // an earlier name. It is also rejected when the Unix mode in the high 16
                // external-attribute bits marks a symbolic link (0xA000).
                if(name.Length==0||name.Length>1024||name.StartsWith('/')||name.Contains(':')||name.Contains('\0')||name.Split('/').Any(p=>p is ""or"."or"..")||!seen.Add(name)||(entry.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("Neplatná alebo duplicitná cesta v archíve.");
                // Ignored entries are still validated and take part in the duplicate check, but
                // they use no size budget and get no blob.
                if(IgnoredAsiceEntry(relativePath,name))continue;
                // The running total uses declared lengths. With four 50 MiB entries the total is
                // exactly 200 MiB and passes. A fifth brings it to 250 MiB and throws.
                if(entry.Length>MaxEntryBytes||(unpacked+=entry.Length)>MaxUnpackedBytes)throw new InvalidDataException("Obsah archívu prekračuje povolenú veľkosť.");
                using var stream=entry.Open();
                string blobName=Guid.NewGuid().ToString("N")+".bin",path=Path.Combine(storage,blobName);long size=0;
                // The path is recorded right after creation so a partly written blob is also
                // cleaned up. Bytes are copied and hashed in the same pass, capped at 50 MiB.
                string hash;using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created.Add(path);hash=HashStream(stream,MaxEntryBytes,out size,output,cancellationToken);}
                // The declared length was used for the budget, so the actual byte count must equal
                // it.
                if(size!=entry.Length)throw new InvalidDataException("Neúplná položka archívu.");
                stored.Add(new ArchiveStoredEntry(name,blobName,hash,size));
            }
            archive.Dispose();
            archiveStream.Position=0;
            // A second hash after extraction detects an archive that changed while it was being
            // read.
            if(HashStream(archiveStream,MaxArchiveBytes,out _,cancellationToken:cancellationToken)!=expectedHash)throw new InvalidDataException("Archív sa zmenil počas spracovania.");
            return stored.ToArray();
        }
        catch{foreach(string path in created)try{RejectLink(path);File.Delete(path);}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){}throw;}
    }
    /// <summary>
    /// Applies only to archives with the .asice extension. Skips mimetype, any KryciList.xml at
    /// root or in a folder, and everything under META-INF/, compared case-insensitively.
    /// </summary>
    private static bool IgnoredAsiceEntry(string archive,string name)=>Path.GetExtension(archive).Equals(".asice",StringComparison.OrdinalIgnoreCase)&&(name.Equals("mimetype",StringComparison.OrdinalIgnoreCase)||name.Equals("KryciList.xml",StringComparison.OrdinalIgnoreCase)||name.EndsWith("/KryciList.xml",StringComparison.OrdinalIgnoreCase)||name.StartsWith("META-INF/",StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Walks directories with an explicit stack and skips reparse-point directories and any
    /// .torveto folder. When EssFolderClassifier returns Confirmed, the zoznam and TXT subfolders
    /// are also skipped.
    /// </summary>
    private static List<ArchiveSource> Scan(string rootPath, CancellationToken cancellationToken=default){var root=TxtProject.ValidateRoot(rootPath);var values=new List<ArchiveSource>();var pending=new Stack<DirectoryInfo>();pending.Push(root);while(pending.TryPop(out var directory)){cancellationToken.ThrowIfCancellationRequested();try{if((directory.Attributes&FileAttributes.ReparsePoint)!=0)continue;var kind=EssFolderClassifier.Inspect(directory);foreach(var item in directory.EnumerateFileSystemInfos()){cancellationToken.ThrowIfCancellationRequested();if(item is DirectoryInfo child&&!child.Name.Equals(".torveto",StringComparison.OrdinalIgnoreCase)&&(kind.Kind!=EssFolderKind.Confirmed||(!child.Name.Equals("zoznam",StringComparison.OrdinalIgnoreCase)&&!child.Name.Equals("TXT",StringComparison.OrdinalIgnoreCase)))){pending.Push(child);continue;}
        // Paths use "/" separators relative to the validated root. A file that cannot be hashed is
        // still listed, with the "unreadable" marker.
        if(item is FileInfo file&&(file.Extension.Equals(".zip",StringComparison.OrdinalIgnoreCase)||file.Extension.Equals(".asice",StringComparison.OrdinalIgnoreCase))){string rel=Path.GetRelativePath(root.FullName,file.FullName).Replace(Path.DirectorySeparatorChar,'/'),hash="unreadable";try{RejectLink(file.FullName);using var stream=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.Read);hash=HashStream(stream,MaxArchiveBytes,out _,cancellationToken:cancellationToken);}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException){}values.Add(new(rel,hash));}
        }}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException){values.Add(new("Neprístupný priečinok: "+Path.GetRelativePath(root.FullName,directory.FullName).Replace(Path.DirectorySeparatorChar,'/'),"unreadable"));} }return values.OrderBy(s=>s.Path,StringComparer.Ordinal).ToList();}
    /// <summary>
    /// A manifest that is over 2 MiB, fails to parse, has another version, more than 10,000
    /// archives, entries outside the limits, or duplicate paths or entry names is treated as
    /// absent. Initialize then unpacks everything again.
    /// </summary>
    private static ArchiveManifest? ReadManifest(ProjectPaths paths){string path=Path.Combine(Storage(paths,false),"manifest.json");RejectLink(path);try{using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length>2_097_152)return null;var value=JsonSerializer.Deserialize<ArchiveManifest>(stream,Json);return value?.Version!=1||value.Archives is null||value.Archives.Length>10_000||value.Archives.Any(a=>a is null||string.IsNullOrWhiteSpace(a.RelativePath)||a.Sha256 is null||a.Entries is null||a.Entries.Length>MaxEntries||a.Entries.Any(entry=>entry is null||string.IsNullOrWhiteSpace(entry.Name)||entry.Name.Length>1024||string.IsNullOrWhiteSpace(entry.Blob)||entry.Sha256 is null||entry.Size is < 0 or >MaxEntryBytes)||a.Entries.Select(entry=>entry.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=a.Entries.Length)||value.Archives.Select(a=>a.RelativePath).Distinct(StringComparer.Ordinal).Count()!=value.Archives.Length?null:value;}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException){return null;} }
    /// <summary>
    /// Only Initialize passes create=true. Readers only build the path.
    /// </summary>
    private static string Storage(ProjectPaths paths,bool create){string value=Path.Combine(paths.StateDirectory,"archives");RejectLink(value);if(create)Directory.CreateDirectory(value);return value;}
    /// <summary>
    /// A missing path passes, so this can guard files before they are created.
    /// </summary>
    private static void RejectLink(string path){try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Odkaz nie je povolený.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}
    /// <summary>
    /// The check comes before each write, so input of exactly the limit is accepted and one more
    /// byte throws.
    /// </summary>
    private static byte[] ReadBounded(Stream input,int limit,CancellationToken cancellationToken=default){using var value=new MemoryStream();var buffer=new byte[65536];int n;while((n=input.Read(buffer,0,buffer.Length))>0){cancellationToken.ThrowIfCancellationRequested();if(value.Length+n>limit)throw new InvalidDataException("Súbor prekračuje limit.");value.Write(buffer,0,n);}return value.ToArray();}
    /// <summary>
    /// The size check comes before a chunk is written to output, so output never receives more than
    /// the limit. The result is lowercase hex, which is the form stored in the manifest.
    /// </summary>
    private static string HashStream(Stream input,long limit,out long size,Stream? output=null,CancellationToken cancellationToken=default){using var algorithm=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[65536];size=0;int n;while((n=input.Read(buffer,0,buffer.Length))>0){cancellationToken.ThrowIfCancellationRequested();size+=n;if(size>limit)throw new InvalidDataException("Súbor prekračuje limit.");algorithm.AppendData(buffer,0,n);output?.Write(buffer,0,n);}return Convert.ToHexStringLower(algorithm.GetHashAndReset());}
    /// <summary>
    /// Uses the same lowercase hex form as HashStream so the two can be compared.
    /// </summary>
    private static string Hash(byte[] value)=>Convert.ToHexStringLower(SHA256.HashData(value));
    /// <summary>
    /// Hash holds either lowercase SHA-256 hex or the "unreadable" marker.
    /// </summary>
    private sealed record ArchiveSource(string Path,string Hash);
}
