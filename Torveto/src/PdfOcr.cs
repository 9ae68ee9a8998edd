/*
 * Runs local Tesseract OCR over rendered PDF pages and single images behind one process-wide gate,
 * so only one OCR job runs at a time. Open takes the gate and holds it for the returned instance's
 * whole life, ReadPage reads pages one by one, and Dispose releases the gate. ReadImage takes and
 * releases the gate within a single call. The semaphore is not reentrant, so calling ReadImage or
 * Open while the same flow holds an open instance waits indefinitely.
 */
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Buffers;
using Tesseract;

internal sealed class PdfOcr : IDisposable
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly TesseractEngine engine;
    private readonly IDocReader pdf;

    /// <summary>
    /// Tesseract's own loader imports "libdl", which glibc only provides as libdl.so.2; the
    /// libraries it then loads are Debian's, copied into x64/ by the build.
    /// </summary>
    static PdfOcr()
    {
        if (OperatingSystem.IsLinux())
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(TesseractEngine).Assembly, (name, _, _) =>
                name == "libdl" && System.Runtime.InteropServices.NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
    }

    private PdfOcr(TesseractEngine engine, IDocReader pdf)
    {
        this.engine = engine;
        this.pdf = pdf;
    }

    public static PdfOcr Open(byte[] bytes)
    {
        // On success the gate stays held until Dispose, so each instance must be disposed exactly
        // once. If it is not disposed, later OCR calls block, and a second Dispose throws because
        // the count would pass its maximum of one.
        Gate.Wait();
        TesseractEngine? engine = null;
        try
        {
            string data = Path.Combine(AppContext.BaseDirectory, "tessdata");
            // All three language files must exist before the engine is built, so a missing file
            // surfaces as this IOException rather than as an engine error.
            if (new[] { "slk", "ces", "eng" }.Any(lang =>
                !File.Exists(Path.Combine(data, lang + ".traineddata"))))
                throw new IOException("OCR language data missing.");

            engine = new TesseractEngine(data, "slk+ces+eng", EngineMode.LstmOnly);
            engine.SetVariable("user_defined_dpi", "200");
            return new PdfOcr(engine, DocLib.Instance.GetDocReader(bytes, new PageDimensions(1654, 2338)));
        }
        catch
        {
            try { engine?.Dispose(); }
            finally { Gate.Release(); }
            throw;
        }
    }

    public (string Text, float Confidence) ReadPage(int pageIndex)
    {
        using var page = pdf.GetPageReader(pageIndex);
        int w = page.GetPageWidth(), h = page.GetPageHeight();
        // The pixel count is computed as long so that two large dimensions cannot overflow int and
        // slip under the 8,000,000-pixel limit.
        if (w <= 0 || h <= 0 || (long)w * h > 8_000_000) throw new InvalidDataException("OCR page too large.");
        byte[] raster = page.GetImage(RenderFlags.RenderAnnotations);
        using var source = Image.LoadPixelData<Bgra32>(raster, w, h);
        // The renderer's BGRA raster is drawn onto an opaque white canvas so transparent areas
        // become white, and the result is handed to Tesseract as PNG bytes.
        using var flattened = new Image<Rgba32>(w, h, Color.White.ToPixel<Rgba32>());
        flattened.Mutate(c => c.DrawImage(source, 1));
        using var png = new MemoryStream();
        flattened.SaveAsPng(png);
        using var pix = Pix.LoadFromMemory(png.ToArray());
        using var result = engine.Process(pix);
        return (result.GetText() ?? "", result.GetMeanConfidence());
    }

    public static DocumentExtractionResult ReadImage(byte[] bytes)
    {
        Gate.Wait();
        try
        {
            // Identify reads only the header, so images over 16,000,000 pixels are rejected before
            // any full decode.
            var identified = Image.Identify(bytes);
            if (identified is null || identified.Width <= 0 || identified.Height <= 0 ||
                (long)identified.Width * identified.Height > 16_000_000)
                throw new InvalidDataException("Image too large.");
            using var source = Image.Load<Rgba32>(bytes);
            source.Mutate(context => context.AutoOrient());
            using var flattened = new Image<Rgba32>(source.Width, source.Height, Color.White.ToPixel<Rgba32>());
            flattened.Mutate(context => context.DrawImage(source, 1));
            using var png = new MemoryStream();
            flattened.SaveAsPng(png);
            // Unlike ReadPage, each image gets its own engine, created and disposed inside the
            // gate. A missing language file makes this constructor throw, which ends in the Failed
            // result below.
            using var engine = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"),
                "slk+ces+eng", EngineMode.LstmOnly);
            using var pix = Pix.LoadFromMemory(png.ToArray());
            using var page = engine.Process(pix);
            string text = page.GetText() ?? "";
            if (string.IsNullOrWhiteSpace(text))
                return new DocumentExtractionResult("", Array.Empty<ExtractedPage>(), DocumentExtractionStatus.Empty,
                    new[] { "OCR v obrázku nenašlo čitateľný text." }, SupportsPageReferences: true);
            // Mean confidence below 0.65 marks the text Partial: 0.64 yields Partial and 0.65
            // yields Complete.
            bool lowConfidence = page.GetMeanConfidence() < 0.65f;
            return new DocumentExtractionResult(text, Array.Empty<ExtractedPage>(),
                lowConfidence ? DocumentExtractionStatus.Partial : DocumentExtractionStatus.Success,
                new[] { lowConfidence
                    ? "Text bol rozpoznaný pomocou OCR s nízkou istotou; overte ho podľa originálu."
                    : "Text bol rozpoznaný pomocou OCR; overte ho podľa originálu." },
                SupportsPageReferences: true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException &&
            exception is not StackOverflowException and not OperationCanceledException)
        {
            return new DocumentExtractionResult("", Array.Empty<ExtractedPage>(), DocumentExtractionStatus.Failed,
                new[] { "Obrázok sa nepodarilo spracovať lokálnym OCR; môže byť poškodený alebo príliš veľký." },
                SupportsPageReferences: false);
        }
        finally
        {
            Gate.Release();
        }
    }

    public void Dispose()
    {
        try
        {
            // The nested finally blocks dispose the engine even if disposing the PDF reader
            // throws, and release the gate in every case.
            try { pdf.Dispose(); }
            finally { engine.Dispose(); }
        }
        finally { Gate.Release(); }
    }
}
