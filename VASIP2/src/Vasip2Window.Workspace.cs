using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Vasip2Window : Form
{
    /// <summary>
    /// The display profile: --profile-dir when given, otherwise the per-user profile in the app's
    /// data folder.
    /// </summary>
    private string ProfileDirectory { get { return profileFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VASIP2", "WebView2"); } }

    /// <summary>
    /// Runs one workspace command through the page's native bridge. The answer is the script's
    /// JSON result, or null when the page has no bridge (the guide) or the command returns nothing.
    /// </summary>
    private async Task<string> WorkspaceCommand(string target, string command, string argumentJson = null)
    {
        if (view.CoreWebView2 == null) return null;
        string result = await Script("window.vasip2Native?window.vasip2Native.command(" + json.Serialize(command) + "," + (argumentJson ?? "null") + "," + json.Serialize(target) + "):null", 5000);
        return result == "null" ? null : result;
    }

    private async Task RefreshSessionFromView()
    {
        if (view.CoreWebView2 == null || view.Source == null || view.Source.AbsoluteUri != Home) return;
        var session = json.Deserialize<Dictionary<string, object>>(await Script("VasiSession.capture()", 5000));
        // The window state saved with the previous session is kept until the next save replaces it.
        if (lastSession != null && lastSession.ContainsKey("nativeWindow")) session["nativeWindow"] = lastSession["nativeWindow"];
        lastSession = session;
    }

    private static AppearanceResult AppearanceStateFrom(Dictionary<string, object> session)
    {
        var saved = session != null && session.ContainsKey("appearance") ? session["appearance"] as Dictionary<string, object> : null;
        Func<string, string, string> value = (key, fallback) => saved != null && saved.ContainsKey(key) && saved[key] != null ? Convert.ToString(saved[key]) : fallback;
        return new AppearanceResult { Palette = value("palette", "light"), Font = value("font", "Segoe UI"), Size = value("size", "standard"), Density = value("density", "comfortable"), Motion = value("motion", "full") };
    }

    private object ReadJsonFile(string path)
    {
        return File.Exists(path) ? json.DeserializeObject(File.ReadAllText(path)) : null;
    }

    private void CopyReportToClipboard(Dictionary<string, object> message)
    {
        string requestId = Convert.ToString(message["requestId"]);
        try
        {
            if (requestId.Length > 80) throw new InvalidDataException("Invalid report request.");
            string text = Convert.ToString(message["text"]);
            // The report's PNG data images become files beside the session, so the clipboard HTML
            // stays small and other programs can read the pictures.
            var collector = new ReportImageCollector { folder = Path.Combine(Path.GetDirectoryName(sessionFile), "report-images") };
            Directory.CreateDirectory(collector.folder);
            string html = Regex.Replace(Convert.ToString(message["html"]), "src=\"data:image/png;base64,([A-Za-z0-9+/=]+)\"", collector.SaveImage);
            var data = new DataObject();
            data.SetData(DataFormats.Html, ClipboardHtml(html));
            data.SetData(DataFormats.UnicodeText, text);
            Clipboard.SetDataObject(data, true);
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "copy-report-result", requestId, ok = true, images = collector.imageCount }));
            status.Text = "Report copied to clipboard";
        }
        catch (Exception ex)
        {
            status.Text = "Copy report failed: " + ex.Message;
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "copy-report-result", requestId, error = ex.Message }));
        }
    }

    /// <summary>
    /// The clipboard's HTML format: a header of byte offsets (UTF-8) before the fragment.
    /// </summary>
    private static string ClipboardHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        string start = "<html><body><!--StartFragment-->", end = "<!--EndFragment--></body></html>";
        int headerLength = string.Format(header, 0, 0, 0, 0).Length, fragmentStart = headerLength + Encoding.UTF8.GetByteCount(start);
        int fragmentEnd = fragmentStart + Encoding.UTF8.GetByteCount(fragment);
        return string.Format(header, headerLength, fragmentEnd + Encoding.UTF8.GetByteCount(end), fragmentStart, fragmentEnd) + start + fragment + end;
    }

    private async Task VerifyActivity()
    {
        // One entry from each side: the native journal writer and the page's audit batches.
        string label = MenuText(MainMenuStrip.Items[0]) + " verification";
        AppendNativeActivity(label, new { control = "verification" });
        await Script("VasipAudit.record('Verification'," + json.Serialize(new { control = "verification" }) + ");VasipAudit.flush();", 5000);
        bool flushed = await WaitForDom("!VasipAudit.pending", 200);
        var rows = File.Exists(ActivityFile) ? File.ReadAllLines(ActivityFile).Where(HasText).Select(ParseLine).ToList() : new List<Dictionary<string, object>>();
        var checks = new Dictionary<string, object> {
            { "flushed", flushed },
            { "nativeEntry", rows.Any(row => !IsActivityManifest(row) && row.ContainsKey("details") && IsVerificationEntry(row) && Convert.ToString(row["title"]) == label) },
            { "pageEntry", rows.Any(row => IsActivityManifest(row) && Convert.ToString(row["action"]) == "Verification" && ((Dictionary<string, object>)row["parameters"]).ContainsKey("control")) },
            { "journal", ActivityFile }
        };
        checks["ready"] = checks.Values.OfType<bool>().All(value => value);
        File.WriteAllText(activityVerificationPath, json.Serialize(checks));
    }

    private async Task VerifyDeviationView(Dictionary<string, object> checks)
    {
        await Script("window.__deviationOriginal=VasiSession.capture()", 5000);
        // Each unit is drawn in the deviations view and read back from the live chart.
        string result = await Script("(() => {const $=id=>document.getElementById(id),show=units=>{$('graphMode').value='deviations';$('errorUnits').value=units;$('graphMode').dispatchEvent(new Event('change',{bubbles:true}));const svg=$('chart').querySelector('svg'),plot=JSON.parse(svg.dataset.plot);return plot.mode==='deviations'&&plot.units===units&&svg.querySelector('[data-label=y-axis]').textContent.includes(units==='absolute'?'(m)':'(%)')&&svg.querySelectorAll('[data-envelope-sd]').length===3;};return {deviationsAbsolute:show('absolute'),deviationsRelative:show('relative')};})()", 5000);
        foreach (var entry in json.Deserialize<Dictionary<string, object>>(result)) checks[entry.Key] = entry.Value;
        await Script("window.__deviationRestored=false;VasiSession.restore(window.__deviationOriginal).then(()=>window.__deviationRestored=true)", 5000);
        checks["deviationSetupRestored"] = await WaitForDom("window.__deviationRestored===true&&JSON.parse(document.querySelector('#chart svg').dataset.plot).mode===window.__deviationOriginal.ui.graphMode.value", 100);
    }

    private static string UniquePath(string path)
    {
        string folder = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
        string candidate = path;
        for (int n = 2; File.Exists(candidate); n++) candidate = Path.Combine(folder, name + " (" + n + ")" + extension);
        return candidate;
    }
}

internal static class WebView2Guard
{
    /// <summary>
    /// A fixed-version runtime shipped in "WebView2Runtime" beside the app, else null for the
    /// installed runtime.
    /// </summary>
    internal static string FindRuntime()
    {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Runtime");
        return Directory.Exists(folder) ? folder : null;
    }
}

internal static class VasipNavigationPolicy
{
    /// <summary>
    /// Only https links on the workspace's own host are allowed.
    /// </summary>
    internal static bool Allow(string uri, string home)
    {
        Uri target, start;
        return Uri.TryCreate(uri, UriKind.Absolute, out target) && Uri.TryCreate(home, UriKind.Absolute, out start) &&
            target.Scheme == Uri.UriSchemeHttps && string.Equals(target.Host, start.Host, StringComparison.OrdinalIgnoreCase);
    }
}
