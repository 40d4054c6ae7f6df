using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;

namespace Obritix.WinFocus;

static class PictureFile
{
    // Caps: the bitmap's long side and the encoded base64 size.

    private const uint MAX_SIDE = 2048, MIN_SIDE = 256;
    /// <summary>
    /// 1,400,000 base64 chars is about 1,050,000 JPEG bytes.
    /// </summary>
    private const int DEFAULT_MAX_CHARS = 1400000;
    private const int FILE_DEADLINE_MS = 20000;

    // Decodes the file through Windows.Graphics.Imaging, downscales so the
    // long side fits, and encodes ONE bounded JPEG, returning base64.
    // argv: picture --file <fullPath> [--max-chars N]
    public static int Run(string[] args)
    {
        int maxChars = DEFAULT_MAX_CHARS;
        int i = Array.IndexOf(args, "--max-chars");
        // A missing or unparsable value keeps the default. Zero or negative values are raised to
        // 1, which makes every image too_large after the retries.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int n)) maxChars = Math.Max(1, n);
        string answer;
        try
        {
            // Main only routes here when args[1] is "--file", so args[2] is the path. Task.Run
            // keeps the WinRT awaits off the calling thread while Run blocks on Wait.
            var work = Task.Run(() => PictureAsync(args[2], maxChars));
            // If the deadline passes, timed_out is written while the task keeps running in the
            // background. The process then returns, so no second answer is ever written. A faulted
            // task makes Wait throw, and that lands in the catch as failed.
            answer = work.Wait(FILE_DEADLINE_MS) ? work.Result : Reason("timed_out");
        }
        catch
        {
            answer = Reason("failed");
        }
        // Raw UTF-8 bytes go straight to the stdout stream with no trailing newline, regardless of
        // Console.OutputEncoding.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(answer);
        using var stdout = Console.OpenStandardOutput();
        stdout.Write(bytes, 0, bytes.Length);
        return 0;
    }

    private static async Task<string> PictureAsync(string file, int maxChars)
    {
        Windows.Storage.Streams.IRandomAccessStream stream;
        try
        {
            var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
            stream = await f.OpenAsync(Windows.Storage.FileAccessMode.Read);
        }
        catch { return Reason("unreadable"); }

        using (stream)
        {
            Windows.Graphics.Imaging.BitmapDecoder decoder;
            try { decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream); }
            catch { return Reason("decode_failed"); }

            uint srcW = decoder.OrientedPixelWidth, srcH = decoder.OrientedPixelHeight;
            // The cap is never larger than the source's long side, so scale stays at or below 1
            // and images are never upscaled. A source already within 2048 is encoded at full size
            // on the first pass.
            uint cap = Math.Min(MAX_SIDE, Math.Max(srcW, srcH));
            while (true)
            {
                byte[] jpeg;
                uint width, height;
                try
                {
                    // Scale comes from the oriented size, but the transform below sizes
                    // un-oriented pixels. Because the scale is uniform, a 90-degree EXIF rotation
                    // just swaps the two results. For example, 4000x3000 with cap 2048 gives a
                    // scale of 0.512 and an output of 2048x1536.
                    double scale = Math.Min(1.0, cap / (double)Math.Max(srcW, srcH));
                    var xform = new Windows.Graphics.Imaging.BitmapTransform();
                    if (scale < 1) {
                        // Never return an empty image: the long side fits `cap` and the
                        // short side keeps at least 1px.
                        xform.ScaledWidth = (uint)Math.Max(1, Math.Floor(decoder.PixelWidth * scale));
                        // Floor keeps both sides within the cap. Max(1, ...) keeps a thin strip,
                        // such as 10000x3, from shrinking to zero height.
                        xform.ScaledHeight = (uint)Math.Max(1, Math.Floor(decoder.PixelHeight * scale));
                        xform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
                    }
                    using var bitmap = await decoder.GetSoftwareBitmapAsync(
                        Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                        Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, xform,
                        Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                        Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);
                    // The reported size is read back from the decoded bitmap, so it reflects
                    // orientation and rounding rather than the requested size.
                    width = (uint)bitmap.PixelWidth;
                    height = (uint)bitmap.PixelHeight;
                    jpeg = await Jpeg(bitmap);
                }
                catch { return Reason("decode_failed"); }
                // base64: 4 chars per 3 bytes.
                if ((jpeg.Length + 2) / 3 * 4 <= maxChars)
                    return Picture(jpeg, width, height, srcW, srcH);
                if (cap <= MIN_SIDE) return Reason("too_large");
                // Each retry shrinks the long-side cap by a quarter and decodes again from the
                // source, never from the previous output. From 2048 the sequence runs 1536, 1152,
                // 864, 648, 486, 364, 273, then clamps at 256. If the image at 256 still
                // overflows, the next pass returns too_large, so the loop always ends.
                cap = Math.Max(MIN_SIDE, cap * 3 / 4);       // tighter side, re-decode
            }
        }
    }

    // Encodes a bitmap to JPEG bytes.
    private static async Task<byte[]> Jpeg(Windows.Graphics.Imaging.SoftwareBitmap bitmap)
    {
        using var ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // JPEG quality is fixed at 0.85 and is passed as a Single, as the encoder property
        // requires. Size reduction comes only from the shrinking cap.
        var props = new Windows.Graphics.Imaging.BitmapPropertySet { { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(0.85, Windows.Foundation.PropertyType.Single) } };
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, ras, props);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        // The stream size is read after FlushAsync, once the whole encoded image has been written.
        byte[] bytes = new byte[ras.Size];
        using var reader = new Windows.Storage.Streams.DataReader(ras.GetInputStreamAt(0));
        await reader.LoadAsync((uint)ras.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    private static string Picture(byte[] jpeg, uint width, uint height, uint sourceWidth, uint sourceHeight)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", true);
            w.WriteString("mimeType", "image/jpeg");
            w.WriteNumber("width", width);
            w.WriteNumber("height", height);
            w.WriteNumber("sourceWidth", sourceWidth);
            w.WriteNumber("sourceHeight", sourceHeight);
            // Standard base64.
            w.WriteString("data", Convert.ToBase64String(jpeg));
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string Reason(string reason) =>
        "{\"ok\":false,\"reason\":\"" + reason + "\"}";
}

