/*
 * Hosts the application's web display in a WebView2 control and connects the window menus and file
 * imports to the page script. InitializeWebView reads the saved session, creates the display
 * environment, injects startup globals, maps a virtual host onto the content folder, attaches
 * event handlers and navigates to Home. A generation counter lets a newer start abandon an older
 * one after each await. RefreshMenuState and Import only talk to the page while it shows Home.
 * Import reads the chosen files, passes them to the page's importFiles promise, waits for global
 * flags to show the result, then refreshes the menu state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form
{
    private async Task RefreshMenuState()
    {
        // Menu state comes from the page script, so nothing is queried before the control is
        // initialized or while another page is shown.
        if (view.CoreWebView2 == null || view.Source.AbsoluteUri != Home) return;
        string state = await Script("window.vasip2Native.state()", 5000);
        ApplyMenuState(json.Deserialize<Dictionary<string, object>>(state));
    }

    private async Task Import(string kind)
    {
        if (view.CoreWebView2 == null) return;
        if (view.Source.AbsoluteUri != Home)
        {
            // The requested kind is stored in pendingImport and the view returns to Home instead
            // of importing from another page.
            pendingImport = kind;
            Navigate(Home);
            return;
        }
        try
        {
            // The kind is checked before any dialog opens, so an unknown value fails without
            // prompting the user.
            if (kind != "legacy" && kind != "observations" && kind != "project") throw new ArgumentException("Unknown S-curves import.");
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = kind == "legacy" ? "Select matching DEF and LIM files together" : kind == "observations" ? "Overlay observations" : "Load curve project";
                dialog.Multiselect = kind == "legacy";
                dialog.Filter = kind == "legacy" ? "Legacy coefficients and limits|*.def;*.lim|All files|*.*" : kind == "observations" ? "Observation CSV|*.csv|All files|*.*" : "Curve project|*.json|All files|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Legacy imports need exactly two files, a DEF and a LIM. The other kinds need
                // exactly one. For example, selecting three legacy files throws here before any
                // file is read.
                if (dialog.FileNames.Length != (kind == "legacy" ? 2 : 1)) throw new InvalidDataException("Select one matching DEF and LIM file together.");
                var bundle = new List<object>();
                foreach (string path in dialog.FileNames)
                {
                    long size = new FileInfo(path).Length;
                    // The limit is 5,000,000 bytes per file and is checked before reading. One
                    // oversized file aborts the whole import before anything reaches the page.
                    if (size > 5000000) throw new InvalidDataException("Each import file must be at most 5 MB.");
                    bundle.Add(new { name = Path.GetFileName(path), size = size, text = File.ReadAllText(path) });
                }
                status.Text = "Importing…";
                // The script only starts the promise, so its outcome is parked on window globals.
                // The pending flag is set first so the wait below cannot see a false value left by
                // an earlier import. A rejection becomes {ok:false,error}, so the result is always
                // readable.
                await Script("window.__vasip2ImportPending=true;window.vasip2Native.importFiles(" + json.Serialize(kind) + "," + json.Serialize(bundle) + ").then(result=>{window.__vasip2ImportResult=result;window.__vasip2ImportPending=false;},error=>{window.__vasip2ImportResult={ok:false,error:error.message};window.__vasip2ImportPending=false;})", 5000);
                // A flag that never turns false within WaitForDom's limit is treated as a failed
                // import.
                if (!await WaitForDom("window.__vasip2ImportPending===false", 600)) throw new InvalidDataException("Import did not finish.");
                Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await Script("window.__vasip2ImportResult", 5000));
                status.Text = Convert.ToBoolean(result["ok"]) ? "Imported — changes saved automatically" : Convert.ToString(result["error"]);
                await RefreshMenuState();
            }
        }
        catch (Exception ex)
        {
            // Dialog, file, script and timeout errors all end up in the status text instead of
            // escaping the async call.
            status.Text = "Import failed: " + ex.Message;
        }
    }

    private async Task InitializeWebView()
    {
        EventHandler<CoreWebView2NavigationStartingEventArgs> started = null;
        EventHandler<CoreWebView2NewWindowRequestedEventArgs> opened = null;
        EventHandler<CoreWebView2ProcessFailedEventArgs> failed = null;
        // Each start increments the counter. For example, if a first call awaits the environment
        // and a second call raises the counter to 2, the first call resumes, sees 1 ≠ 2 and
        // returns.
        displayGeneration++;
        int generation = displayGeneration;
        WebView2 targetView = view;
        startupFailed = false;
        startupClock.Restart();
        LogStartup("Starting display");
        startupTimer.Start();
        try
        {
            if (lastSession == null)
            {
                // The session is read on a worker thread and only when none is loaded yet.
                await Deadline(Task.Run((Action)ReadInitialSession), 8000, "Reading saved session");
            }
            if (IsDisposed || generation != displayGeneration) return;
            LogStartup("Saved session read");
            if (!startMinimized) RestoreNativeWindow();
            if (!File.Exists(Path.Combine(contentRoot, "app", "VASIP-2.html"))) throw new FileNotFoundException("The www folder is missing. Extract the entire desktop ZIP before opening VASIP 2.exe.");
            CoreWebView2Environment environment = await Deadline(CoreWebView2Environment.CreateAsync(userDataFolder: ProfileDirectory), 12000, "Creating display environment");
            if (IsDisposed || generation != displayGeneration) return;
            LogStartup("Display environment ready");
            await Deadline(targetView.EnsureCoreWebView2Async(environment), 12000, "Initializing display");
            if (IsDisposed || generation != displayGeneration) return;
            LogStartup("Display initialized");
            // The appearance is null when there is no session or no appearance key, and it is
            // serialized to the page as null.
            object initialAppearance = lastSession != null && lastSession.ContainsKey("appearance") ? lastSession["appearance"] : null;
            // When frames are paused, requestAnimationFrame becomes a no-op that returns 1, so
            // animation callbacks never run.
            string frameGuard = pauseStartupFrames ? "window.requestAnimationFrame=function(){return 1;};window.cancelAnimationFrame=function(){};" : "";
            // This script runs on every new document before page scripts, so the host globals
            // exist from the start.
            await Deadline(view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.vasiDesktopHost = true; window.vasiSessionDisabled = " + (sessionEnabled ? "false" : "true") + ";window.vasipAppearanceInitial=" + json.Serialize(initialAppearance) + ";" + frameGuard), 5000, "Preparing display bridge");
            if (IsDisposed || generation != displayGeneration) return;
            view.CoreWebView2.SetVirtualHostNameToFolderMapping("vasip2.local", contentRoot, CoreWebView2HostResourceAccessKind.DenyCors);
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.DownloadStarting += DownloadStarting;
            view.CoreWebView2.WebMessageReceived += NativeMessage;
            view.CoreWebView2.NavigationStarting += started ?? (started = NavigationStarting);
            view.CoreWebView2.NewWindowRequested += opened ?? (opened = NewWindowRequested);
            view.CoreWebView2.ProcessFailed += failed ?? (failed = ProcessFailed);
            // The handlers are attached before Navigate, so the first navigation's events are
            // caught.
            view.CoreWebView2.NavigationCompleted += Loaded;
            LogStartup("Navigating to S-curves");
            view.CoreWebView2.Navigate(Home);
        }
        catch (Exception ex)
        {
            // Errors are reported only for the current start on a live form, so a superseded start
            // stays silent.
            if (!IsDisposed && generation == displayGeneration) Fail(ex.Message + "\n\nThis application requires the Microsoft Edge WebView2 Runtime and .NET Framework 4.8.");
        }
    }
}
