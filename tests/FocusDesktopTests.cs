/*
 * Drives the win-focus helper in two ways: Focus runs it once per command with arguments and
 * returns its output, while Serve and the keywatch test keep a Child running, send it
 * tab-separated request lines and read one answer line for each. Tool runs xdotool and xmessage to
 * completion, so each window or key change is finished before the helper is asked about it. Window
 * starts an xmessage app with a unique title and returns its window and process. The restore and
 * keywatch tests kill these apps in finally blocks, so an assert that fails partway through still
 * ends them.
 */
using System.Diagnostics;

namespace Obritix.Tests;

// capture, restore and keywatch on the X display that the test command runs under (xvfb-run), with real
// X clients as the other apps: xmessage windows, focused, unmapped and typed at by xdotool.
public class FocusDesktopTests
{
    /// <summary>
    /// args[0] is the program and each remaining argument goes through ArgumentList, so no shell
    /// quoting is involved. A run that lasts longer than 20 seconds is killed and reported as a
    /// TimeoutException naming the command. The trimmed standard output is returned.
    /// </summary>
    static string Tool(params string[] args)
    {
        var info = new ProcessStartInfo(args[0]) { RedirectStandardOutput = true };
        foreach (string a in args[1..]) info.ArgumentList.Add(a);
        using var tool = Process.Start(info)!;
        if (!tool.WaitForExit(20000)) { tool.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        return tool.StandardOutput.ReadToEnd().Trim();
    }

    // A window of another app: its X window id and the process that owns it.
    static (string Hwnd, Process App) Window()
    {
        // A fresh Guid keeps each title unique, so the anchored pattern ^title$ matches only this
        // test's window even when other xmessage windows are open.
        string title = "focus-test-" + Guid.NewGuid();
        var app = Process.Start("xmessage", ["-title", title, title]);
        // --sync makes xdotool wait until the window exists, so the printed id can be used at
        // once.
        return (Tool("xdotool", "search", "--sync", "--name", "^" + title + "$"), app);
    }

    static string Focus(params string[] args) => Child.Run("win-focus", null, args).Out;

    static string Serve(string line)
    {
        // Each call starts a new serve child for one request and one answer line, and disposes it
        // afterwards.
        using var serve = new Child("win-focus", null, "serve");
        serve.Send(line);
        return serve.Line()!;
    }

    [Fact]
    public void CaptureNamesTheFocusedWindowAndItsOwner()
    {
        var (hwnd, app) = Window();
        using (app)
        {
            Tool("xdotool", "windowfocus", "--sync", hwnd);
            // Excluding pid 1 leaves the xmessage window eligible, so capture names it and the
            // process that owns it.
            Assert.Equal("{\"ok\":true,\"hwnd\":\"" + hwnd + "\",\"pid\":" + app.Id + "}", Focus("capture", "--exclude-pid", "1"));
            // When the focused window's own owner is the pid given on the serve line, capture
            // reports self_frontmost instead of naming the window.
            Assert.Equal("{\"ok\":false,\"reason\":\"self_frontmost\"}", Serve("capture\t" + app.Id));
            app.Kill();
            app.WaitForExit();
            // The pause gives the X server time to drop the killed client's window before capture
            // looks again.
            Tool("xdotool", "sleep", "0.3");
            Assert.Equal("{\"ok\":false,\"reason\":\"no_foreground_window\"}", Focus("capture"));
        }
    }

    [Fact]
    public void RestoreGivesTheFocusBackToItsWindow()
    {
        var (first, firstApp) = Window();
        var (other, otherApp) = Window();
        using (firstApp)
        using (otherApp)
        {
            try
            {
                // Focusing first and then other leaves other focused, so restore has to move the
                // focus back.
                Tool("xdotool", "windowfocus", "--sync", first);
                Tool("xdotool", "windowfocus", "--sync", other);
                Assert.Equal("{\"ok\":true}", Focus("restore", first, "--pid", firstApp.Id.ToString()));
                Assert.Equal(first, Tool("xdotool", "getwindowfocus"));

                // Restore must also give focus back to a window that has been unmapped.
                Tool("xdotool", "windowunmap", "--sync", first);
                Tool("xdotool", "windowfocus", "--sync", other);
                Assert.Equal("{\"ok\":true}", Serve("restore\t" + first + "\t" + firstApp.Id));
                Assert.Equal(first, Tool("xdotool", "getwindowfocus"));

                // 0x1 is no app's window here and gives bad_hwnd, while a pid that does not own
                // the window gives owner_mismatch.
                Assert.Equal("{\"ok\":false,\"reason\":\"bad_hwnd\"}", Focus("restore", "0x1"));
                Assert.Equal("{\"ok\":false,\"reason\":\"owner_mismatch\"}", Focus("restore", first, "--pid", otherApp.Id.ToString()));
                otherApp.Kill();
                otherApp.WaitForExit();
                Tool("xdotool", "sleep", "0.3");
                // A window whose app has exited gives gone, which is distinct from bad_hwnd.
                Assert.Equal("{\"ok\":false,\"reason\":\"gone\"}", Serve("restore\t" + other + "\t0"));
            }
            finally { firstApp.Kill(); otherApp.Kill(); }
        }
    }

    [Fact]
    public void KeyWatchAnswersOnceTheChordIsReleased()
    {
        using var watch = new Child("win-focus", null, "keywatch");
        // The keys are typed at another app's window, as a user would.
        var (hwnd, app) = Window();
        using (app)
        try
        {
            Tool("xdotool", "windowfocus", "--sync", hwnd);
            // ctrl+a stays held, so the watches sent next see their chord down. Watch 2 is
            // cancelled, which leaves only watch 1 to answer.
            Tool("xdotool", "keydown", "ctrl+a");
            watch.Send("watch\t1\t65\t17");
            watch.Send("watch\t2\t65\t17");
            watch.Send("cancel\t2");
            Tool("xdotool", "sleep", "0.3");
            // While the chord is held no watch answers, so the answer to a malformed line comes first.
            watch.Send("watch\tx");
            Assert.Equal("{\"ok\":false,\"reason\":\"usage\"}", watch.Line());
            // Releasing a alone ends the chord, and watch 1 answers while ctrl is still held until
            // finally releases it.
            Tool("xdotool", "keyup", "a");
            Assert.Equal("{\"id\":1,\"up\":true}", watch.Line());
            // The cancelled watch stays silent.
            Tool("xdotool", "sleep", "0.3");
            // The usage answer to this line arrives next, which shows that the cancelled watch
            // wrote nothing in between.
            watch.Send("nonsense");
            Assert.Equal("{\"ok\":false,\"reason\":\"usage\"}", watch.Line());
        }
        finally { Tool("xdotool", "keyup", "ctrl+a"); app.Kill(); }
    }
}