static class Program
{
    const int SW_RESTORE = 9;
    const uint WM_NULL = 0;
    const uint SMTO_ABORTIFHUNG = 0x0002;
    const uint FOREGROUND_SYNC_TIMEOUT_MS = 1000;

    // Hotkey-chord release detection: all args are parsed up front, then
    // GetAsyncKeyState is polled until any one of them is up, so the answer
    // exists the instant the chord is physically released.  GetAsyncKeyState's
    // top bit is the physical down-state; bit 0 is only a best-effort
    // last-press indicator, so it is not consulted.
    const int KEYWATCH_POLL_MS = 10;
    // Hard ceiling: a watcher that is never cancelled self-terminates here.
    const long KEYWATCH_CAP_MS = 300_000;

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);

    readonly static object KeyWatchOut = new();
    readonly static Dictionary<int, CancellationTokenSource> KeyWatches = new();

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg,
        UIntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout,
        out UIntPtr lpdwResult);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    static int Main(string[] args)
    {
        try
        {
            // Each mode must match the exact argument count. Anything unmatched answers usage with
            // exit code 0, as failures do.
            if (args.Length == 1 && args[0] == "serve")
                return Serve();
            if (args.Length == 1 && args[0] == "keywatch")
                return KeyWatch();
            if (args.Length == 1 && args[0] == "selftest")
                return MediaSessions.Selftest(Console.Out) != 0 ? 1 : 0;
            if (args.Length >= 1 && args[0] == "capture")
            {
                Console.Write(Capture(args));
                return 0;
            }
            // Thin argv stubs only - the real logic lives in OcrFile.Run /
            // PdfOcrFile.Run / PictureFile.Run.
            if (args.Length >= 3 && args[0] == "ocr" && args[1] == "--file")
                return OcrFile.Run(args);
            if (args.Length >= 3 && args[0] == "pdfocr" && args[1] == "--file")
                return PdfOcrFile.Run(args);
            if (args.Length >= 3 && args[0] == "picture" && args[1] == "--file")
                return PictureFile.Run(args);
            if (args.Length >= 2 && args[0] == "restore")
            {
                Console.Write(Restore(args[1], ParseExpectedPid(args)));
                return 0;
            }
            Console.Write(FalseJson("usage"));
            return 0;
        }
        catch
        {
            Console.Write(FalseJson("failed"));
            return 0;
        }
    }

    static int Serve()
    {
        // One JSON object answers each command line.
        while (true)
        {
            string? line;
            // A read error is treated like EOF and ends serving.
            try { line = Console.ReadLine(); }
            catch { break; }
            if (line == null) break;
            string answer;
            try { answer = HandleServeLine(line); }
            catch { answer = FalseJson("failed"); }
            Answer(answer);
        }
        // This runs only after stdin closes. Its optional final answer goes through Answer, so a
        // closed stdout cannot turn it into a crash.
        string? release = MediaSessions.InputClosed();
        if (release != null) Answer(release);
        return 0;
    }

    // Serve-worker stdout can close while a command is still running; that
    // failed answer must not escape into a broken-pipe process exit.
    static void Answer(string json)
    {
        try
        {
            Console.WriteLine(json);
            Console.Out.Flush();
        }
        catch { }
    }

    // The isolated hotkey watcher - its OWN process, not a second serve
    // worker, so a blocked holding poll can never wedge the serve traffic.
    // Protocol is one tab-separated line each way:
    //     watch\t<id>\t<vk>\t<m1,m2,...>   start watching; emits {"id":..,"up":true}
    //     cancel\t<id>                     forget the watch; no stdout
    // Watches are keyed by the caller's id.  A new watch with an id already
    // in use supersedes the older one, and cancel is targeted (a finished
    // watcher's late cancel must never erase the id's replacement); poll
    // threads of different ids stay independent.
    static int KeyWatch()
    {
        // The loop ends when stdin reaches EOF. Poll threads are background threads, so pending
        // watches end with the process and emit nothing.
        for (string? line; (line = Console.ReadLine()) != null; )
        {
            try
            {
                string[] f = line.Split('\t');
                if (f.Length >= 3 && f[0] == "watch"
                    && int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                    && int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out int vk)
                    && vk > 0 && vk < 256)
                {
                    // Modifier codes that fail to parse or fall outside 1..255 are dropped
                    // silently rather than rejecting the whole watch.
                    var mods = new List<int>();
                    if (f.Length >= 4 && f[3].Length > 0)
                        foreach (string m in f[3].Split(','))
                            if (int.TryParse(m, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
                                && code > 0 && code < 256)
                                mods.Add(code);
                    var cts = new CancellationTokenSource();
                    lock (KeyWatches)
                    {
                        // Cancelling the old token makes its thread exit silently, so one id
                        // yields at most one "up" line.
                        if (KeyWatches.TryGetValue(id, out var old)) old.Cancel();
                        KeyWatches[id] = cts;
                    }
                    int[] modArr = mods.ToArray();
                    new Thread(() => WatchKey(id, vk, modArr, cts.Token)) { IsBackground = true }.Start();
                }
                else if (f.Length == 2 && f[0] == "cancel" && int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out int cancelId))
                {
                    lock (KeyWatches)
                    {
                        if (KeyWatches.TryGetValue(cancelId, out var cts))
                        {
                            cts.Cancel();
                            KeyWatches.Remove(cancelId);
                        }
                    }
                }
                else
                    WriteKeyWatch(FalseJson("usage"));
            }
            catch { WriteKeyWatch(FalseJson("failed")); }
        }
        return 0;
    }

    static void WatchKey(int id, int vk, int[] mods, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        while (!token.IsCancellationRequested)
        {
            bool held = KeyIsDown(vk);
            // The chord counts as held only while vk and every modifier are down, so releasing any
            // one key ends the watch.
            for (int i = 0; held && i < mods.Length; i++)
                if (!KeyIsDown(mods[i])) held = false;
            bool capped = clock.ElapsedMilliseconds >= KEYWATCH_CAP_MS;
            if (!held || capped)
            {
                lock (KeyWatches)
                {
                    // This check runs under the same lock as watch and cancel. A watcher that was
                    // cancelled or superseded therefore emits nothing and never removes the entry
                    // of the id's newer watch.
                    if (token.IsCancellationRequested) return;
                    KeyWatches.Remove(id);
                }
                string idStr = id.ToString(CultureInfo.InvariantCulture);
                // The capped flag appears only when the chord is still held at the ceiling. A
                // release that coincides with the cap is reported as a plain release.
                WriteKeyWatch(capped && held
                    ? "{\"id\":" + idStr + ",\"up\":true,\"capped\":true}"
                    : "{\"id\":" + idStr + ",\"up\":true}");
                return;
            }
            Thread.Sleep(KEYWATCH_POLL_MS);
        }
    }

    static bool KeyIsDown(int vk)
    {
        // Only the top bit, the current physical down-state, is tested.
        return (GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    static void WriteKeyWatch(string json)
    {
        // Several poll threads and the reader loop write lines, so the lock keeps each JSON line
        // whole and in order.
        lock (KeyWatchOut) { Console.WriteLine(json); Console.Out.Flush(); }
    }

    static string HandleServeLine(string line)
    {
        string[] fields = line.Split('\t');
        // Media commands are routed before any field-count check, so MediaSessions validates its
        // own fields.
        if (fields[0] == "media-state" || fields[0] == "media-pause" || fields[0] == "media-resume")
            return MediaSessions.Handle(fields);
        if (fields.Length == 2 && fields[0] == "capture")
            return Capture(new[] { "capture", "--exclude-pid", fields[1] });
        if (fields.Length >= 2 && fields[0] == "restore")
        {
            uint expected = 0;
            // A failed parse leaves expected at 0, and 0 disables the owner check in Restore.
            if (fields.Length >= 3) uint.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out expected);
            return Restore(fields[1], expected);
        }
        return FalseJson("usage");
    }

    static string Capture(string[] args)
    {
        int excluded = 0;
        for (int i = 1; i + 1 < args.Length; i++)
            if (args[i] == "--exclude-pid") int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out excluded);

        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return FalseJson("no_foreground_window");
        if (!IsWindow(hwnd) || !IsWindowVisible(hwnd)) return FalseJson("not_visible");
        GetWindowThreadProcessId(hwnd, out uint pid);
        // Zero means no exclusion. The check lets the caller's own window be reported as
        // self_frontmost instead of being recorded as a target.
        if (excluded > 0 && pid == (uint)excluded)
            return FalseJson("self_frontmost");

        // The handle is sent as a quoted unsigned decimal string so that JSON number precision
        // cannot alter it. Restore parses this same form back.
        return "{\"ok\":true,\"hwnd\":\"" +
            ((ulong)hwnd.ToInt64()).ToString(CultureInfo.InvariantCulture) +
            "\",\"pid\":" + pid.ToString(CultureInfo.InvariantCulture) + "}";
    }

    static uint ParseExpectedPid(string[] args)
    {
        // Optional: capture's recorded owner, so restore only activates the
        // window while that process still owns it.
        for (int i = 2; i + 1 < args.Length; i++)
            if (args[i] == "--pid" && uint.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out uint pid)) return pid;
        return 0;
    }

    static string Restore(string raw, uint expectedPid)
    {
        if (!ulong.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out ulong value) || value == 0)
            return FalseJson("bad_hwnd");
        // unchecked reinterprets the ulong bits as long, undoing the cast Capture applied.
        IntPtr hwnd = new(unchecked((long)value));
        if (!IsWindow(hwnd)) return FalseJson("gone");
        // Handles can be reused. When a pid was recorded, a window now owned by another process is
        // refused rather than activated.
        if (expectedPid > 0)
        {
            GetWindowThreadProcessId(hwnd, out uint actual);
            if (actual != expectedPid)
                return FalseJson("owner_mismatch");
        }
        // ShowWindowAsync does not wait for the restore, and activation proceeds straight away.
        if (IsIconic(hwnd))
            ShowWindowAsync(hwnd, SW_RESTORE);
        // This is a real activation; never fall back to simulated input or
        // reported success.
        if (!SetForegroundWindow(hwnd))
            return FalseJson("not_allowed");
        // Success means the surface is observable as the actual foreground
        // window.  Wait on the window's own message loop for up to one second;
        // never report unobserved success.
        IntPtr synchronized = SendMessageTimeout(
            hwnd, WM_NULL, UIntPtr.Zero, IntPtr.Zero,
            SMTO_ABORTIFHUNG, FOREGROUND_SYNC_TIMEOUT_MS,
            out UIntPtr _);
        IntPtr foreground = GetForegroundWindow();
        if (foreground == hwnd) return "{\"ok\":true}";
        // A zero return means the window's thread did not answer within the timeout or was judged
        // hung, which is reported separately from a plain loss of foreground.
        if (synchronized == IntPtr.Zero)
            return FalseJson("foreground_sync_timeout", foreground);
        return FalseJson("not_foreground_after_restore", foreground);
    }

    static string FalseJson(string reason) =>
        "{\"ok\":false,\"reason\":\"" + reason + "\"}";

    /// <summary>
    /// The window that actually holds the foreground is included, using the same unsigned decimal
    /// form as Capture.
    /// </summary>
    static string FalseJson(string reason, IntPtr foreground) => "{\"ok\":false,\"reason\":\"" + reason + "\",\"foreground\":\"" + ((ulong)foreground.ToInt64()).ToString(CultureInfo.InvariantCulture) + "\"}";
}
