// Stand-in for WinRT's Windows.Media.Ocr, for builds off Windows: recognition hands on to Debian's
// Tesseract (libtesseract5 with tesseract-ocr-eng) through its C API.
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    const string Lib = "libtesseract.so.5";
    readonly IntPtr api;

    OcrEngine(IntPtr api) => this.api = api;

    /// <summary>The largest side that RecognizeAsync takes, as on Windows.</summary>
    public static uint MaxImageDimension => 2600;

    /// <summary>English, the one recognition language here; null when its data is not installed.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        IntPtr api = TessBaseAPICreate();
        if (TessBaseAPIInit3(api, null, "eng") == 0) return new OcrEngine(api);
        TessBaseAPIDelete(api);
        return null;
    }

    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        if (bitmap.PixelWidth > MaxImageDimension || bitmap.PixelHeight > MaxImageDimension)
            throw new ArgumentException("the image is larger than MaxImageDimension");
        var pixels = bitmap.Pixels;
        TessBaseAPISetImage(api, pixels.GetPixels(), pixels.Width, pixels.Height, 4, pixels.RowBytes);
        IntPtr text = TessBaseAPIGetUTF8Text(api);
        string all = Marshal.PtrToStringUTF8(text) ?? "";
        TessDeleteText(text);
        // The text is split into lines at newlines and blank lines are dropped.
        var lines = all.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Select(line => new OcrLine(line));
        return Task.FromResult(new OcrResult(lines.ToList()));
    }

    [DllImport(Lib)] static extern IntPtr TessBaseAPICreate();
    [DllImport(Lib)] static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Lib)] static extern int TessBaseAPIInit3(IntPtr handle, string? datapath, string language);
    [DllImport(Lib)] static extern void TessBaseAPISetImage(IntPtr handle, IntPtr imagedata, int width, int height, int bytesPerPixel, int bytesPerLine);
    [DllImport(Lib)] static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(Lib)] static extern void TessDeleteText(IntPtr text);
}

/// <summary>
/// This stub's result carries only lines of text, with no Text, TextAngle or Words, unlike Windows,
/// whose OcrResult and OcrLine also give these.
/// </summary>
public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrLine(string text)
{
    public string Text { get; } = text;
}
