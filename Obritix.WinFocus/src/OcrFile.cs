using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Obritix.WinFocus;

/// <summary>
/// `ocr --file <image> [--max-chars N]`. Any bitmap WinRT can decode (PNG included) is turned into a
/// SoftwareBitmap and read by the OS engine in Windows.Media.Ocr; the answer
/// is one JSON object on stdout, always within a bounded time.
/// </summary>
static class OcrFile
{
    const int MAX_CHARS = 100000;
    const int FILE_DEADLINE_MS = 20000;

    public static int Run(string[] args)
    {
        var maxChars = MAX_CHARS;
        var at = Array.IndexOf(args, "--max-chars");
        // --max-chars is clamped to 1..100000. For example, 0 becomes 1 and 500000 becomes 100000.
        // A value that does not parse leaves the default.
        if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var wanted))
        {
            maxChars = Math.Max(1, Math.Min(MAX_CHARS, wanted));
        }

        // Bound the OCR in-process, so an answer always comes back before the
        // caller's own timeout would kill the process.
        string answer;
        try
        {
            // args[2] is the file path. A missing argument throws inside the task and surfaces
            // through Wait, and is answered as "failed".
            var working = Task.Run(() => ReadAsync(args[2], maxChars));
            // On timeout the task is not cancelled. It keeps running, but the answer is written
            // and the process returns anyway.
            answer = working.Wait(FILE_DEADLINE_MS) ? working.Result : Reason("timed_out");
        }
        catch
        {
            answer = Reason("failed");
        }

        // Raw UTF-8 bytes, whatever the console's encoding.
        var bytes = Encoding.UTF8.GetBytes(answer);
        using (var output = Console.OpenStandardOutput())
        {
            output.Write(bytes, 0, bytes.Length);
        }
        // The exit code is always 0. Success or failure is carried only by "ok" in the JSON.
        return 0;
    }

    static async Task<string> ReadAsync(string file, int maxChars)
    {
        var stopwatch = Stopwatch.StartNew();

        // Recognition needs an OCR language installed for the user; this only
        // asks for one, it never installs anything.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null) return Reason("no_ocr_language");

        IRandomAccessStream stream;
        try
        {
            var input = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
            stream = await input.OpenAsync(FileAccessMode.Read);
        }
        catch
        {
            return Reason("unreadable");
        }

        SoftwareBitmap bitmap;
        using (stream)
        {
            BitmapDecoder decoder;
            try
            {
                decoder = await BitmapDecoder.CreateAsync(stream);

                // RecognizeAsync refuses images above the engine's own
                // ceiling, so anything larger is scaled down to fit.
                var limit = OcrEngine.MaxImageDimension;
                var transform = new BitmapTransform();
                var width = decoder.OrientedPixelWidth;
                var height = decoder.OrientedPixelHeight;
                if (width > limit || height > limit)
                {
                    // The ratio comes from the oriented size, but it is applied to the raw size.
                    // Rotation only swaps the sides, so the long side still ends at the limit. An
                    // image twice the limit on its long side is halved on both.
                    var ratio = (double)limit / Math.Max(width, height);
                    // At least one pixel is kept, so a very thin image never scales to zero.
                    transform.ScaledWidth = (uint)Math.Max(1, Math.Floor(decoder.PixelWidth * ratio));
                    transform.ScaledHeight = (uint)Math.Max(1, Math.Floor(decoder.PixelHeight * ratio));
                    transform.InterpolationMode = BitmapInterpolationMode.Fant;
                }

                // Bgra8, premultiplied, upright according to EXIF orientation.
                bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage
                );
            }
            catch
            {
                return Reason("decode_failed");
            }
        }

        using (bitmap)
        {
            var result = await engine.RecognizeAsync(bitmap);

            // Lines are joined with newlines up to the character budget; a
            // line that would pass it is cut and the answer marked truncated.
            var builder = new StringBuilder();
            var truncated = false;
            foreach (var line in result.Lines)
            {
                var text = (builder.Length > 0 ? "\n" : "") + line.Text;
                // For example, with maxChars 10, 8 chars already built and next line "abc", the
                // text is "\nabc" (4 chars). Room is 2, so "\na" is appended and the answer is
                // marked truncated.
                var room = maxChars - builder.Length;
                if (text.Length > room)
                {
                    builder.Append(text, 0, Math.Max(0, room));
                    truncated = true;
                    break;
                }
                builder.Append(text);
            }
            // The time covers engine creation, file open, decoding and recognition, not only the
            // OCR call.
            return Read(builder.ToString(), (int)stopwatch.ElapsedMilliseconds, truncated);
        }
    }

    /// <summary>JsonWriter, not String.Format: the recognised text is the user's
    /// own content and must come out escaped.</summary>
    static string Read(string text, int ms, bool truncated)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("ok", true);
            // The count is in UTF-16 code units of the possibly cut text, not bytes.
            writer.WriteNumber("chars", text.Length);
            writer.WriteNumber("ms", ms);
            writer.WriteString("text", text);
            writer.WriteBoolean("truncated", truncated);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    static string Reason(string reason)
    {
        // Reasons are fixed words written in this file, so they are joined without escaping.
        return "{\"ok\":false,\"reason\":\"" + reason + "\"}";
    }
}
