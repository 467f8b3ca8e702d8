using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form
{
    /// <summary>
    /// Answers a page request to put the graph on the clipboard, replying with a copy-graph-result
    /// message in both the success and the failure case so the page can match the reply by
    /// requestId.
    /// </summary>
    private void CopyGraphToClipboard(Dictionary<string, object> message)
    {
        string requestId = Convert.ToString(message["requestId"]);
        try
        {
            LogStartup("Copy graph requested");
            string image = Convert.ToString(message["image"]);
            // The data-URL prefix is 22 characters long, which is the offset used below to cut off
            // the base64 payload. The 16,000,000-character cap and the 80-character requestId cap
            // are checked before any decoding.
            if (requestId.Length > 80 || !image.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || image.Length > 16000000)
            {
                throw new InvalidDataException("Invalid clipboard image.");
            }
            byte[] bytes = Convert.FromBase64String(image.Substring(22));
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                using (Image picture = Image.FromStream(stream))
                {
                    // Besides the prefix, the decoded bytes must really be a PNG of exactly 1600
                    // by 1600 pixels; anything else is reported to the page as an error.
                    if (picture.Width != 1600 || picture.Height != 1600 || picture.RawFormat.Guid != ImageFormat.Png.Guid)
                    {
                        throw new InvalidDataException("The clipboard image must be the square inner graph.");
                    }
                    // The image is copied into a new Bitmap so the clipboard does not depend on the stream, which is
                    // disposed at the end of this block. The copy is not disposed: a clipboard that keeps a reference
                    // rather than the pixels (Mono's) reads it later.
                    Clipboard.SetImage(new Bitmap(picture));
                    // Success is posted from inside the using block because the reply reads the
                    // width and height from the image before it is disposed.
                    view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "copy-graph-result", requestId = requestId, width = picture.Width, height = picture.Height }));
                }
            }
            status.Text = "Graph copied to clipboard";
            LogStartup("Graph copied to clipboard");
        }
        catch (Exception ex)
        {
            LogStartup("Copy graph failed: " + ex.Message);
            status.Text = "Copy graph failed: " + ex.Message;
            // The error reply carries the exception message instead of width and height, so the
            // page sees either a size or an error.
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "copy-graph-result", requestId = requestId, error = ex.Message }));
        }
    }

    internal Task OpenCitation()
    {
        return ClickControl("cite");
    }

    /// <summary>
    /// Sends message 132 to the form's own window with the screen point packed into one integer and
    /// returns the raw result. The Y coordinate goes in the high 16 bits and X in the low 16, so
    /// screen point (100, 200) becomes 200 &lt;&lt; 16 | 100 = 13107300. The ushort casts keep a
    /// negative X in the low word: for example, -5 becomes 65531.
    /// </summary>
    private int CaptionHit(Point client)
    {
        Point screen = PointToScreen(client);
        int position = (ushort)screen.Y << 16 | (ushort)screen.X;
        return SendMessage(Handle, 132, IntPtr.Zero, (IntPtr)position).ToInt32();
    }

    /// <summary>
    /// Collects the caption banner's layout and the hit-test results at chosen points into one
    /// anonymous object. RefreshGeometry is called first so the bounds read below are current.
    /// </summary>
    private object CaptionGeometry()
    {
        copyrightBanner.RefreshGeometry();
        Rectangle title = copyrightBanner.TitleBounds;
        Rectangle note = copyrightBanner.NoteBounds;
        Rectangle link = copyrightBanner.LinkBounds;
        Rectangle buttons = copyrightBanner.ButtonBounds;
        // Probes the middle of each third of the button area. For a button area 138 pixels wide,
        // the offsets from its left edge are 23, 69 and 115.
        int[] buttonHits = Enumerable.Range(0, 3).Select(i => CaptionHit(new Point(buttons.Left + (int)((i + 0.5) * buttons.Width / 3d), copyrightBanner.Height / 2))).ToArray();
        Point titleCenter = new Point((title.Left + title.Right) / 2, copyrightBanner.Height / 2);
        Point linkCenter = new Point((link.Left + link.Right) / 2, copyrightBanner.Height / 2);
        // Same packing as CaptionHit, but the message goes to the banner's own handle, so the
        // banner's answer can be compared with the form's answer at the same point.
        Func<Point, int> bannerHit = point =>
        {
            Point screen = copyrightBanner.PointToScreen(point);
            int position = (ushort)screen.Y << 16 | (ushort)screen.X;
            return SendMessage(copyrightBanner.Handle, 132, IntPtr.Zero, (IntPtr)position).ToInt32();
        };
        // The note counts as draggable either when it is no wider than the link or when the form's
        // hit test at its left edge returns 2.
        bool noteDraggable = note.Width <= link.Width || CaptionHit(new Point(note.Left, copyrightBanner.Height / 2)) == 2;
        // noteCentered compares doubled centres, so a one-pixel tolerance there means half a pixel
        // of centre offset. For example, a note spanning 300 to 500 sits centred between a title
        // ending at 200 and buttons starting at 600, since both sums are 800. buttonsReady
        // requires the banner's own flag and a result of 1 for all three button probes.
        return new
        {
            width = Width,
            windowState = WindowState.ToString(),
            titleRight = title.Right,
            buttonsLeft = buttons.Left,
            noteLeft = note.Left,
            noteRight = note.Right,
            noteCenter = (note.Left + note.Right) / 2d,
            gapCenter = (title.Right + buttons.Left) / 2d,
            captionHeight = copyrightBanner.Height,
            menuTop = MainMenuStrip.Top,
            noteCentered = Math.Abs(note.Left + note.Right - (title.Right + buttons.Left)) <= 1,
            noteFits = title.Right <= note.Left && !(note.Right > buttons.Left),
            buttonsReady = copyrightBanner.ButtonsReady && buttonHits.SequenceEqual(new int[] { 1, 1, 1 }),
            buttonHits = buttonHits,
            linkClickable = CaptionHit(linkCenter) == 1,
            titleDraggable = CaptionHit(titleCenter) == 2,
            bannerTitleTransparent = bannerHit(titleCenter) == -1,
            bannerLinkClickable = bannerHit(linkCenter) == 1,
            noteDraggable = noteDraggable
        };
    }

    /// <summary>
    /// Takes a deferral so the download waits while the save dialog runs later on the UI thread.
    /// Setting Handled suppresses WebView2's own download UI.
    /// </summary>
    private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        CoreWebView2Deferral deferral = e.GetDeferral();
        e.Handled = true;
        BeginInvoke(new Action(() =>
        {
            try
            {
                try
                {
                    using (SaveFileDialog dialog = new SaveFileDialog())
                    {
                        dialog.Title = "Save VASIP 2 export";
                        dialog.FileName = Path.GetFileName(e.ResultFilePath);
                        string extension = Path.GetExtension(dialog.FileName).TrimStart('.');
                        dialog.DefaultExt = extension;
                        // For a suggested name such as graph.png the filter becomes "PNG
                        // files|*.png|All files|*.*"; a name with no extension gets only the
                        // all-files entry.
                        dialog.Filter = extension.Length > 0 ? extension.ToUpperInvariant() + " files|*." + extension + "|All files|*.*" : "All files|*.*";
                        dialog.OverwritePrompt = true;
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            e.Cancel = true;
                            AppendNativeActivity("Export canceled", null);
                            return;
                        }
                        e.ResultFilePath = dialog.FileName;
                        AppendNativeActivity("Export destination", new { path = dialog.FileName });
                        status.Text = "Saving " + Path.GetFileName(dialog.FileName) + "…";
                        // This progress handler is attached only after the user has picked a
                        // destination. It reports completion or interruption and ignores other
                        // states.
                        e.DownloadOperation.StateChanged += (object operation, object args) =>
                        {
                            if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                            {
                                status.Text = "Saved " + Path.GetFileName(e.ResultFilePath);
                                AppendNativeActivity("Export completed", new { path = e.ResultFilePath });
                                return;
                            }
                            if (e.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                            {
                                status.Text = "Export interrupted: " + e.DownloadOperation.InterruptReason;
                                AppendNativeActivity("Export interrupted", new { reason = e.DownloadOperation.InterruptReason.ToString() });
                            }
                        };
                    }
                }
                catch (Exception ex)
                {
                    e.Cancel = true;
                    status.Text = "Could not save: " + ex.Message;
                }
            }
            finally
            {
                // Completing the deferral in finally lets the download continue or cancel even
                // when the dialog or the setup above throws.
                deferral.Complete();
            }
        }));
    }

    /// <summary>
    /// Only absolute http and https URIs are opened. Because &amp;&amp; binds tighter than ||, the
    /// guard reads: not parseable, or neither of the two schemes. Anything else returns silently.
    /// </summary>
    private void OpenExternal(string uriText)
    {
        Uri uri;
        if (!Uri.TryCreate(uriText, UriKind.Absolute, out uri) || uri.Scheme != "https" && uri.Scheme != "http")
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            status.Text = "Could not open link: " + ex.Message;
        }
    }

    /// <summary>
    /// The startupFailed check means only the first call does anything. verified is cleared and
    /// displayGeneration is bumped before the outcome is reported.
    /// </summary>
    private void Fail(string message)
    {
        if (startupFailed || IsDisposed)
        {
            return;
        }
        startupFailed = true;
        displayGeneration++;
        verified = false;
        startupTimer.Stop();
        status.Text = "Could not start VASIP 2 — saved session retained";
        LogStartup("Failed: " + message.Replace(Environment.NewLine, " "));
        // The first non-null path is chosen in this fixed order. When one is set, the failure is
        // written there as JSON and the window closes instead of showing the recovery panel.
        string resultPath = workspaceVerificationPath ?? lifecyclePath ?? dragVerificationPath ?? sessionVerificationPath ?? verificationPath;
        if (resultPath != null)
        {
            File.WriteAllText(resultPath, json.Serialize(new { ok = false, error = message }));
            closingSession = true;
            Close();
            return;
        }
        view.Visible = false;
        recoveryPanel = new Panel { Dock = DockStyle.Fill, BackColor = BackColor, Padding = new Padding(28) };
        FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        // The label wraps at the client width minus 80 pixels, but never at less than 400, so a
        // very narrow window still gets readable lines.
        Label text = new Label { AutoSize = true, MaximumSize = new Size(Math.Max(400, ClientSize.Width - 80), 0), Text = "VASIP 2 could not finish starting.\n\n" + message + "\n\nYour saved project and session have not been reset. Startup details are in " + startupLog };
        Button retry = new Button { AutoSize = true, Text = "Retry display", Font = interfaceFont };
        retry.Click += async delegate { await RetryReadyDisplayAsync(); };
        layout.Controls.Add(text);
        layout.Controls.Add(retry);
        recoveryPanel.Controls.Add(layout);
        Controls.Add(recoveryPanel);
        // Index 0 puts the panel at the front of the z-order, above the hidden view and the other
        // docked controls.
        Controls.SetChildIndex(recoveryPanel, 0);
    }

    /// <summary>
    /// Runs the full chain of shell checks with the view hidden. A failure at any step goes to
    /// Fail, which ends the run.
    /// </summary>
    private async void VerifyShellClicked(object sender, EventArgs e)
    {
        try
        {
            await VerifyActivity();
            view.Visible = false;
            await Task.Delay(120);
            // The same checks run again when the view becomes visible, so they cover both the hidden and the
            // shown state. The handler removes itself then, so each click runs them once.
            EventHandler shown = null;
            shown = async (object sender, EventArgs eventArgs) =>
            {
                try
                {
                    if (view.Visible)
                    {
                        view.VisibleChanged -= shown;
                        await VerifyCaption();
                        await VerifyDeviationView(new Dictionary<string, object>());
                        await VerifyGraphExports(new Dictionary<string, object>());
                        await VerifySession();
                        await VerifyPaneReport(new Dictionary<string, object>());
                        if (dragVerificationPath != null)
                        {
                            await VerifyReferenceDrag();
                        }
                        else
                        {
                            await VerifyWorkspace();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Fail("Shell verification failed: " + (ex.Message ?? ""));
                }
            };
            view.VisibleChanged += shown;
            // Clicking the credits control happens before the hidden-state checks.
            // dragVerificationPath decides whether the reference-drag check or the workspace check
            // ends the chain.
            await ClickControl("credits");
            await VerifyCaption();
            await VerifyDeviationView(new Dictionary<string, object>());
            await VerifyGraphExports(new Dictionary<string, object>());
            await VerifySession();
            await VerifyPaneReport(new Dictionary<string, object>());
            if (dragVerificationPath != null)
            {
                await VerifyReferenceDrag();
            }
            else
            {
                await VerifyWorkspace();
            }
        }
        catch (Exception ex)
        {
            Fail("Shell verification failed: " + (ex.Message ?? ""));
        }
    }

    private void ExitClicked(object sender, EventArgs e)
    {
        Close();
    }

    private void HomeClicked(object sender, EventArgs e)
    {
        Navigate(Home);
    }

    /// <summary>
    /// Does nothing unless verified is set. A cancelled dialog returns without changing the status.
    /// </summary>
    private async void SaveProjectClicked(object sender, EventArgs e)
    {
        try
        {
            if (verified)
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save VASIP 2 session";
                    dialog.FileName = "VASIP 2 session.vasip2-session";
                    dialog.DefaultExt = "vasip2-session";
                    dialog.Filter = "VASIP 2 sessions|*.vasip2-session|All files|*.*";
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // ExecuteScriptAsync returns JSON text, so a missing key comes back as the
                    // literal "null". Any other result is a JSON-encoded string: it is first
                    // unwrapped to the stored text and then parsed as a dictionary. The script
                    // runs twice in that case.
                    object shared = json.Deserialize<Dictionary<string, object>>((await view.ExecuteScriptAsync("localStorage.getItem('vasip2_shared_v1')") == "null") ? "null" : json.Deserialize<string>(await view.ExecuteScriptAsync("localStorage.getItem('vasip2_shared_v1')")));
                    // The native section holds the three JSON files from the session file's
                    // directory only when sessions are enabled. Otherwise it is an empty object,
                    // so the key is always present.
                    string project = json.Serialize(new { schema = 1, shared, application = new Dictionary<string, string>
                        {
                            {
                                "application",
                                "VASIP 2"
                            },
                            {
                                "version",
                                "2.0.21"
                            }
                        }, native = sessionEnabled ? new Dictionary<string, object>
                        {
                            {
                                "stepOne",
                                ReadJsonFile(Path.Combine(Path.GetDirectoryName(sessionFile), "stepOne-payload.json"))
                            },
                            {
                                "projects",
                                ReadJsonFile(Path.Combine(Path.GetDirectoryName(sessionFile), "model-projects.json"))
                            },
                            {
                                "activity",
                                ReadJsonFile(Path.Combine(Path.GetDirectoryName(sessionFile), "activity-manifest.json"))
                            }
                        } : new Dictionary<string, object>() });
                    File.WriteAllText(dialog.FileName, project);
                    status.Text = "Saved " + Path.GetFileName(dialog.FileName);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            status.Text = "Could not save project: " + (ex.Message ?? "");
            return;
        }
    }

    private void ZoomInClicked(object sender, EventArgs e)
    {
        // Zoom steps by 0.1 and is capped at 2; for example, 1.95 becomes 2 rather than 2.05.
        view.ZoomFactor = Math.Min(2, view.ZoomFactor + 0.1);
    }

    private void ZoomOutClicked(object sender, EventArgs e)
    {
        // The lower bound is 0.6, so repeated zoom-outs from 1 stop after four steps.
        view.ZoomFactor = Math.Max(0.6, view.ZoomFactor - 0.1);
    }

    private void ResetZoomClicked(object sender, EventArgs e)
    {
        view.ZoomFactor = 1;
    }

    private async void CopyGraphClicked(object sender, EventArgs e)
    {
        try
        {
            await ClickControl("save-graph");
        }
        catch (Exception ex)
        {
            status.Text = "Could not copy graph: " + (ex.Message ?? "");
        }
    }

    private async void CopyReportClicked(object sender, EventArgs e)
    {
        try
        {
            await ClickControl("report");
        }
        catch (Exception ex)
        {
            status.Text = "Could not copy report: " + (ex.Message ?? "");
        }
    }

    private async void PrintGraphClicked(object sender, EventArgs e)
    {
        try
        {
            await PrintGraph(null);
        }
        catch (Exception ex)
        {
            status.Text = "Could not print graph: " + (ex.Message ?? "");
        }
    }

    private void ExportActivityClicked(object sender, EventArgs e)
    {
        try
        {
            ExportActivity();
        }
        catch (Exception ex)
        {
            status.Text = "Could not export activity: " + (ex.Message ?? "");
        }
    }

    private void GuideClicked(object sender, EventArgs e)
    {
        Navigate("https://vasip2.local/app/guide.html");
    }

    private void AboutClicked(object sender, EventArgs e)
    {
        VasiDialogs.Show(this, "VASIP 2 · version 2.0.21\n\n" + "S-curves, site index, thinning age and conditional error envelopes, based on the S-curves workspace of VasiPred 3.0.19.\n\n" + "Drag the reference point to update predictions. Only global parameters vary; the entered measurement error stays fixed at every level.\n\n" + "The initial S-curves setup is transferred from VasiPred when available. Your VASIP 2 session is then saved independently. Save project creates a named copy.", "About VASIP 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The timer stops itself on the first tick, so it fires once per Start. It fails only if the
    /// display has not reached verified by then.
    /// </summary>
    private void StartupTimerTick(object sender, EventArgs e)
    {
        startupTimer.Stop();
        if (!verified)
        {
            Fail("The desktop engine did not finish loading within 45 seconds.");
        }
    }

    /// <summary>
    /// Without a verificationPath, ok is true and no file is written. With one, ok reflects whether
    /// the page hook returned a non-null result, and a null result is recorded as 0.
    /// </summary>
    private async void RunActionVerification(object sender, EventArgs e)
    {
        try
        {
            object actions = (verificationPath != null) ? json.DeserializeObject(await view.ExecuteScriptAsync("window.__vasip2VerifyActions()")) : null;
            bool ok = (actions != null) || verificationPath == null;
            if (verificationPath != null)
            {
                File.WriteAllText(verificationPath, json.Serialize(new { ok, actions = (actions != null) ? actions : 0 }));
            }
            status.Text = "Ready";
        }
        catch (Exception ex)
        {
            status.Text = "Verification could not run: " + (ex.Message ?? "");
        }
    }

    private void WindowShown(object sender, EventArgs e)
    {
        if (startMinimized)
        {
            WindowState = FormWindowState.Minimized;
        }
    }

    /// <summary>
    /// Releases the timer, the view and the shared font once the window has closed, after which the
    /// handlers above must not run.
    /// </summary>
    private void WindowClosed(object sender, FormClosedEventArgs e)
    {
        startupTimer.Dispose();
        view.Dispose();
        interfaceFont.Dispose();
    }

    /// <summary>
    /// Only https navigation to vasip2.local stays in the view. Every other navigation is cancelled
    /// and, if the user started it, is passed to OpenExternal.
    /// </summary>
    private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri uri) && uri.Scheme == "https" && uri.Host == "vasip2.local")
        {
            // A user-started move away from Home in an active, verified session is cancelled and
            // reissued through Navigate instead of proceeding directly.
            if (sessionEnabled && verified && e.IsUserInitiated && view.Source.AbsoluteUri == Home && e.Uri != Home)
            {
                e.Cancel = true;
                Navigate(e.Uri);
                return;
            }
            if (e.Uri != Home)
            {
                // Any in-app page other than Home disables the export and import menus and every
                // command item.
                exportMenu.Enabled = importMenu.Enabled = false;
                foreach (ToolStripMenuItem item in commandItems)
                {
                    item.Enabled = false;
                }
            }
            return;
        }
        e.Cancel = true;
        if (e.IsUserInitiated)
        {
            OpenExternal(e.Uri);
        }
    }

    private void NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is always set, so the view never opens its own window. Only user-initiated
        // requests reach OpenExternal.
        e.Handled = true;
        if (e.IsUserInitiated)
        {
            OpenExternal(e.Uri);
        }
    }

    private void ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        LogStartup("Display process failed: " + e.ProcessFailedKind);
        verified = false;
        // Because of short-circuiting, recoveryAttempts is incremented only for a render process
        // exit. Only the first such exit gets a reload with the startup timer restarted. Later
        // exits and every other failure kind go to Fail.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited && recoveryAttempts++ == 0)
        {
            status.Text = "Recovering display…";
            startupTimer.Start();
            view.Reload();
        }
        else
        {
            Fail("The display engine stopped. Your saved session has been retained. Retry the display or reopen VASIP 2.");
        }
    }

    private static string MenuText(ToolStripItem item)
    {
        // Strips mnemonic ampersands, so "&Save" becomes "Save"; a doubled "&&" is removed
        // entirely as well.
        return item.Text.Replace("&", "");
    }

    private static bool HasText(string line)
    {
        return !string.IsNullOrWhiteSpace(line);
    }

    private Dictionary<string, object> ParseLine(string line)
    {
        return json.Deserialize<Dictionary<string, object>>(line);
    }

    /// <summary>
    /// Expects every row to carry a details dictionary. The row matches only when its control value
    /// is exactly "verification".
    /// </summary>
    private static bool IsVerificationEntry(Dictionary<string, object> row)
    {
        Dictionary<string, object> details = (Dictionary<string, object>)row["details"];
        return details.ContainsKey("control") && Convert.ToString(details["control"]) == "verification";
    }

    /// <summary>
    /// The parameters and time keys are checked first. When both are present, the format value must
    /// equal "vasip2-activity".
    /// </summary>
    private static bool IsActivityManifest(Dictionary<string, object> row)
    {
        return row.ContainsKey("parameters") && row.ContainsKey("time") && Convert.ToString(row["format"]) == "vasip2-activity";
    }
}
