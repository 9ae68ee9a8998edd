/*
 * Reads one account's court-portal export from disk and returns its cases, document lists,
 * original files and text projects. Each public call re-reads the case workbook through Read and
 * resolves the case through Find, so nothing is cached between calls. Case and document ids are
 * SHA-256 hashes of exported values. Every path is built from checked single-component names, and
 * reparse points are refused.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torveto.Local;

internal sealed class EssExportStore
{
    private string rootPath;

    private static readonly string[] CaseFields=["id","spisovaZnacka","predmetKonania","sud_kod","sud_nazov","datumPodania"];
    private static readonly string[] DocumentFields=["filename","nazov","nazovAutor","typDokumentu","druhDokumentu","typFormat","datumZaevidovane"];
    /// <summary>
    /// 50 × 1024 × 1024 bytes; larger originals get no id in listings and are refused when opened.
    /// </summary>
    private const long MaxOriginalBytes=52428800;
    public EssExportStore(string root) => rootPath=root;
    public EssCaseList List(Guid account)
    {
        var root=Read(account);
        return new(root is not null,root?.Cases.Select(item=>item.Info).ToArray()??[]);
    }
    public EssCaseDocuments Documents(Guid account,string caseId)
    {
        var found=Find(account,caseId);
        return Documents(found.Folder,found.Entry.DocumentList);
    }
    public EssCase Case(Guid account,string caseId)=>Find(account,caseId).Entry.Info;
    public EssProjectSource OpenProject(Guid account,string caseId,CancellationToken cancellationToken=default)
    {
        var found=Find(account,caseId);
        var documents=Documents(found.Folder,found.Entry.DocumentList);
        // Without a readable list or case folder, no project is opened, but the document listing
        // is still returned.
        if(!documents.HasDocumentList||found.Folder is null)return new(documents,null);
        // Only documents with an id, meaning a unique, existing, in-limit original, are passed on,
        // by file name.
        var ids=documents.Documents.Where(item=>item.Id is not null).Select(item=>item.FileName!).ToArray();
        var project=TxtProject.OpenEssCase(found.Folder.FullName,"zoznam/"+found.Entry.DocumentList,ids,cancellationToken);
        return new(documents,project);
    }
    public (FileStream Stream,string FileName,string ContentType)OpenOriginal(Guid account,string caseId,string documentId)
    {
        var found=Find(account,caseId);
        var document=Documents(found.Folder,found.Entry.DocumentList).Documents.FirstOrDefault(item=>item.Id is not null&&string.Equals(item.Id,documentId,StringComparison.Ordinal));
        var file=document?.FileName is {} name?RegularFile(found.Folder,name):null;if(file is null)throw new KeyNotFoundException();
        var stream=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Size is checked on the opened stream, so the limit holds for the file actually read; the
        // stream is closed before throwing.
        if(stream.Length>MaxOriginalBytes){stream.Dispose();throw new InvalidOperationException("Originál prekračuje limit otvorenia.");}
        // Only .pdf and .txt get specific types; the extension is lowercased first, so .PDF also
        // maps to application/pdf.
        var type=file.Extension.ToLowerInvariant() switch{".pdf"=>"application/pdf",".txt"=>"text/plain",_=>"application/octet-stream"};
        return(stream,document!.FileName!,type);
    }
    private Export? Read(Guid account)
    {
        // Account folders are named by the GUID's 32 hex digits without hyphens; an empty GUID or
        // unset root yields no export.
        if(account==Guid.Empty||string.IsNullOrWhiteSpace(rootPath))return null;var export=TxtProject.ValidateRoot(rootPath);var folder=ChildDirectory(export,account.ToString("N"));if(folder is null)return null;
        // Taking two files is enough to tell one from several: zero means no export, and more than
        // one throws.
        var cases=folder.EnumerateFiles("spisy-*.xlsx").Take(2).ToArray();if(cases.Length==0)return null;if(cases.Length!=1||cases[0].Attributes.HasFlag(FileAttributes.ReparsePoint))throw new InvalidDataException("Ambiguous ESS case export.");
        var rows=EssMetadata.ReadSheet(cases[0].FullName,"spisy",CaseFields,"id");var entries=new List<CaseEntry>();var identifiers=new HashSet<string>(StringComparer.Ordinal);var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var row in rows)
        {
            var raw=row.Value("id");var matter=row.Value("spisovaZnacka");if(raw is null||matter is null)continue;
            // A row with matter 5C/12/2020 and court code X maps to folder X-5C_12_2020 and list
            // documents-5C_12_2020.xlsx.
            var id=Hash(raw);var exactMatter=matter.Replace('/','_');var exactFolder=row.Value("sud_kod")+"-"+exactMatter;var exactList="documents-"+exactMatter+".xlsx";
            // A repeated hashed id, a folder name equal to another ignoring case, or an unsafe
            // name rejects the whole export rather than one row.
            if(!identifiers.Add(id)||!names.Add(exactFolder)||!SafeName(exactFolder)||!SafeName(exactList))throw new InvalidDataException("Ambiguous ESS case.");
            entries.Add(new(new(id,matter,row.Value("predmetKonania"),row.Value("sud_nazov")??row.Value("sud_kod"),row.Value("datumPodania")),exactFolder,exactList));
        }
        return new(folder,entries);
    }
    private (DirectoryInfo? Folder,CaseEntry Entry)Find(Guid account,string caseId)
    {
        var root=Read(account)??throw new KeyNotFoundException();var found=root.Cases.FirstOrDefault(entry=>string.Equals(entry.Info.Id,caseId,StringComparison.Ordinal))??throw new KeyNotFoundException();
        // The case folder may be missing; Documents then reports no document list.
        return(ChildDirectory(root.Root,found.Folder),found);
    }
    private static EssCaseDocuments Documents(DirectoryInfo? folder,string documentList)
    {
        if(folder is null)return new(false,[]);
        var list=ChildDirectory(folder,"zoznam");if(list is null)return new(false,[]);
        var file=RegularFile(list,documentList);if(file is null)return new(false,[]);
        var rows=EssMetadata.ReadSheet(file.FullName,"dokumenty",DocumentFields,"filename");
        // File names are counted ignoring case, because several rows naming one file would make
        // the hash-based id ambiguous.
        var duplicated=rows.Select(row=>row.Value("filename")).OfType<string>().GroupBy(name=>name,StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.Count(),StringComparer.OrdinalIgnoreCase);
        var documents=new List<EssListDocument>();
        foreach(var row in rows)
        {
            // The display name falls back to the file name; rows with neither are skipped.
            var original=row.Value("filename");var name=row.Value("nazov")??original;if(name is null)continue;
            // Originals sit in the case folder itself, beside zoznam; a document gets an id only
            // when its file name is unique in the list, the file exists and it fits the limit.
            var found=original is not null&&duplicated[original]==1?RegularFile(folder,original):null;var id=found is not null&&found.Length<=MaxOriginalBytes?Hash(original!):null;
            documents.Add(new(id,name,row.Value("nazovAutor"),row.Value("typDokumentu")??row.Value("druhDokumentu"),row.Value("typFormat"),row.Value("datumZaevidovane"),original));
        }
        return new(true,documents);
    }
    private static DirectoryInfo? ChildDirectory(DirectoryInfo parent,string name)
    {
        var child=new DirectoryInfo(Path.Combine(parent.FullName,name));return child.Exists&&!child.Attributes.HasFlag(FileAttributes.ReparsePoint)?child:null;
    }
    private static FileInfo? RegularFile(DirectoryInfo? parent,string name)
    {
        if(parent is null||!SafeName(name))return null;var file=new FileInfo(Path.Combine(parent.FullName,name));
        return file.Exists&&!file.Attributes.HasFlag(FileAttributes.ReparsePoint)?file:null;
    }
    /// <summary>
    /// Accepts only one path component: separators, drive colon, wildcard and reserved characters
    /// are refused, and the trailing-dot rule rules out . and .. as well.
    /// </summary>
    private static bool SafeName(string name)=>name.Length is >0 and<=255&&!name.EndsWith('.')&&!name.EndsWith(' ')&&!name.Contains('/')&&!name.Contains('\\')&&!name.Contains(':')&&!name.Contains('<')&&!name.Contains('>')&&!name.Contains('"')&&!name.Contains('|')&&!name.Contains('?')&&!name.Contains('*')&&!name.Any(char.IsControl);
    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private sealed record Export(DirectoryInfo Root,IReadOnlyList<CaseEntry>Cases);
    private sealed record CaseEntry(EssCase Info,string Folder,string DocumentList);
}
