// Stand-in for WinRT's Windows.Media.Control, for builds off Windows. The desktop's media players are
// the host here, so this is a plain stand-in: its sessions are the entries of the JSON file that the
// environment variable MEDIA_SESSIONS_FILE names, e.g. [{"app":"Spotify.exe","status":"playing"}]
// (no variable or no file: no sessions). Every status read reads the file, and every pause or play
// writes it back, so the players can be changed from outside while the focus helper runs.
using System.Text.Json.Nodes;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() =>
        Players.Read().Select((entry, index) => new GlobalSystemMediaTransportControlsSession(index, (string)entry!["app"]!)).ToList();
}

public sealed class GlobalSystemMediaTransportControlsSession(int index, string app)
{
    public string SourceAppUserModelId => app;

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
        new(Enum.Parse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>((string)Players.Entry(Players.Read(), index, app)["status"]!, true));

    public Task<bool> TryPauseAsync() => Task.FromResult(Players.Set(index, app, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused));

    public Task<bool> TryPlayAsync() => Task.FromResult(Players.Set(index, app, GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
}

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
{
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; } = status;
}

static class Players
{
    static readonly object Gate = new();
    static string? File => Environment.GetEnvironmentVariable("MEDIA_SESSIONS_FILE");

    public static JsonArray Read()
    {
        lock (Gate)
            return File is { } path && System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path))!.AsArray() : [];
    }

    /// <summary>The session's entry; a session whose player has gone from the file is closed.</summary>
    public static JsonNode Entry(JsonArray players, int index, string app) =>
        index < players.Count && (string?)players[index]?["app"] == app ? players[index]! : throw new InvalidOperationException("the session is closed");

    public static bool Set(int index, string app, GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
    {
        lock (Gate)
        {
            var players = Read();
            Entry(players, index, app)["status"] = status.ToString().ToLowerInvariant();
            System.IO.File.WriteAllText(File!, players.ToJsonString());
            return true;
        }
    }
}
