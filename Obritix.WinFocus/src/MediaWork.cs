using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Windows.Foundation;
using Windows.Media.Control;

namespace Obritix.WinFocus;

/// <summary>
/// `media-*` verbs: list, pause and resume the system's media sessions.
/// Every pause that lands is held under a token (the last eight are kept), so
/// a resume with that token plays back exactly what was paused.
/// </summary>
static class MediaWork
{
    /// <summary>
    /// The settle wait polls at most about 25 times (2500 / 100) before pause gives up waiting for
    /// sessions to stop.
    /// </summary>
    const int SETTLE_MS = 2500;
    const int SETTLE_POLL_MS = 100;
    /// <summary>
    /// Tokens past this count are forgotten oldest first, and their sessions can then only be
    /// resumed by app name.
    /// </summary>
    const int KEEP_TOKENS = 8;

    static readonly object Gate = new object();
    /// <summary>
    /// Held and HeldOrder must always name the same tokens. Both are changed only under Gate, so a
    /// resume or an eviction never sees one without the other.
    /// </summary>
    static readonly Dictionary<string, List<GlobalSystemMediaTransportControlsSession>> Held = new Dictionary<string, List<GlobalSystemMediaTransportControlsSession>>();
    static readonly Queue<string> HeldOrder = new Queue<string>();
    /// <summary>
    /// Tokens are "1", "2", "3" and so on, handed out under Gate so two pauses never share one.
    /// </summary>
    static int nextToken;

