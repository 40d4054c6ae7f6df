/*
 * Runs the focus helper once per call on files written into a temp folder, then parses the JSON it
 * prints. The tests cover OCR of a PNG rendered from a generated PDF, OCR of chosen PDF pages, and
 * the picture command's scaled, base64 JPEG, including EXIF rotation. They also cover the reasons
 * given for usage errors and for missing, undecodable or oversized input. Every run, including
 * those with an error reason, must exit with code 0.
 */
using System.Text;
using System.Text.Json;
using SkiaSharp;

namespace Obritix.Tests;

// ocr, pdfocr and picture: each a one-shot run of the focus helper on files the tests write.
public class FocusFileTests
{
    /// <summary>
    /// Each file written here gets a fresh GUID name, so tests never collide, and names like
    /// missing.png are never created.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("focus-files").FullName;

    // A PDF of Letter pages, one line of Helvetica (a standard font, drawn with no system fonts) each.
    static string Pdf(params string[] lines)
    {
        // Objects 1 to 3 are the catalog, page tree and font; line i becomes page object 4+2i with
        // its content stream 5+2i, so two lines give pages 4 and 6 and contents 5 and 7.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", lines.Select((_, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + lines.Length + " >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        foreach (string line in lines)
        {
            // The line goes into a PDF string literal unchanged, so it must hold no parentheses or
            // backslashes.
            string content = "BT /F1 36 Tf 72 700 Td (" + line + ") Tj ET";
            // At this point objects.Count is 3+2i, so Count+2 is 5+2i, the number the content
            // stream gets once it is added next.
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Since the whole file is ASCII, the builder's length before each object is its byte
        // offset, which the xref table needs.
        for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a ten-digit offset, a space, a five-digit generation, a
        // space, n, a space and a newline.
        foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Save(".pdf", Encoding.ASCII.GetBytes(pdf.ToString()));
    }

    static string Save(string extension, byte[] bytes)
    {
        string path = Path.Combine(Dir, Guid.NewGuid() + extension);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static string Image(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        // The extension is the enum name, such as .Png or .Jpeg.
        return Save("." + format, SKImage.FromBitmap(bitmap).Encode(format, 90).ToArray());
    }

    static JsonElement Focus(params string[] args)
    {
        var (output, code) = Child.Run("win-focus", null, args);
        Assert.Equal(0, code);
        return JsonDocument.Parse(output).RootElement;
    }

    static string Reason(JsonElement answer) => answer.GetProperty("reason").GetString()!;

    [Fact]
    public void OcrReadsTheWordsOfAnImage()
    {
        // The empty file only reserves a path; it is then overwritten with page 0 of the PDF
        // rendered as PNG by PDFium.
        string png = Save(".png", []);
        using (var file = File.Create(png)) PDFtoImage.Conversion.SavePng(file, File.ReadAllBytes(Pdf("HELLO WORLD")), 0);
        var answer = Focus("ocr", "--file", png);
        Assert.True(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("HELLO WORLD", answer.GetProperty("text").GetString());
        Assert.Equal(11, answer.GetProperty("chars").GetInt32());
        Assert.False(answer.GetProperty("truncated").GetBoolean());

        // With --max-chars 5 the text is cut to its first five characters and truncated becomes
        // true.
        var cut = Focus("ocr", "--file", png, "--max-chars", "5");
        Assert.Equal(("HELLO", true), (cut.GetProperty("text").GetString(), cut.GetProperty("truncated").GetBoolean()));
        Assert.Equal("unreadable", Reason(Focus("ocr", "--file", Path.Combine(Dir, "missing.png"))));
        Assert.Equal("decode_failed", Reason(Focus("ocr", "--file", Save(".png", Encoding.ASCII.GetBytes("no image")))));
    }

    [Fact]
    public void PdfOcrReadsEachAskedPage()
    {
        // The two-page PDF has no page 3, which is left out of the answer; the other pages come
        // back in the order asked, 2 then 1.
        var answer = Focus("pdfocr", "--file", Pdf("HELLO WORLD", "QUICK BROWN FOX"), "--pages", "2,1,3");
        var pages = answer.GetProperty("pages").EnumerateArray().Select(p => (p.GetProperty("page").GetInt32(), p.GetProperty("text").GetString())).ToList();
        Assert.Equal([(2, "QUICK BROWN FOX"), (1, "HELLO WORLD")], pages);
        Assert.Equal("unreadable", Reason(Focus("pdfocr", "--file", Save(".pdf", Encoding.ASCII.GetBytes("no pdf")), "--pages", "1")));
    }

    static (int Width, int Height) Jpeg(JsonElement answer)
    {
        Assert.Equal("image/jpeg", answer.GetProperty("mimeType").GetString());
        using var codec = SKCodec.Create(new MemoryStream(Convert.FromBase64String(answer.GetProperty("data").GetString()!)));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        Assert.Equal((answer.GetProperty("width").GetInt32(), answer.GetProperty("height").GetInt32()), (codec.Info.Width, codec.Info.Height));
        return (codec.Info.Width, codec.Info.Height);
    }

    [Fact]
    public void PictureIsABoundedJpeg()
    {
        // The long side is bounded to 2048: the expected height 682 is 1000 × 2048 / 3000 = 682.67
        // with the fraction dropped.
        var large = Focus("picture", "--file", Image(3000, 1000, SKEncodedImageFormat.Png));
        Assert.Equal((2048, 682), Jpeg(large));
        Assert.Equal((3000, 1000), (large.GetProperty("sourceWidth").GetInt32(), large.GetProperty("sourceHeight").GetInt32()));

        // A 300×200 picture cannot fit into 10 characters of base64, so the answer is too_large.
        Assert.Equal("too_large", Reason(Focus("picture", "--file", Image(300, 200, SKEncodedImageFormat.Png), "--max-chars", "10")));
        Assert.Equal("unreadable", Reason(Focus("picture", "--file", Path.Combine(Dir, "missing.jpg"))));
    }

    [Fact]
    public void PictureTurnsAnExifRotatedJpegUpright()
    {
        // An APP1 Exif segment right after SOI: a little-endian TIFF with one IFD entry, Orientation = 6.
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0,
            1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        // The Exif segment is spliced in after the first two bytes, the SOI marker; orientation 6
        // turns the 40×20 picture a quarter, so both the output and the reported source size are
        // 20×40.
        byte[] plain = File.ReadAllBytes(Image(40, 20, SKEncodedImageFormat.Jpeg));
        var answer = Focus("picture", "--file", Save(".jpg", [.. plain[..2], .. exif, .. plain[2..]]));
        Assert.Equal((20, 40), Jpeg(answer));
        Assert.Equal((20, 40), (answer.GetProperty("sourceWidth").GetInt32(), answer.GetProperty("sourceHeight").GetInt32()));
    }

    [Fact]
    public void SelftestPassesAndUnknownCommandsAreUsage()
    {
        var (output, code) = Child.Run("win-focus", null, "selftest");
        Assert.Equal(0, code);
        // An exact match on the summary, so any change in the helper's number of self-checks
        // breaks it.
        Assert.Contains("\"summary\":true,\"passed\":21,\"failed\":0", output);
        // A --file with no value is a usage error, still reported as JSON with exit code 0.
        Assert.Equal("usage", Reason(Focus("ocr", "--file")));
    }
}
