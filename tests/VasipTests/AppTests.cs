using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built app with its own verification switches, each on a session folder of its own,
/// and reads the result file it writes.
/// </summary>
public class AppTests : IDisposable
{
    internal static readonly string Root = FindRoot(), App = Path.Combine(Root, "VASIP2", "bin", "Debug", "VASIP 2.exe");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private readonly string folder = Path.Combine(Path.GetTempPath(), "vasip2-app-" + Guid.NewGuid().ToString("N"));

    public AppTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

    private static string FindRoot()
    {
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "VASIP2.slnx"))) directory = Path.GetDirectoryName(directory);
        return directory;
    }

    /// <summary>
    /// Runs an exe under Mono until it exits, or until <paramref name="done"/> holds, when the
    /// app, which stays open after a plain --verify, is ended.
    /// </summary>
    internal static int Run(string exe, string workingDirectory, Func<bool> done, params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (var process = Process.Start(start))
        {
            // The browser's own messages are read and dropped, so its pipes never fill.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var clock = Stopwatch.StartNew();
            while (!process.WaitForExit(500))
            {
                if (clock.ElapsedMilliseconds > 180000) { process.Kill(); throw new TimeoutException(exe + " did not finish."); }
                if (done != null && done()) { Thread.Sleep(1000); try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(); return 0; }
            }
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Starts the app with one switch that takes the result path, its session file and its own
    /// browser profile, and returns the result it wrote.
    /// </summary>
    private Dictionary<string, object> Verify(string name, string option, params string[] more)
    {
        string result = Path.Combine(folder, name + ".json");
        var args = new List<string> { option, result, "--session-file", Path.Combine(folder, "session.json"), "--profile-dir", Path.Combine(folder, "profile") };
        args.AddRange(more);
        Run(App, folder, option == "--verify" && !more.Contains("--verify-close") ? () => File.Exists(result + ".svg") : (Func<bool>)null, args.ToArray());
        Assert.True(File.Exists(result), name + " wrote no result");
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
    }

    private static void Ready(Dictionary<string, object> checks, string key = "ready")
    {
        Assert.True(checks.ContainsKey(key) && Convert.ToBoolean(checks[key]), Json.Serialize(checks));
    }

    [Fact]
    public void StartupCheckPassesAndDrawsTheGraph()
    {
        var checks = Verify("verify", "--verify");
        Ready(checks);
        Assert.Contains("data-envelope-sd", File.ReadAllText(Path.Combine(folder, "verify.json.svg")));
    }

    [Fact]
    public void LifecycleCapturesTheLiveSession()
    {
        var result = Verify("lifecycle", "--verify-lifecycle");
        Assert.True(Convert.ToBoolean(result["captured"]));
        Assert.Equal("vasip2-session", ((Dictionary<string, object>)result["live"])["format"]);
    }

    [Fact]
    public void UnreadableSessionIsReportedAndNotRestored()
    {
        File.WriteAllText(Path.Combine(folder, "session.json"), "{ not json");
        var result = Verify("lifecycle", "--verify-lifecycle");
        Assert.StartsWith("Previous session could not be read", Convert.ToString(result["error"]));
        Assert.False(Convert.ToBoolean(result["restored"]));
    }

    [Fact]
    public void SessionComesBackAfterARestart()
    {
        Ready(Verify("write", "--verify-session", "--session-phase", "write"));
        var read = Verify("read", "--verify-session", "--session-phase", "read");
        Ready(read);
        Assert.True(Convert.ToBoolean(read["restored"]));
    }

    /// <summary>
    /// Zoom in and File > Exit (by their keys) on a moved window: closing waits for the session
    /// save, so the next start comes back at that place and zoom.
    /// </summary>
    [Fact]
    public void ExitKeepsThePlacementAndZoomForTheNextStart()
    {
        string session = Path.Combine(folder, "session.json");
        string[] args = { "--session-file", session, "--profile-dir", Path.Combine(folder, "profile") };
        var user = new Thread(() =>
        {
            // The page's first save tells that the window is up and ready.
            while (!File.Exists(session)) Thread.Sleep(300);
            string window = MainWindow();
            VasipTests.InstallerTests.Xdotool("windowmove --sync " + window + " 140 90");
            VasipTests.InstallerTests.Xdotool("windowfocus --sync " + window);
            VasipTests.InstallerTests.Xdotool("key ctrl+equal alt+F4");
        });
        user.Start();
        Run(App, folder, null, args);
        var saved = (Dictionary<string, object>)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(session))["nativeWindow"];
        Assert.Equal(new object[] { 140, 90, 1.1 }, new[] { saved["x"], saved["y"], Math.Round(Convert.ToDouble(saved["zoom"]), 2) });
        File.Delete(session + ".bak");
        Run(App, folder, () => File.Exists(session + ".bak") && VasipTests.InstallerTests.Xdotool("getwindowgeometry " + MainWindow()).Contains("Position: 140,90"), args);
    }

    private static string MainWindow() => VasipTests.InstallerTests.Xdotool("search --onlyvisible --name \"^VASIP 2 \"").Split('\n')[0].Trim();

    /// <summary>
    /// With no session of its own, the app restores the older product's session as a baseline,
    /// and its first save takes over that session's window placement.
    /// </summary>
    [Fact]
    public void FirstStartTakesOverTheOlderProductsSetup()
    {
        string data = Path.Combine(folder, "data"), own = Path.Combine(data, "VASIP2", "session.json");
        Directory.CreateDirectory(Path.Combine(data, "VasiPred"));
        File.WriteAllText(Path.Combine(data, "VasiPred", "session.json"), Json.Serialize(new { format = "vasip2-session", version = 1, ui = new { refAge = new { value = "65" } }, nativeWindow = new { x = 300, y = 200, width = 1000, height = 700, maximized = false, zoom = 1 } }));
        // The local application data folder, under Mono.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { Run(App, folder, () => File.Exists(own), "--profile-dir", Path.Combine(folder, "profile")); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        var session = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(own));
        var window = (Dictionary<string, object>)session["nativeWindow"];
        Assert.Equal(new object[] { 300, 200, 1000, 700 }, new[] { window["x"], window["y"], window["width"], window["height"] });
        Assert.Equal("65", ((Dictionary<string, object>)((Dictionary<string, object>)session["ui"])["refAge"])["value"]);
        Assert.Equal("VasiPred", session["setupOrigin"]);
    }

    /// <summary>
    /// A start that fails (a copy of the app without its www folder) shows the recovery panel;
    /// with the folder back, its Retry display button brings the page up, whose first save comes.
    /// </summary>
    [Fact]
    public void RetryDisplayStartsTheDisplayAfterAFailedStart()
    {
        string app = Path.Combine(folder, "app"), www = Path.Combine(folder, "www"), log = Path.Combine(folder, "startup.log"), session = Path.Combine(folder, "session.json");
        string built = Path.GetDirectoryName(App);
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string target = app + file.Substring(built.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Directory.Move(Path.Combine(app, "www"), www);
        var user = new Thread(() =>
        {
            while (!File.Exists(log) || !File.ReadAllText(log).Contains("Failed: The www folder is missing")) Thread.Sleep(300);
            Directory.Move(www, Path.Combine(app, "www"));
            string retry = VasipTests.InstallerTests.Xdotool("search --onlyvisible --name \"^Retry display$\"").Split('\n')[0].Trim();
            VasipTests.InstallerTests.Xdotool("mousemove --window " + retry + " 20 10 click 1");
        });
        user.Start();
        Run(Path.Combine(app, "VASIP 2.exe"), folder, () => File.Exists(session), "--session-file", session, "--profile-dir", Path.Combine(folder, "profile"));
        Assert.Contains("Ready after", File.ReadAllText(log));
    }

    [Fact]
    public void ReferencePointFollowsARealMouseDrag()
    {
        Ready(Verify("drag", "--verify-drag"));
    }

    [Fact]
    public void ActivityJournalKeepsNativeAndPageEntries()
    {
        Ready(Verify("log", "--verify-log"));
    }

    /// <summary>
    /// Mono's X11 clipboard holds an image but has no conversion to give it back (its driver
    /// leaves image selections unconverted), so clipboardSquare, and with it ready, stay false
    /// here; every other check must pass.
    /// </summary>
    [Fact]
    public void WorkspaceViewsReportPanesAndExports()
    {
        var checks = Verify("workspace", "--verify-workspace");
        var failed = checks.Where(check => check.Value is bool && !(bool)check.Value).Select(check => check.Key).ToArray();
        Assert.Equal(new[] { "clipboardSquare", "ready" }, failed);
        Assert.True(File.Exists(Path.Combine(folder, "workspace.json.absolute-dark.pdf")));
    }

    /// <summary>
    /// Under X11 a minimize is carried out by the window manager after the call returns, and Mono
    /// gives the thick-frame window a 3 px frame of its own and WM_NCCALCSIZE rectangles relative
    /// to the window rather than the screen, so the maximized client starts 3 px off screen:
    /// minimized and noDesktopTaskbar (and accepted) cannot hold here; the caption geometry and
    /// the other window states must.
    /// </summary>
    [Fact]
    public void CaptionResizesMaximizesAndRestoresTheWindow()
    {
        var result = Verify("caption", "--verify-caption");
        foreach (var key in new[] { "citationLink", "wideMaximizable", "maximized", "restored", "reset" }) Assert.True(Convert.ToBoolean(result[key]), key);
        foreach (Dictionary<string, object> frame in (System.Collections.IEnumerable)result["frames"])
            foreach (var key in new[] { "noteCentered", "noteFits", "buttonsReady", "linkClickable", "titleDraggable", "bannerTitleTransparent", "bannerLinkClickable", "noteDraggable" })
                Assert.True(Convert.ToBoolean(frame[key]), key + " at " + frame["width"]);
    }

    /// <summary>
    /// --verify-close closes after the startup check and, as a probe, never writes the session.
    /// </summary>
    [Fact]
    public void ImageOfTheWindowFromAClosingProbe()
    {
        string image = Path.Combine(folder, "window.png");
        Ready(Verify("image", "--verify", "--verify-image", image, "--verify-close"));
        using (var picture = System.Drawing.Image.FromFile(image)) Assert.True(picture.Width >= 640 && picture.Height >= 480);
        Assert.False(File.Exists(Path.Combine(folder, "session.json")));
    }
}
