/*
 * Runs a line-based stdin/stdout protocol around one whisper context loaded at startup. After the
 * model loads it emits a ready frame, then reads newline-terminated text frames; each segment
 * header is followed by raw little-endian 16-bit PCM bytes, which are converted to floats and
 * transcribed, and the result goes back as a text or error frame. Frames are matched and parsed by
 * substring search, not a JSON parser. The main loop and a background watchdog share the
 * last-activity timestamp and the busy flag; the watchdog exits the process after 30 s with no
 * input while idle. Audio buffers grow as needed, are reused, and are cleared after every segment
 * and again before the native context and language string are freed.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Obritix.WinTranscriber;

// Local offline speech-to-text helper. One process, one loaded ggml model, reused across
// every request.
//
// Privacy: no network, audio never hits disk, NoContext=1 so no decoder state leaks between segments.
internal static class Program
{
    private const int Proto = 1;
    private const int SampleRate = 16000;
    private const int WatchdogMs = 30_000;
    /// <summary>
    /// The largest payload is 4,800,000 × 2 = 9,600,000 bytes, which is also the largest size the
    /// pcm buffer can grow to.
    /// </summary>
    private const long MaxSamples = 4_800_000; // 300 s @ 16 kHz
    /// <summary>
    /// Millisecond tick value written by the main loop and read by the watchdog thread; Interlocked
    /// keeps the 64-bit reads and writes atomic.
    /// </summary>
    private static long _lastPingTicks;
    /// <summary>
    /// Volatile so the watchdog sees changes; it is true during a decode, so a long transcription
    /// does not count as idle time.
    /// </summary>
    private static volatile bool _busy;
    private static Stream _stdin = null!, _stdout = null!;

    private static long NowMs() => Environment.TickCount64;

    private static void Emit(string line)
    {
        // LF, compact JSON, explicit UTF-8.
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        // Flushing after every frame makes each reply visible to the reader at once instead of
        // waiting in a buffer.
        _stdout.Write(bytes);
        _stdout.Flush();
    }

    private static void EmitError(long id, string msg) =>
        Emit("{\"t\":\"error\",\"id\":" + id.ToString(CultureInfo.InvariantCulture)
             + ",\"msg\":\"" + JsonEscape(msg) + "\"}");

    private static string JsonEscape(string s)
    {
        var sb = new StringBuilder(s.Length + 16);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) { sb.Append("\\u"); sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    // Reads one LF-terminated line byte-by-byte.
    private static string? ReadLine()
    {
        // Reads one byte at a time so nothing past the newline is consumed; the PCM payload after
        // a segment header must stay in the stream for ReadExactly.
        var bytes = new List<byte>(128);
        while (true)
        {
            int b = _stdin.ReadByte();
            if (b < 0) return null;
            if (b == '\n') return Encoding.UTF8.GetString(bytes.ToArray());
            if (b == '\r') continue;
            bytes.Add((byte)b);
            // A line longer than 4096 bytes returns null, which ends the main loop the same way
            // end of stream does.
            if (bytes.Count > 4096) return null;
        }
    }

    // Pulls one integer by fixed key.
    private static long JsonInt(string line, string key, long fallback)
    {
        // The first occurrence of the key wins. Spaces after the colon and an optional minus sign
        // are accepted, so "samples": 16000 yields 16000. Once the value passes the cap, the
        // fallback is returned, so a long run of digits cannot overflow.
        string needle = "\"" + key + "\":";
        int k = line.IndexOf(needle, StringComparison.Ordinal);
        if (k < 0) return fallback;
        k += needle.Length;
        while (k < line.Length && line[k] == ' ') k++;
        bool neg = k < line.Length && line[k] == '-';
        if (neg) k++;
        if (k >= line.Length || line[k] < '0' || line[k] > '9') return fallback;
        long v = 0;
        while (k < line.Length && line[k] >= '0' && line[k] <= '9')
        {
            v = v * 10 + (line[k] - '0');
            if (v > 1_099_511_627_776L) return fallback;
            k++;
        }
        return neg ? -v : v;
    }

    /// <summary>
    /// Matches only the exact "t":"type" spelling, with no spaces around the colon.
    /// </summary>
    private static bool FrameIs(string line, string type) =>
        line.IndexOf("\"t\":\"" + type + "\"", StringComparison.Ordinal) >= 0;

    // Reads up to count bytes; returns fewer only when the stream ends.
    private static int ReadExactly(byte[] buffer, int count)
    {
        int total = 0;
        while (total < count)
        {
            int r = _stdin.Read(buffer, total, count - total);
            if (r <= 0) break;
            total += r;
        }
        return total;
    }

    private static string? ArgValue(string[] args, string name)
    {
        // Takes the value after the first matching flag; a flag given as the last argument has no
        // value and yields null.
        for (int i = 0; i + 1 < args.Length; i++)
            if (string.Equals(args[i], name, StringComparison.Ordinal)) return args[i + 1];
        return null;
    }

    private static byte[] Utf8z(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        // The extra trailing byte stays zero, which is the C string terminator
        // whisper_init_from_file expects.
        byte[] z = new byte[b.Length + 1];
        Array.Copy(b, z, b.Length);
        return z;
    }

    private static int Main(string[] args)
    {
        _stdin = Console.OpenStandardInput();
        _stdout = Console.OpenStandardOutput();
        string? model = ArgValue(args, "--model");
        // The exit code is 2 for a missing model argument and 3 for every load failure below.
        if (string.IsNullOrEmpty(model)) { Console.Error.WriteLine("win-transcriber: --model <path to ggml .bin> is required"); return 2; }
        string? language = ArgValue(args, "--language");
        if (string.IsNullOrEmpty(language)) language = "en";
        int threads = 4;
        string? t = ArgValue(args, "--threads");
        if (t != null && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tv) && tv > 0) threads = tv;
        // The thread count is capped at the core count: --threads 16 on 8 cores becomes 8, and a
        // missing, invalid or non-positive value falls back to 4 before the cap.
        threads = Math.Min(threads, Math.Max(1, Environment.ProcessorCount));

        long modelLoadStart = NowMs();
        IntPtr ctx;
        long loadMs;
        IntPtr paramsPtr;
        WhisperFullParams wparams;
        IntPtr langPtr;
        try
        {
            Whisper.ggml_backend_load_all();
            ctx = Whisper.whisper_init_from_file(Utf8z(model!));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("win-transcriber: failed to load whisper: " + ex.Message);
            return 3;
        }
        if (ctx == IntPtr.Zero) { Console.Error.WriteLine("win-transcriber: whisper could not load the model at: " + model); return 3; }
        loadMs = NowMs() - modelLoadStart;

        paramsPtr = Whisper.whisper_full_default_params_by_ref(Whisper.SamplingGreedy);
        if (paramsPtr == IntPtr.Zero) { Whisper.whisper_free(ctx); Console.Error.WriteLine("win-transcriber: whisper_full_default_params_by_ref returned null"); return 3; }
        // The native defaults are copied into a managed struct, so the native block can be
        // released on the next line.
        wparams = Marshal.PtrToStructure<WhisperFullParams>(paramsPtr);
        Whisper.whisper_free_params(paramsPtr);
        // A null language pointer makes whisper pick the language itself; DetectLanguage stays 0,
        // since 1 would only detect it and return with no text. langPtr stays allocated until
        // shutdown because wparams points at it.
        langPtr = language == "auto" ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(language);
        wparams.NThreads = threads;
        wparams.Translate = 0;
        wparams.NoContext = 1;      // no state persists between segments — privacy invariant
        wparams.NoTimestamps = 1;
        wparams.SingleSegment = 0;
        wparams.PrintSpecial = 0; wparams.PrintProgress = 0; wparams.PrintRealtime = 0; wparams.PrintTimestamps = 0;
        wparams.SuppressBlank = 1; wparams.SuppressNst = 1;
        wparams.Language = langPtr;
        wparams.DetectLanguage = 0;

        // The timestamp is set before the watchdog starts, so the model load time does not count
        // as idle.
        Interlocked.Exchange(ref _lastPingTicks, NowMs());
        // The watchdog checks every 5 s, so an idle process exits between 30 and about 35 s after
        // its last input.
        var watchdog = new Thread(() => { while (true) { Thread.Sleep(5000); if (!_busy && NowMs() - Interlocked.Read(ref _lastPingTicks) > WatchdogMs) Environment.Exit(0); } }) { IsBackground = true };
        watchdog.Start();

        Emit("{\"t\":\"ready\",\"proto\":" + Proto.ToString(CultureInfo.InvariantCulture)
             + ",\"model\":\"" + JsonEscape(Path.GetFileName(model!))
             + "\",\"loadMs\":" + loadMs.ToString(CultureInfo.InvariantCulture) + "}");

        byte[] pcm = Array.Empty<byte>();
        float[] mono = Array.Empty<float>();
        string? line;
        while ((line = ReadLine()) != null)
        {
            // Every line received counts as activity, including unknown frame types that are then
            // skipped.
            Interlocked.Exchange(ref _lastPingTicks, NowMs());
            if (FrameIs(line, "shutdown")) break;
            if (FrameIs(line, "ping")) continue;
            if (!FrameIs(line, "segment")) continue;

            long id = JsonInt(line, "id", -1);
            long samples = JsonInt(line, "samples", -1);
            long rate = JsonInt(line, "rate", SampleRate);
            // With a bad sample count the payload length is unknown and the stream cannot be
            // resynced, so the loop ends.
            if (samples <= 0 || samples > MaxSamples) { EmitError(id, "bad_segment_header"); break; }
            int count = checked((int)samples);
            // For example, 16000 samples (1 s) need 32000 bytes.
            int byteLen = checked(count * sizeof(short));
            if (pcm.Length < byteLen) pcm = new byte[byteLen];
            if (ReadExactly(pcm, byteLen) != byteLen) { Array.Clear(pcm, 0, pcm.Length); EmitError(id, "short_read"); break; }
            // Only 16 kHz mono is accepted.
            if (rate != SampleRate) { Array.Clear(pcm, 0, byteLen); EmitError(id, "unsupported_sample_rate"); continue; }
            _busy = true;
            long t0 = NowMs();
            string? text;
            try
            {
                if (mono.Length < count) mono = new float[count];
                for (int s = 0; s < count; s++)
                {
                    // Assembles a signed little-endian sample: bytes 0x00,0x80 give -32768, which
                    // becomes -1.0f, and 0xFF,0x7F give 32767, about 0.99997f.
                    short v = (short)(pcm[2 * s] | (pcm[2 * s + 1] << 8));
                    mono[s] = v / 32768f;
                }
                text = Transcribe(ctx, wparams, mono, count);
            }
            catch (Exception) { text = null; }
            long ms = NowMs() - t0;
            _busy = false;
            // The timestamp is refreshed after decoding so the decode time is not counted as idle.
            Interlocked.Exchange(ref _lastPingTicks, NowMs());
            Array.Clear(pcm, 0, byteLen);
            Array.Clear(mono, 0, mono.Length);
            // If the header had no id, the id echoed here is -1.
            if (text == null) EmitError(id, "decode_failed");
            else Emit("{\"t\":\"text\",\"id\":" + id.ToString(CultureInfo.InvariantCulture)
                      + ",\"text\":\"" + JsonEscape(text) + "\",\"ms\":" + ms.ToString(CultureInfo.InvariantCulture) + "}");
        }
        // Also runs after a break on a bad or short segment, so buffers are cleared and native
        // memory freed on every exit from the loop.
        Array.Clear(pcm, 0, pcm.Length);
        Array.Clear(mono, 0, mono.Length);
        Whisper.whisper_free(ctx);
        if (langPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(langPtr);
        return 0;
    }

    // Concatenates all segments whisper produced for one audio chunk.
    private static string? Transcribe(IntPtr ctx, WhisperFullParams wparams, float[] mono, int sampleCount)
    {
        // A nonzero return from whisper_full becomes null, which the caller reports as
        // decode_failed.
        if (Whisper.whisper_full(ctx, wparams, mono, sampleCount) != 0) return null;
        int n = Whisper.whisper_full_n_segments(ctx);
        var sb = new StringBuilder();
        for (int i = 0; i < n; i++)
        {
            IntPtr p = Whisper.whisper_full_get_segment_text(ctx, i);
            if (p == IntPtr.Zero) continue;
            string? seg = Marshal.PtrToStringUTF8(p);
            // Empty or whitespace segments are skipped and the others are trimmed and joined with
            // single spaces, so " Hello" and " world." give "Hello world."; with no usable
            // segments the result is an empty string, not null.
            if (!string.IsNullOrWhiteSpace(seg))
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(seg.Trim());
            }
        }
        return sb.ToString();
    }
}