    static GlobalSystemMediaTransportControlsSessionManager manager;
    static string lastError;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string StateNow()
    {
        var sessions = Sessions();
        if (sessions == null) return MediaSessions.Fail("unavailable", lastError);
        var rows = new List<KeyValuePair<string, string>>();
        foreach (var session in sessions)
            rows.Add(new KeyValuePair<string, string>(AppOf(session), StatusWord(StatusOf(session))));
        return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("sessions");
            foreach (var pair in rows)
            {
                w.WriteStartObject();
                w.WriteString("app", pair.Key);
                w.WriteString("status", pair.Value);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string PauseNow(string[] exclude, MediaSessions.Deadline deadline)
    {
        var sessions = Sessions();
        if (sessions == null) return MediaSessions.Fail("unavailable", lastError);
        var paused = new List<GlobalSystemMediaTransportControlsSession>();
        var anyPlaying = false;
        foreach (var session in sessions)
        {
            // Excluded apps are skipped before their status is read, so a playing excluded app
            // does not count toward "nothing_playing".
            if (MediaSessions.IsExcluded(AppOf(session), exclude)) continue;
            if (StatusOf(session) != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) continue;
            anyPlaying = true;
            // Once the caller has given up, no further pauses are sent. The ones already accepted
            // are played back below.
            if (deadline.Abandoned) break;
            var accepted = false;
            try
            {
                accepted = session.TryPauseAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                // refused by the source
            }
            // Only sessions that accepted the pause are tracked. A refusal or a throw leaves that
            // session out of every later step.
            if (accepted) paused.Add(session);
        }

        if (deadline.Abandoned) return ReplayAbandoned(paused);
        if (!anyPlaying) return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("paused");
            w.WriteEndArray();
            w.WriteString("reason", "nothing_playing");
        });
        if (paused.Count == 0) return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("paused");
            w.WriteEndArray();
            w.WriteString("reason", "refused");
        });

        // "we asked" is not "it paused": wait until every session asked reads
        // back as no longer playing, or the settle time runs out.
        var until = Environment.TickCount64 + SETTLE_MS;
        // Giving up also ends the wait early, and the rest of the method then takes the replay
        // path.
        while (Environment.TickCount64 < until && !deadline.Abandoned)
        {
            var allDown = true;
            foreach (var session in paused)
            {
                if (StatusOf(session) == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) allDown = false;
            }
            if (allDown) break;
            Thread.Sleep(SETTLE_POLL_MS);
        }

        // The settle wait is the longest part of pause: the one place worth
        // rechecking the deadline, so the answer never lands past its caller's
        // wall-clock ceiling.
        var landed = new List<GlobalSystemMediaTransportControlsSession>();
        foreach (var session in paused)
        {
            // A session whose status can no longer be read counts as landed, because null is not
            // Playing.
            if (StatusOf(session) != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) landed.Add(session);
        }
        // If the answer can no longer be given, every session that was asked is played again, not
        // only the ones seen to land.
        if (!deadline.TryAnswer()) return ReplayAbandoned(paused);
        if (landed.Count == 0) return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("paused");
            w.WriteEndArray();
            w.WriteString("reason", "refused");
        });

        string token;
        lock (Gate)
        {
            nextToken += 1;
            token = nextToken.ToString(CultureInfo.InvariantCulture);
            // The token keeps its own list, so later changes to landed do not reach what a resume
            // plays back.
            Held[token] = new List<GlobalSystemMediaTransportControlsSession>(landed);
            HeldOrder.Enqueue(token);
            while (HeldOrder.Count > KEEP_TOKENS) Held.Remove(HeldOrder.Dequeue());
        }
        var answer = MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteString("token", token);
            w.WriteStartArray("paused");
            foreach (var session in landed) w.WriteStringValue(AppOf(session));
            w.WriteEndArray();
        });
        if (deadline.TryDeliver()) return answer;

        // The answer could not be delivered, so nobody will ever resume this
        // token: drop it and play the sessions back now.
        lock (Gate) { Forget(token); }
        PlayWhereStillPaused(landed);
        return MediaSessions.Fail("timeout");
    }

    /// <summary>
    /// The caller gave up while pauses were being sent. Nothing is held under a
    /// token, so every session that was asked is played again.
    /// </summary>
    static string ReplayAbandoned(List<GlobalSystemMediaTransportControlsSession> asked)
    {
        foreach (var session in asked)
        {
            try { session.TryPlayAsync().AsTask().GetAwaiter().GetResult(); }
            catch { /* the source may already be playing again on its own */ }
        }
        return MediaSessions.Fail("timeout");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string ResumeNow(string token, string[] apps)
    {
        List<GlobalSystemMediaTransportControlsSession> targets = null;
        lock (Gate)
        {
            // An empty token never matches. A token is removed on first use, so a repeat resume
            // with it falls back to the app names.
            if (token.Length > 0 && Held.TryGetValue(token, out targets)) Forget(token);
        }

        // resumed[] is what changed: only sessions still paused are played, so
        // a second resume reports nothing.
        var playing = new List<GlobalSystemMediaTransportControlsSession>();
        if (targets != null)
        {
            playing.AddRange(targets);
        }
        else
        {
            // no token held: fall back to the apps named by the caller
            var sessions = Sessions();
            if (sessions == null) return MediaSessions.Fail("unavailable", lastError);
            var wanted = new HashSet<string>(apps, StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, List<GlobalSystemMediaTransportControlsSession>>(StringComparer.OrdinalIgnoreCase);
            foreach (var session in sessions)
            {
                var app = AppOf(session);
                if (!wanted.Contains(app)) continue;
                // Grouping ignores case, like the wanted set, so "App" and "app" land in one
                // group.
                if (!byName.TryGetValue(app, out var group)) byName[app] = group = new List<GlobalSystemMediaTransportControlsSession>();
                group.Add(session);
            }
            foreach (var group in byName.Values)
            {
                if (group.Count != 1) continue; // two live sessions answer to one AUMID: ambiguous, resumes nothing
                playing.Add(group[0]);
            }
        }

        var resumed = PlayWhereStillPaused(playing);
        return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("resumed");
            foreach (var app in resumed) w.WriteStringValue(app);
            w.WriteEndArray();
        });
    }

    /// <summary>
    /// Plays back every session held under any token and forgets all tokens.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string ResumeEverythingHeld()
    {
        var held = new List<GlobalSystemMediaTransportControlsSession>();
        lock (Gate)
        {
            // Sessions from every token are merged. A session held under two tokens is only played
            // once, because the second attempt finds it no longer paused.
            foreach (var group in Held.Values) held.AddRange(group);
            Held.Clear();
            HeldOrder.Clear();
        }
        var resumed = PlayWhereStillPaused(held);
        return MediaSessions.Json(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteStartArray("resumed");
            foreach (var app in resumed) w.WriteStringValue(app);
            w.WriteEndArray();
            w.WriteBoolean("inputClosed", true);
        });
    }

    /// <summary>Drops one token from Held and HeldOrder alike; called under Gate.</summary>
    static void Forget(string token)
    {
        Held.Remove(token);
        var kept = HeldOrder.ToArray();
        HeldOrder.Clear();
        foreach (var other in kept) if (other != token) HeldOrder.Enqueue(other);
    }

    /// <summary>Plays sessions still paused and reports those that accepted — a
    /// session that is not paused any more is skipped, it changed nothing.</summary>
    static List<string> PlayWhereStillPaused(List<GlobalSystemMediaTransportControlsSession> targets)
    {
        var resumed = new List<string>();
        foreach (var session in targets)
        {
            // Only Paused is played. Stopped, closed or unreadable sessions are left alone, so a
            // resume never starts something the user stopped.
            if (StatusOf(session) != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused) continue;
            var accepted = false;
            try
            {
                accepted = session.TryPlayAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                // refused by the source
            }
            if (accepted) resumed.Add(AppOf(session));
        }
        return resumed;
    }

    /// <summary>Null when WinRT could not hand over its session list; `lastError`
    /// says why.</summary>
    static IReadOnlyList<GlobalSystemMediaTransportControlsSession> Sessions()
    {
        var ask = Manager();
        if (ask == null) return null;
        try
        {
            return ask.GetSessions();
        }
        catch (Exception thrown)
        {
            lastError = MediaSessions.Describe(thrown);
            // Forget the manager handle: if the process behind it is gone,
            // keeping it hands every later verb the same closed door.
            lock (Gate)
            {
                // Only clear the handle if it is still the one that failed. Another thread may
                // already have stored a fresh one.
                if (ReferenceEquals(manager, ask)) manager = null;
            }
            return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static GlobalSystemMediaTransportControlsSessionManager Manager()
    {
        // Checked under the lock, but requested outside it, so a slow RequestAsync does not block
        // token work.
        lock (Gate) { if (manager != null) return manager; }
        GlobalSystemMediaTransportControlsSessionManager ask;
        try
        {
            // The OS-provided media session manager.
            ask = GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception thrown)
        {
            lastError = MediaSessions.Describe(thrown);
            return null;
        }
        if (ask == null)
        {
            lastError = "null_manager";
            return null;
        }
        // If two threads requested at once, the first to store wins and both use that handle.
        lock (Gate) { if (manager == null) manager = ask; return manager; }
    }

    static GlobalSystemMediaTransportControlsSessionPlaybackStatus? StatusOf(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            var info = session.GetPlaybackInfo();
            // A missing playback info becomes null, which StatusWord reports as "unknown".
            return info == null ? null : info.PlaybackStatus;
        }
        catch
        {
            return null; // the session went away between listing and asking
        }
    }

    static string AppOf(GlobalSystemMediaTransportControlsSession session)
    {
        // A session without a readable id is reported as an empty app name and can never match a
        // name given to resume.
        try { return session.SourceAppUserModelId ?? ""; }
        catch { return ""; }
    }

    // The status as a lowercase word. Anything unrecognised stays "unknown".
    static string StatusWord(GlobalSystemMediaTransportControlsSessionPlaybackStatus? status)
    {
        if (status == null) return "unknown";
        switch (status.Value)
        {
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing: return "playing";
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused: return "paused";
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped: return "stopped";
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Changing: return "changing";
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened: return "opened";
            case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed: return "closed";
            default: return "unknown";
        }
    }
}
