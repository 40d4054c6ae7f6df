/*
 * Renders chosen pages of a PDF and turns them into JSON with their recognized text. Run reads
 * 1-based page numbers from the token after "--pages" and the file path from args[2]. It then
 * blocks on ReadAsync. ReadAsync creates an OCR engine from the user's profile languages and loads
 * the PDF. For each page it renders a bitmap sized within the engine's limit, then recognizes its
 * lines. Setup failures return a fixed reason object, while a failing page is simply left out.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obritix.WinFocus;

/// <summary>
/// `pdfocr --file <pdf> [--pages a,b,c]` renders each requested page and runs the WinRT
/// Windows.Media.Ocr engine in-process, printing `{"ok":true,"ms":N,"pages":[{"page":N,"text":"…"}]}`
/// or `{"ok":false,"reason":"…"}`.
/// </summary>
internal static class PdfOcrFile
{
    private const double RENDER_SCALE = 3.125; // 225 DPI / 72.

    public static int Run(string[] args)
    {
        var pages = new List<uint>();
        // Tokens that don't parse or are zero are dropped. Duplicates are kept, so a page listed
        // twice is processed and reported twice. Without "--pages" the list stays empty and the
        // result has an empty pages array.
        var at = Array.IndexOf(args, "--pages");
        if (at >= 0 && at + 1 < args.Length)
        {
            foreach (var tok in args[at + 1].Split(','))
                if (uint.TryParse(tok, out var n) && n >= 1) pages.Add(n);
        }

        string outText;
        try
        {
            // The async work runs on the thread pool before blocking on it. Any exception that
            // escapes becomes the "failed" reason.
            outText = Task.Run(() => ReadAsync(args[2], pages)).GetAwaiter().GetResult();
        }
        catch
        {
            outText = Reason("failed");
        }

        var bytes = Encoding.UTF8.GetBytes(outText);
        using (var stdout = Console.OpenStandardOutput())
            stdout.Write(bytes, 0, bytes.Length);
        // The exit code is 0 even on failure; the "ok" field in the JSON carries the outcome.
        return 0;
    }

    private static async Task<string> ReadAsync(string file, List<uint> pages)
    {
        var sw = Stopwatch.StartNew();
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null) return Reason("no_ocr_language");

        PdfDocument doc;
        try
        {
            StorageFile sf = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
            doc = await PdfDocument.LoadFromFileAsync(sf);
        }
        catch
        {
            return Reason("unreadable");
        }

        var pageResults = new List<(uint page, string text)>();
        foreach (var idx in pages)
        {
            // Numbers past the last page are skipped, and idx - 1 converts to GetPage's 0-based
            // index.
            if (idx > doc.PageCount) continue;
            try
            {
                PdfPage page = doc.GetPage(idx - 1);
                try
                {
                    var renderScale = RENDER_SCALE;
                    var size = page.Size;
                    // A 612 by 792 point page at 3.125 gives a long side of 2475 pixels. If that
                    // exceeds MaxImageDimension, the scale shrinks so the long side lands on the
                    // limit.
                    var longSide = Math.Max(size.Width, size.Height) * renderScale;
                    if (longSide > OcrEngine.MaxImageDimension)
                        renderScale *= OcrEngine.MaxImageDimension / longSide;

                    var options = new PdfPageRenderOptions
                    {
                        DestinationWidth = (uint)Math.Max(1, Math.Floor(size.Width * renderScale)),
                        DestinationHeight = (uint)Math.Max(1, Math.Floor(size.Height * renderScale)),
                    };

                    using var rendered = new InMemoryRandomAccessStream();
                    await page.RenderToStreamAsync(rendered, options);
                    var decoder = await BitmapDecoder.CreateAsync(rendered);
                    using var bitmap = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                    var result = await engine.RecognizeAsync(bitmap);
                    var sb = new StringBuilder();
                    // Lines are joined by newlines, with no trailing newline.
                    foreach (var line in result.Lines)
                        sb.Append(sb.Length > 0 ? "\n" : "").Append(line.Text);
                    pageResults.Add((idx, sb.ToString()));
                }
                finally { page.Dispose(); }
            }
            catch { /* skip failed page */ }
        }

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", true);
            // Elapsed time covers engine creation, loading and every page.
            w.WriteNumber("ms", sw.ElapsedMilliseconds);
            w.WriteStartArray("pages");
            foreach (var (page, text) in pageResults)
            {
                w.WriteStartObject();
                w.WriteNumber("page", page);
                w.WriteString("text", text);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// The reason is inserted verbatim, so it must contain no quotes or backslashes.
    /// </summary>
    private static string Reason(string reason) => $"{{\"ok\":false,\"reason\":\"{reason}\"}}";
}
