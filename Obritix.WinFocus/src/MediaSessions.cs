using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Obritix.WinFocus;

/// <summary>
/// Desktop media pause/resume commands, routed from one request line each and answered with one JSON line.
///
/// Every command runs on its own background MTA worker that the caller waits on for at most that
/// command's deadline; a worker that overruns is reported as a timeout while its side effect still
/// completes on its own thread.
/// </summary>
internal static class MediaSessions
{
    private const int PAUSE_DEADLINE_MS = 4000;
    private const int RESUME_DEADLINE_MS = 3000;
    private const int STATE_DEADLINE_MS = 3000;
    private const int CLAIMED_ANSWER_WAIT_MS = 1000;
    private const int END_OF_INPUT_WAIT_MS = 10000;

    private static readonly object LiveGate = new();
    private static int liveWorkers;

    // Set as soon as a pause command is received; tells InputClosed that a release is owed.
    private static volatile bool pauseTaken;

    /// <summary>
    /// The single terminal-state claim shared by a worker and its caller: the caller abandons a
    /// worker that is still running at its deadline, a worker that gets to answer first claims the
    /// answer, and a claimed answer is then either delivered or given up. Each transition happens
    /// at most once, so exactly one of them wins.
    /// </summary>
    internal sealed class Deadline
    {
        private const int RUNNING = 0, ANSWERED = 1, ABANDONED = 2;
        private const int DELIVERED = 3, GIVEN_UP = 4;
        private int state = RUNNING;

        public bool Abandoned => Volatile.Read(ref state) == ABANDONED;
        public bool TryAnswer() => Interlocked.CompareExchange(ref state, ANSWERED, RUNNING) == RUNNING;
        public bool TryAbandon() => Interlocked.CompareExchange(ref state, ABANDONED, RUNNING) == RUNNING;
        public bool TryDeliver() => Interlocked.CompareExchange(ref state, DELIVERED, ANSWERED) == ANSWERED;
        public bool TryGiveUp() => Interlocked.CompareExchange(ref state, GIVEN_UP, ANSWERED) == ANSWERED;
    }

