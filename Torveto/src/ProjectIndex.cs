/*
 * Records describe one scan of a project folder: each indexed file, each problem found, and stored
 * memory documents. ProjectChanges.Compare matches the files of two scans by Id and sorts them
 * into added, changed and removed relative paths.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Docnet.Core;
using Docnet.Core.Models;
using ExcelNumberFormat;
using HtmlAgilityPack;
using MimeKit;
using NPOI.HSSF.Extractor;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.Extractor;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

/// <summary>
/// Id is the key Compare uses to match a file across scans, while RelativePath is what it reports.
/// </summary>
internal sealed record ProjectFile(
  string Id,
  string RelativePath,
  string Extension,
  long? SizeBytes,
  DateTime? LastWriteUtc,
  string? Sha256,
  ProjectFileStatus Status,
  string Reason,
  string? TextRelativePath = null,
  string? TextStatus = null,
  string? OriginalSha256 = null,
  string? ParentId = null,
  string? ArchiveEntryPath = null,
  bool IsReadOnly = false);

internal sealed record ProjectScanIssue(string RelativePath, string Reason);

internal sealed record ProjectChanges(
  IReadOnlyList<string> Added,
  IReadOnlyList<string> Changed,
  IReadOnlyList<string> Removed)
{
  public static ProjectChanges Compare(IEnumerable<ProjectFile> previous, IEnumerable<ProjectFile> current)
  {
    // ToDictionary throws ArgumentException if either scan holds two files with the same Id.
    var oldFiles = previous.ToDictionary(file => file.Id, StringComparer.Ordinal);
    var newFiles = current.ToDictionary(file => file.Id, StringComparer.Ordinal);

    return new ProjectChanges(
      newFiles.Values.Where(file => !oldFiles.ContainsKey(file.Id)).Select(file => file.RelativePath).ToArray(),
      newFiles.Values.Where(file => oldFiles.TryGetValue(file.Id, out var old) && old != file).Select(file => file.RelativePath).ToArray(),
      oldFiles.Values.Where(file => !newFiles.ContainsKey(file.Id)).Select(file => file.RelativePath).ToArray());
  }
}

internal sealed record MemoryDocument(
  string Id,
  string RelativePath,
  string Sha256,
  int LineCount,
  DateOnly? InsertedOn);
