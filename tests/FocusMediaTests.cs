/*
 * Drives one serve process through its media commands against a temp JSON file of three players.
 * It checks each exact answer line and the statuses the file holds afterwards. It covers pausing
 * every playing player except those named, a pause with nothing left playing, a token resumed only
 * once, resuming by name, and the resume that closing input triggers.
 */
using System.Text.Json.Nodes;

namespace Obritix.Tests;

// The media lines of serve, against players that the stand-in reads from MEDIA_SESSIONS_FILE.
public class FocusMediaTests
{
    [Fact]
    public void PauseAndResumeHoldExactlyWhatWasPlaying()
    {
        string players = Path.GetTempFileName();
        File.WriteAllText(players, """[{"app":"Spotify.exe","status":"playing"},{"app":"Obritix.exe","status":"playing"},{"app":"Chrome","status":"stopped"}]""");
        string Status(int i) => (string)JsonNode.Parse(File.ReadAllText(players))![i]!["status"]!;
        using var serve = new Child("win-focus", new Dictionary<string, string> { ["MEDIA_SESSIONS_FILE"] = players }, "serve");
        string Ask(string line) { serve.Send(line); return serve.Line()!; }

        Assert.Equal("""{"ok":true,"sessions":[{"app":"Spotify.exe","status":"playing"},{"app":"Obritix.exe","status":"playing"},{"app":"Chrome","status":"stopped"}]}""", Ask("media-state"));
        // Obritix.exe is exempt by name and other.app matches no player, so only Spotify.exe is
        // paused, under token 1; Chrome is stopped and left alone.
        Assert.Equal("""{"ok":true,"token":"1","paused":["Spotify.exe"]}""", Ask("media-pause\tObritix.exe, other.app"));
        Assert.Equal(("paused", "playing"), (Status(0), Status(1)));
        Assert.Equal("""{"ok":true,"paused":[],"reason":"nothing_playing"}""", Ask("media-pause\tObritix.exe"));
        Assert.Equal("""{"ok":true,"resumed":["Spotify.exe"]}""", Ask("media-resume\t1"));
        Assert.Equal("playing", Status(0));
        // Token 1 was spent by the first resume, so resuming it again resumes nothing.
        Assert.Equal("""{"ok":true,"resumed":[]}""", Ask("media-resume\t1"));

        // A player paused from outside while serve runs is resumed by name.
        File.WriteAllText(players, File.ReadAllText(players).Replace("stopped", "paused"));
        // The token field is empty and a JSON list of app names follows it.
        Assert.Equal("""{"ok":true,"resumed":["Chrome"]}""", Ask("media-resume\t\t[\"Chrome\"]"));

        Assert.Equal("""{"ok":true,"token":"2","paused":["Spotify.exe","Chrome"]}""", Ask("media-pause\tObritix.exe"));
        serve.Close();
        // Closing stdin makes serve resume what its last pause held and say inputClosed before it
        // exits with code 0.
        Assert.Equal("""{"ok":true,"resumed":["Spotify.exe","Chrome"],"inputClosed":true}""", serve.Line());
        Assert.Equal(0, serve.Exit());
        Assert.Equal(("playing", "playing"), (Status(0), Status(2)));
    }
}
