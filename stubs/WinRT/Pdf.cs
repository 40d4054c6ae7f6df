// Stand-in for WinRT's Windows.Data.Pdf, for builds off Windows: pages are measured and drawn by
// PDFium through the NuGet package PDFtoImage, and rendered into the stream as PNG.
using PDFtoImage;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    readonly byte[] pdf;

    PdfDocument(byte[] pdf)
    {
        this.pdf = pdf;
        // Fails for a file that is no PDF.
        PageCount = (uint)Conversion.GetPageCount(pdf);
    }

    public uint PageCount { get; }

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file) => new(await File.ReadAllBytesAsync(file.Path));

    public PdfPage GetPage(uint pageIndex) => new(pdf, (int)pageIndex);
}

public sealed class PdfPage(byte[] pdf, int index) : IDisposable
{
    /// <summary>In points.</summary>
    public Size Size
    {
        get
        {
            var size = Conversion.GetPageSize(pdf, index);
            return new Size(size.Width, size.Height);
        }
    }

    public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        Conversion.SavePng(outputStream.Data, pdf, index,
            options: new RenderOptions { Width = (int)options.DestinationWidth, Height = (int)options.DestinationHeight });
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
}