    /// <summary>
    /// Routes one command line to its worker and answers with one JSON line.
    /// </summary>
    public static string Handle(string[] parts)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763, 0))
            return Fail("unsupported_os");
        switch (parts[0])
        {
            case "media-state":
                return OnWorker(() => MediaWork.StateNow(), STATE_DEADLINE_MS);
            case "media-pause":
            {
                // Set before the worker starts, so even a pause that times out or fails still
                // makes InputClosed release whatever it held.
                pauseTaken = true;
                string[] exclude = parts.Length >= 2 ? SplitList(parts[1]) : Array.Empty<string>();
                var deadline = new Deadline();
                return OnWorker(() => MediaWork.PauseNow(exclude, deadline), PAUSE_DEADLINE_MS, deadline);
            }
            case "media-resume":
            {
                string token = parts.Length >= 2 ? parts[1] : "";
                string[] apps = parts.Length >= 3 ? ParseApps(parts[2]) : Array.Empty<string>();
                return OnWorker(() => MediaWork.ResumeNow(token, apps), RESUME_DEADLINE_MS);
            }
            default:
                return Fail("usage");
        }
    }

    // Once input has closed: wait (bounded) for every worker still alive, then, if a pause was ever
    // requested, release whatever is still held and wait for that release too.
    public static string? InputClosed()
    {
        // Workers are awaited first so that a pause still in flight is done before
        // ResumeEverythingHeld runs, and so it cannot take a hold after the release.
        WaitForLiveWorkers(END_OF_INPUT_WAIT_MS);
        if (!pauseTaken) return null;
        // Runs at most once per input close; the second wait below lets this release finish even
        // when its answer arrives late.
        string answer = OnWorker(() => MediaWork.ResumeEverythingHeld(), STATE_DEADLINE_MS);
        WaitForLiveWorkers(STATE_DEADLINE_MS);
        return answer;
    }

    internal static bool WaitForLiveWorkers(int timeoutMs)
    {
        // An absolute end time keeps the total bounded across repeated wakeups; each wake
        // recomputes what is left instead of waiting timeoutMs again.
        long until = Environment.TickCount64 + timeoutMs;
        lock (LiveGate)
        {
            while (liveWorkers > 0)
            {
                long ms = until - Environment.TickCount64;
                // Returns false with workers still alive; callers go on without them, so a false
                // result means side effects may still be in progress.
                if (ms <= 0) return false;
                // Monitor.Wait takes an int, so the remaining time is clamped; a spurious or
                // unrelated pulse just loops back to the check.
                Monitor.Wait(LiveGate, (int)Math.Min(ms, int.MaxValue));
            }
            return true;
        }
    }

    /// <summary>
    /// Family-identity matching: the exact id, or the same name before Windows's "!PackagedAppId"
    /// decoration, or the leaf after the last backslash. Case-insensitive throughout.
    /// </summary>
    internal static bool IsExcluded(string app, string[] exclude)
    {
        // An empty id matches nothing, even when an entry in the exclude list would equal it after
        // trimming.
        if (app.Length == 0) return false;
        int bang = app.IndexOf('!');
        // The name before the bang is used only when the bang is not the first character; "!x" is
        // compared whole.
        string withoutAppId = bang > 0 ? app[..bang] : app;
        int slash = app.LastIndexOf('\\');
        // Example: for "{guid}\Obritix\Obritix.exe", leaf is "Obritix.exe", so the entry
        // "Obritix.exe" excludes it.
        string leaf = slash >= 0 ? app[(slash + 1)..] : app;
        foreach (string family in exclude)
        {
            // Entries are trimmed again here because callers other than SplitList can pass a list
            // that was not trimmed.
            string candidate = family.Trim();
            if (candidate.Length == 0) continue;
            if (string.Equals(app, candidate, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(withoutAppId, candidate, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(leaf, candidate, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    internal static string[] SplitList(string raw)
    {
        var tokens = new List<string>();
        // Empty and whitespace pieces are dropped. For example "a, b,," gives ["a","b"].
        foreach (string piece in raw.Split(','))
        {
            string token = piece.Trim();
            if (token.Length > 0) tokens.Add(token);
        }
        return tokens.ToArray();
    }

    /// <summary>
    /// Parses the JSON-array-of-strings argument. Anything that does not parse means "resume nothing";
    /// non-string, empty or overlong entries are skipped. Never throws.
    /// </summary>
    internal static string[] ParseApps(string json)
    {
        var apps = new List<string>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // A root that parses but is not an array, such as an object or a number, is treated
            // the same as garbage: nothing is resumed.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
            foreach (JsonElement entry in doc.RootElement.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.String)
                {
                    string? value = entry.GetString();
                    // Entries longer than 512 characters are dropped rather than cut short, so a
                    // truncated id can never match a real player.
                    if (!string.IsNullOrEmpty(value) && value.Length <= 512) apps.Add(value);
                }
        }
        catch
        {
            // A failure partway through also discards any entries already collected; input is
            // either fully accepted or means "resume nothing".
            return Array.Empty<string>();
        }
        return apps.ToArray();
    }

    /// <summary>
    /// Device-free diagnostics for the pure halves: id filtering, argument parsing, the JSON line
    /// shapes, the deadline claims and the worker wait.
    /// </summary>
    internal static int Selftest(TextWriter output)
    {
        int passed = 0, failed = 0;
        void Check(string name, bool ok)
        {
            output.WriteLine(Json((w) => { w.WriteString("t", "selftest"); w.WriteString("check", name); w.WriteBoolean("pass", ok); }));
            if (ok) passed++; else failed++;
        }
        string[] exclude = SplitList("com.dallerix.obritix.desktop, electron.app.Obritix,Obritix.exe,,");
        Check("exclude.listParsed", exclude.Length == 3 && exclude[1] == "electron.app.Obritix");
        Check("exclude.exactCaseInsensitive", IsExcluded("COM.DALLERIX.OBRITIX.DESKTOP", exclude));
        Check("exclude.packagedAppPart", IsExcluded("com.dallerix.obritix.desktop!App", exclude));
        Check("exclude.pathLeaf", IsExcluded("{6D809377-6AF0-444B-8957-A3773F02200E}\\Obritix\\Obritix.exe", exclude));
        Check("exclude.otherPlayersPlay", !IsExcluded("Spotify.exe", exclude) && !IsExcluded("Chrome", exclude) &&
            !IsExcluded("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", exclude));
        Check("exclude.emptyIdNeverExcluded", !IsExcluded("", exclude));
        Check("exclude.nothingExcludedByEmptyList", !IsExcluded("Spotify.exe", Array.Empty<string>()));

        string[] parsedApps = ParseApps("[\"Spotify.exe\",\"Chrome\",3,null,\"\"]");
        Check("apps.parsed", parsedApps.Length == 2 && parsedApps[0] == "Spotify.exe" && parsedApps[1] == "Chrome");
        Check("apps.garbageIsEmpty", ParseApps("not json").Length == 0 && ParseApps("{\"a\":1}").Length == 0 && ParseApps("").Length == 0);
        Check("json.escapes", Json((w) => w.WriteString("app", "{x}\\a\"b")) == "{\"app\":\"{x}\\\\a\\u0022b\"}");
        Check("fail.shape", Fail("timeout") == "{\"ok\":false,\"reason\":\"timeout\"}");

        // The deadline claims: each terminal transition excludes the others.
        var abandoned = new Deadline();
        Check("deadline.abandonedWorkerCannotAnswer",
            abandoned.TryAbandon() && abandoned.Abandoned && !abandoned.TryAnswer());
        var answered = new Deadline();
        Check("deadline.answeredWorkerCannotBeAbandoned",
            answered.TryAnswer() && !answered.TryAbandon() && !answered.Abandoned);
        var givenUp = new Deadline();
        Check("deadline.givenUpWorkerCannotDeliver", givenUp.TryAnswer() && givenUp.TryGiveUp() && !givenUp.TryDeliver());
        var delivered = new Deadline();
        Check("deadline.deliveredWorkerCannotBeGivenUp", delivered.TryAnswer() && delivered.TryDeliver() && !delivered.TryGiveUp());
        Check("deadline.onlyAClaimCanBeGivenUp", !new Deadline().TryGiveUp() && !new Deadline().TryDeliver());

        Check("fail.namesItsCause", Fail("unavailable", Describe(new UnauthorizedAccessException()))
            == "{\"ok\":false,\"reason\":\"unavailable\",\"error\":\"UnauthorizedAccessException:0x80070005\"}");

        // Either answer passes because the OS check runs before routing, and on older Windows it
        // takes precedence.
        Check("usage.unknownLine", Handle(new[] { "media-nope" }) == Fail("usage") ||
                                   Handle(new[] { "media-nope" }) == Fail("unsupported_os"));
        // This holds only while no media-pause has been handled in this process, since pauseTaken
        // is never cleared.
        Check("inputClosed.nothingPausedSaysNothing", InputClosed() == null);

        // A worker that overruns its deadline still finishes its side effect, flag set late: nothing
        // at answer time, the flag up only after the wait returned.
        int finishedLate = 0;
        string LingerThenFinish()
        {
            Thread.Sleep(300);
            Interlocked.Exchange(ref finishedLate, 1);
            return "{}";
        }
        bool abandonedByCaller = OnWorker(LingerThenFinish, 50) == Fail("timeout");
        // finishedLate must still be 0 at timeout, proving the caller returned early, and must be
        // 1 after the wait, proving the wait covered the overrun worker.
        Check("inputClosed.waitsForWorkPastItsDeadline",
            abandonedByCaller && Volatile.Read(ref finishedLate) == 0 &&
            WaitForLiveWorkers(5000) && Volatile.Read(ref finishedLate) == 1);
        Check("inputClosed.waitIsBounded", OnWorker(() => { Thread.Sleep(1500); return "{}"; }, 10) == Fail("timeout")
            && !WaitForLiveWorkers(100) && WaitForLiveWorkers(5000));

        output.WriteLine(Json((w) => { w.WriteString("t", "selftest"); w.WriteBoolean("summary", true); w.WriteNumber("passed", passed); w.WriteNumber("failed", failed); }));
        return failed;
    }

    /// <summary>
    /// Runs a player action on a background MTA worker and waits AT MOST deadlineMs for its answer.
    /// The worker's side effect completes whether or not the caller is still listening. A worker still
    /// unfinished at <paramref name="deadlineMs"/> is abandoned through <paramref name="deadline"/>; if
    /// the worker already claimed its answer, the caller waits a short slack for it and otherwise gives
    /// it up and answers timeout.
    /// </summary>
    internal static string OnWorker(Func<string> work, int deadlineMs, Deadline? deadline = null)
    {
        // Written by the worker and read by the caller only after a successful Join, which orders
        // the write before the read; on a timeout the value is never read.
        string? answer = null;
        var thread = new Thread(() =>
        {
            try { answer = work(); }
            catch (Exception e) { answer = Fail("unavailable", Describe(e)); }
            finally { lock (LiveGate) { liveWorkers--; Monitor.PulseAll(LiveGate); } }
        });
        thread.IsBackground = true;
        thread.TrySetApartmentState(ApartmentState.MTA);
        // Counted before the worker starts, so a wait right after cannot miss it.
        lock (LiveGate) { liveWorkers++; }
        try { thread.Start(); }
        catch { lock (LiveGate) { liveWorkers--; Monitor.PulseAll(LiveGate); } throw; }
        // Three outcomes follow: finished in time, abandoned while still running, or caught
        // between claiming its answer and returning it.
        if (!thread.Join(deadlineMs))
        {
            // A null deadline means the command has no claim protocol, so an overrun is simply
            // reported as a timeout while the worker keeps running.
            if (deadline is null || deadline.TryAbandon()) return Fail("timeout");
            // The worker already claimed its answer: give it the slack, else give it up.
            if (!thread.Join(CLAIMED_ANSWER_WAIT_MS) && deadline.TryGiveUp()) return Fail("timeout");
            thread.Join();
        }
        // A worker that finished without an answer, or a claimed answer that was given up, is
        // reported as unavailable rather than as an empty line.
        return answer ?? Fail("unavailable");
    }

    internal static string Fail(string reason)
    {
        return Json((w) => { w.WriteBoolean("ok", false); w.WriteString("reason", reason); });
    }

    // The cause string is exception class + HResult.
    internal static string Fail(string reason, string error)
    {
        // A null or empty cause leaves out the "error" key entirely rather than writing an empty
        // string.
        if (string.IsNullOrEmpty(error)) return Fail(reason);
        return Json((w) => { w.WriteBoolean("ok", false); w.WriteString("reason", reason); w.WriteString("error", error); });
    }

    internal static string Describe(Exception e)
    {
        // Example: UnauthorizedAccessException gives "UnauthorizedAccessException:0x80070005",
        // with the HResult as eight uppercase hex digits.
        return $"{e.GetType().Name}:0x{e.HResult.ToString("X8", CultureInfo.InvariantCulture)}";
    }

    internal static string Json(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before the stream is read; reading inside the
        // using block could return a truncated object.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
