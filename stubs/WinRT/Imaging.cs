// Stand-in for WinRT's Windows.Graphics.Imaging, for builds off Windows: decoding, scaling, EXIF
// orientation and JPEG encoding hand on to SkiaSharp.
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 }
public enum BitmapAlphaMode { Premultiplied, Ignore }
public enum BitmapInterpolationMode { Fant }
public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }
public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }
}

public sealed class SoftwareBitmap(SKBitmap pixels) : IDisposable
{
    /// <summary>Bgra8, premultiplied.</summary>
    internal SKBitmap Pixels { get; } = pixels;
    public int PixelWidth => Pixels.Width;
    public int PixelHeight => Pixels.Height;
    public void Dispose() => Pixels.Dispose();
}

public sealed class BitmapDecoder
{
    readonly SKCodec codec;

    BitmapDecoder(SKCodec codec) => this.codec = codec;

    /// <summary>Reads the whole stream from its start; fails on bytes that are no image.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        stream.Data.Position = 0;
        var codec = SKCodec.Create(SKData.Create(stream.Data)) ?? throw new InvalidDataException("not an image");
        return Task.FromResult(new BitmapDecoder(codec));
    }

    public uint PixelWidth => (uint)codec.Info.Width;
    public uint PixelHeight => (uint)codec.Info.Height;

    // EXIF orientations 5 to 8 turn the image by 90 degrees, which swaps its sides.
    static bool Turns(SKEncodedOrigin origin) => origin >= SKEncodedOrigin.LeftTop;
    bool Turned => Turns(codec.EncodedOrigin);
    public uint OrientedPixelWidth => Turned ? PixelHeight : PixelWidth;
    public uint OrientedPixelHeight => Turned ? PixelWidth : PixelHeight;

    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode) =>
        GetSoftwareBitmapAsync(pixelFormat, alphaMode, new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

    /// <summary>
    /// Decodes to Bgra8, sizes the un-oriented pixels to the transform's scaled size when it has one,
    /// then turns them upright when asked to respect the EXIF orientation.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
        BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
    {
        // Unlike WinRT, which converts to the pixel format, alpha mode and color management it is
        // asked for, this stub ignores those three arguments: pixels always come out Bgra8
        // premultiplied and are never color-managed.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        if (codec.GetPixels(info, bitmap.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            throw new InvalidDataException("the image does not decode");
        // This stub ignores the transform's interpolation mode and always samples linearly,
        // whereas WinRT uses the mode it is given, such as Fant.
        if (transform.ScaledWidth > 0 && transform.ScaledHeight > 0)
            bitmap = Replace(bitmap, bitmap.Resize(info.WithSize((int)transform.ScaledWidth, (int)transform.ScaledHeight),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)));
        if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation && codec.EncodedOrigin != SKEncodedOrigin.TopLeft)
            bitmap = Replace(bitmap, Upright(bitmap, codec.EncodedOrigin));
        return Task.FromResult(new SoftwareBitmap(bitmap));
    }

    static SKBitmap Replace(SKBitmap old, SKBitmap replacement)
    {
        old.Dispose();
        return replacement;
    }

    static SKBitmap Upright(SKBitmap source, SKEncodedOrigin origin)
    {
        float w = source.Width, h = source.Height;
        bool turned = Turns(origin);
        var upright = new SKBitmap(source.Info.WithSize(turned ? source.Height : source.Width, turned ? source.Width : source.Height));
        // Each maps a source pixel (x, y) to its upright place (x', y').
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        };
        using var canvas = new SKCanvas(upright);
        canvas.SetMatrix(matrix);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, 0, 0, SKSamplingOptions.Default);
        return upright;
    }
}

public sealed class BitmapTypedValue(object value, PropertyType type)
{
    public object Value { get; } = value;
    public PropertyType Type { get; } = type;
}

public sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue>;

public sealed class BitmapEncoder
{
    readonly IRandomAccessStream stream;
    readonly int quality;
    SoftwareBitmap? bitmap;

    BitmapEncoder(IRandomAccessStream stream, int quality)
    {
        this.stream = stream;
        this.quality = quality;
    }

    public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");

    /// <summary>JPEG only; ImageQuality (0 to 1) sets its quality.</summary>
    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream, BitmapPropertySet encodingOptions)
    {
        if (encoderId != JpegEncoderId) throw new NotSupportedException("only the JPEG encoder stands in");
        double quality = encodingOptions.TryGetValue("ImageQuality", out var value) ? Convert.ToDouble(value.Value) : 0.9;
        return Task.FromResult(new BitmapEncoder(stream, (int)Math.Round(quality * 100)));
    }

    public void SetSoftwareBitmap(SoftwareBitmap bitmap) => this.bitmap = bitmap;

    public Task FlushAsync()
    {
        if (bitmap == null || !bitmap.Pixels.Encode(stream.Data, SKEncodedImageFormat.Jpeg, quality))
            throw new InvalidOperationException("nothing to encode");
        return Task.CompletedTask;
    }
}
