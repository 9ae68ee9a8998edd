/*
 * Converts a binary Word file into a .docx in memory with DocSharp, then passes that package to
 * DocumentExtractor for its text. Input is capped at 20 MiB and the converted output at 50 MiB,
 * and the conversion runs under one shared lock. A Complete or Partial result comes back as
 * Partial, with a Slovak warning placed before the inner warnings; any other status is returned
 * unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using DocSharp.Binary.DocFileFormat;
using DocSharp.Binary.OpenXmlLib;
using DocSharp.Binary.OpenXmlLib.WordprocessingML;
using DocSharp.Binary.StructuredStorage.Reader;
using DocSharp.Binary.WordprocessingMLMapping;

internal static class LegacyWordExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        if (bytes.Length > 20 * 1024 * 1024) throw new InvalidDataException();
        using var source = new MemoryStream(bytes, writable: false);
        using var output = new LimitedMemoryStream(50L * 1024 * 1024);
        // Only one conversion runs at a time across all callers; text extraction from the finished
        // package runs after the lock is released.
        lock (Gate)
        {
            using var reader = new StructuredStorageReader(source);
            var document = new WordDocument(reader);
            using var openXml = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document);
            Converter.Convert(document, openXml);
        }
        var inner = DocumentExtractor.Extract(output.ToArray(), ".docx");
        if (inner.Status is not (DocumentExtractionStatus.Success or DocumentExtractionStatus.Partial))
            return inner;
        return new DocumentExtractionResult(
            inner.Text, inner.Pages, DocumentExtractionStatus.Partial,
            ["DOC bol lokálne prevedený na text; staršie konverzie nemusia zachovať všetky časti dokumentu. Overte text podľa originálu.",
             .. inner.Warnings], true);
    }

    private static readonly object Gate = new();

    private sealed class LimitedMemoryStream(long limit) : MemoryStream
    {
        private long _limit = limit;

        private void Check(long additional)
        {
            // Comparing Position with _limit - additional cannot overflow the way Position +
            // additional could. With Position at _limit - 10, a 10-byte write passes and an
            // 11-byte write throws.
            if (additional < 0 || Position > _limit - additional)
                throw new InvalidDataException("Converted document is too large.");
        }

        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        /// <summary>
        /// Growing the stream through SetLength is capped too, so the limit holds even without
        /// writes.
        /// </summary>
        public override void SetLength(long value) { if (value > _limit) throw new InvalidDataException(); base.SetLength(value); }
    }
}
