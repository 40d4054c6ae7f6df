/*
 * Tests the transcriber child's protocol with a synthetic whisper model written once per test
 * process. The child first prints a ready line, then reads JSON segment headers, each followed by
 * raw 16-bit PCM, and answers each with one JSON line carrying the segment's id. The tests send
 * sine tones and check text replies, error messages and whether the loop goes on. They also check
 * the exit codes for a missing or unloadable model and for the loop ending.
 */
using System.Text;
using System.Text.Json;

namespace Obritix.Tests;

public class TranscriberTests
{
    /// <summary>
    /// Lazy, so the model file is written on the first Ready and shared by every later test in the
    /// process.
    /// </summary>
    static readonly Lazy<string> Model = new(WhisperTestModel.Write);

    static string Segment(int id, int rate, short[] pcm)
    {
        // The header gives the sample count and rate; the PCM bytes follow it directly after the
        // newline.
        return "{\"t\":\"segment\",\"id\":" + id + ",\"samples\":" + pcm.Length + ",\"rate\":" + rate + "}\n";
    }

    static byte[] Frame(int id, short[] pcm, int rate = 16000)
    {
        var bytes = new List<byte>(Encoding.UTF8.GetBytes(Segment(id, rate, pcm)));
        // Each sample is written low byte first; 1.5 s at 16 kHz is 24000 samples, so 48000 bytes
        // follow the header.
        foreach (short s in pcm) { bytes.Add((byte)s); bytes.Add((byte)(s >> 8)); }
        return bytes.ToArray();
    }

    static short[] Tone(double hz, double seconds = 1.5) =>
        Enumerable.Range(0, (int)(16000 * seconds)).Select(i => (short)(12000 * Math.Sin(2 * Math.PI * hz * i / 16000))).ToArray();

    static JsonElement Json(string? line) => JsonDocument.Parse(line ?? throw new EndOfStreamException()).RootElement;

    static Child Ready(params string[] args)
    {
        var child = new Child("win-transcriber", null, ["--model", Model.Value, .. args]);
        // The model has to load before ready, so this line gets 60 s instead of the default 20.
        var ready = Json(child.Line(60000));
        Assert.Equal("ready", ready.GetProperty("t").GetString());
        Assert.Equal(1, ready.GetProperty("proto").GetInt32());
        Assert.Equal(Path.GetFileName(Model.Value), ready.GetProperty("model").GetString());
        Assert.True(ready.GetProperty("loadMs").GetInt64() >= 0);
        return child;
    }

    [Fact]
    public void TranscribesTwoSegmentsInOneProcessThenShutsDown()
    {
        using var child = Ready("--threads", "2");
        child.Send(Frame(7, Tone(440)));
        var first = Json(child.Line());
        // The ping gets no reply line of its own, since the next line read must be segment 8's
        // text.
        child.Send("{\"t\":\"ping\"}");
        child.Send(Frame(8, Tone(2500, 2)));
        var second = Json(child.Line());
        Assert.Equal(("text", 7), (first.GetProperty("t").GetString(), first.GetProperty("id").GetInt32()));
        Assert.Equal(("text", 8), (second.GetProperty("t").GetString(), second.GetProperty("id").GetInt32()));
        Assert.NotEqual("", first.GetProperty("text").GetString());
        Assert.NotEqual(first.GetProperty("text").GetString(), second.GetProperty("text").GetString());
        Assert.True(first.GetProperty("ms").GetInt64() >= 0);
        child.Send("{\"t\":\"shutdown\"}");
        Assert.Equal(0, child.Exit());
    }

    [Fact]
    public void AutoLanguageStillGivesText()
    {
        using var child = Ready("--language", "auto");
        child.Send(Frame(1, Tone(440)));
        var text = Json(child.Line());
        Assert.Equal("text", text.GetProperty("t").GetString());
        Assert.NotEqual("", text.GetProperty("text").GetString());
    }

    [Fact]
    public void StartFailsWithoutModelOrWithOneThatDoesNotLoad()
    {
        // With no --model the child exits 2; a file that is not a model makes it exit 3.
        Assert.Equal(2, Child.Run("win-transcriber", null).Code);
        string bad = Path.GetTempFileName();
        File.WriteAllText(bad, "not a model");
        Assert.Equal(3, Child.Run("win-transcriber", null, "--model", bad).Code);
    }

    [Fact]
    public void OtherRateIsRefusedAndTheLoopGoesOn()
    {
        using var child = Ready();
        // Tone(440, 0.1) is 1600 samples, claimed at 8000 Hz; the child refuses the rate but must
        // still read past those samples, since segment 4 then decodes to text.
        child.Send(Frame(3, Tone(440, 0.1), 8000));
        Assert.Equal("{\"t\":\"error\",\"id\":3,\"msg\":\"unsupported_sample_rate\"}", child.Line());
        child.Send(Frame(4, Tone(440)));
        Assert.Equal("text", Json(child.Line()).GetProperty("t").GetString());
    }

    /// <summary>
    /// 0 samples and 4,800,001 samples, just over 300 s at 16 kHz, are both rejected.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(4_800_001)]
    public void BadSampleCountEndsTheLoop(int samples)
    {
        using var child = Ready();
        child.Send("{\"t\":\"segment\",\"id\":5,\"samples\":" + samples + ",\"rate\":16000}");
        // After this error the loop ends and the child exits with code 0.
        Assert.Equal("{\"t\":\"error\",\"id\":5,\"msg\":\"bad_segment_header\"}", child.Line());
        Assert.Equal(0, child.Exit());
    }

    [Fact]
    public void InputEndingInsideThePcmIsAShortRead()
    {
        using var child = Ready();
        // Dropping the last 10 bytes leaves the PCM short; closing stdin then makes the read fail
        // as short_read rather than wait.
        child.Send(Frame(6, Tone(440))[..^10]);
        child.Close();
        Assert.Equal("{\"t\":\"error\",\"id\":6,\"msg\":\"short_read\"}", child.Line());
        Assert.Equal(0, child.Exit());
    }
}
