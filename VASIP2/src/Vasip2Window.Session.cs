/*
 * Runs the window side of a page hosted in WebView2. It draws a custom caption band, turns mouse
 * input on that band into clicks and drags, keeps a size-capped startup log, and puts timeouts
 * around page scripts. Initialize sets up the browser, attaches handlers and navigates to Home.
 * After the page has loaded and been checked, NativeMessage routes each page request to a handler:
 * loading or saving the session, appending to or reading the activity log, appearance, menu state,
 * or clipboard work. The fields lastSession, baselineSession, verified and sessionEnabled are
 * shared between these paths. ReadInitialSession must fill lastSession before the page asks for it
 * with "session-load".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form
{
    /// <summary>
    /// Once the handle exists, the frame is set up first. Then SetWindowPos is called with only
    /// SWP_FRAMECHANGED in effect, because the move, size, z-order and activation flags all tell it
    /// to leave those unchanged. This makes Windows recompute the non-client frame under the new
    /// settings.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateCaptionFrame();
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
                   SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        VasipCaption.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE |
            SWP_NOZORDER |
            SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }
    /// <summary>
    /// Does nothing until both the banner and the window handle exist, so calls made earlier in
    /// construction have no effect; OnHandleCreated repeats the call once the handle is there.
    /// </summary>
    private void UpdateCaptionFrame()
    {
        if (copyrightBanner == null || !IsHandleCreated) return;
        copyrightBanner.RefreshGeometry();
        // The title band is custom-painted below.
        var margin = new VasipCaption.Margins
        { Left = 0, Right = 0, Top = 0, Bottom = 0 };
        // All four margins are zero, so no part of the client area is extended into the DWM frame,
        // and OnPaint draws the band itself.
        VasipCaption.DwmExtendFrameIntoClientArea(Handle, ref margin);
        // Only the strip as tall as the banner is invalidated, so a geometry refresh repaints the
        // band and not the whole client area.
        Invalidate(new Rectangle(0, 0, ClientSize.Width,
                                 copyrightBanner.Height));
    }
    /// <summary>
    /// The band always starts at the top-left of the client area and spans the full client width.
    /// Its height follows the banner's current Height.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (copyrightBanner != null)
        {
            using (var bannerBrush = new SolidBrush(VasipCaption.BannerColor))
                e.Graphics.FillRectangle(bannerBrush, 0, 0,
                                         ClientSize.Width,
                                         copyrightBanner.Height);
        }
    }
    /// <summary>
    /// Mouse coordinates are converted from form client coordinates to banner coordinates by
    /// subtracting the banner's Left and Top. The two branches below then decide whether the
    /// release counts as a caption click.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (copyrightBanner == null) return;
        var point = new Point(e.X - copyrightBanner.Left,
                              e.Y - copyrightBanner.Top);
        // A pending press on the maximized caption is still set only if OnMouseMove never passed
        // the drag threshold and capture was never lost. So a left release here counts as a click
        // at that point, without the ButtonBounds test used below.
        if (maximizedCaptionPressed)
        {
            maximizedCaptionPressed = false; Capture = false;
            if (e.Button == MouseButtons.Left)
                copyrightBanner.ClickCaptionPoint(point);
            return;
        }
        // Outside a pending maximized press, only a left-button release inside the banner's button
        // area is passed on as a click.
        if (e.Button == MouseButtons.Left &&
            copyrightBanner.ButtonBounds.Contains(point))
            copyrightBanner.ClickCaptionPoint(point);
    }
    /// <summary>
    /// Only presses inside the banner's bounds, given in form client coordinates, are passed on.
    /// They go with banner-relative coordinates and whichever button was pressed.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (copyrightBanner != null &&
            copyrightBanner.Bounds.Contains(e.Location))
            copyrightBanner.BeginCaptionPointer(
                new Point(e.X - copyrightBanner.Left,
                          e.Y - copyrightBanner.Top), e.Button);
    }
    /// <summary>
    /// When capture is lost, for example to another window, a pending maximized press is cancelled,
    /// so a later move cannot start a restore-drag.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (!Capture) maximizedCaptionPressed = false;
    }
    /// <summary>
    /// Turns a left drag that began on the maximized caption into a restore followed by a system
    /// move. Small jitters are ignored: with a DragSize of 4×4, moves under 2 pixels on both axes
    /// return early. maximizedCaptionStart is compared with a screen point, so it is held in screen
    /// coordinates.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!maximizedCaptionPressed ||
            e.Button != MouseButtons.Left) return;
        Point screen = PointToScreen(e.Location);
        Size drag = SystemInformation.DragSize;
        if (Math.Abs(screen.X - maximizedCaptionStart.X) < drag.Width / 2 &&
            Math.Abs(screen.Y - maximizedCaptionStart.Y) < drag.Height / 2)
            return;
        // RestoreBounds gives the size the window will take in the normal state. It is read before
        // WindowState changes.
        Rectangle restored = RestoreBounds;
        maximizedCaptionPressed = false;
        // The flag is cleared and the form's capture released before the drag is handed to the
        // system's move loop.
        VasipCaption.ReleaseCapture();
        WindowState = FormWindowState.Normal;
        // Keeps the cursor at the same relative spot on the restored window. For example, with a
        // restored width of 1000, a fraction of 0.3 and a cursor at screen X 1500, the left edge
        // goes to 1500 − 300 = 1200. Vertically, the cursor keeps maximizedCaptionOffsetY pixels
        // below the top edge.
        Bounds = new Rectangle(
            screen.X - (int)Math.Round(restored.Width * maximizedCaptionFraction),
            screen.Y - maximizedCaptionOffsetY,
            restored.Width,
            restored.Height);
        // Packs the screen point into an lParam, with X in the low word and Y in the high word.
        // The ushort casts keep negative coordinates on monitors to the left of or above the
        // primary as 16-bit two's complement: X = −10 becomes 0xFFF6 in the low word.
        int point = ((ushort)screen.Y << 16) | (ushort)screen.X;
        const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        // Sending a caption button-down with the cursor's screen point makes Windows continue the
        // drag as a normal window move.
        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, (IntPtr)point);
    }
    /// <summary>
    /// Walks the menu tree depth-first, so nested drop-downs are hidden before their parents. It
    /// returns true if any drop-down anywhere in the tree was visible, and false for an empty
    /// collection.
    /// </summary>
    private bool CloseNativeMenus(ToolStripItemCollection items)
    {
        bool closed = false;
        foreach (ToolStripItem item in items)
        {
            var menu = item as ToolStripDropDownItem;
            if (menu == null) continue;
            closed |= CloseNativeMenus(menu.DropDownItems);
            if (menu.DropDown.Visible)
            {
                menu.HideDropDown();
                closed = true;
            }
        }
        return closed;
    }
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // A focused WebView2 child receives Esc before this form's keyboard
        // processing, so dismiss the native File/Edit popup explicitly.
        if (keyData == Keys.Escape && MainMenuStrip != null &&
            CloseNativeMenus(MainMenuStrip.Items))
            return true;
        // Any other key, or Esc when no menu was open, goes through normal command-key processing.
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Appends one line per stage: a UTC ISO 8601 timestamp, the process id, a fixed version string
    /// and the stage text. Every failure is swallowed, so logging can never interrupt startup or
    /// the caption paths that call it.
    /// </summary>
    private void LogStartup(string stage)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(startupLog));
            // The cap is 500 × 1024 = 512,000 bytes. A larger log is first copied over any
            // existing ".previous" file.
            if (File.Exists(startupLog) && new FileInfo(startupLog).Length > 500 * 1024)
                File.Copy(startupLog, startupLog + ".previous", true);
            // Truncation comes only after the copy has succeeded. If the copy throws, control goes
            // to the catch, so the log is neither emptied nor appended for this stage.
            if (File.Exists(startupLog) &&
                new FileInfo(startupLog).Length > 500 * 1024)
                File.WriteAllText(startupLog, string.Empty);
            File.AppendAllText(startupLog,
                DateTime.UtcNow.ToString("o") + " pid=" +
                Process.GetCurrentProcess().Id + " version=2.0.21 " +
                stage + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Caption input details go to the startup log only.
    /// </summary>
    internal void CaptionInput(string detail)
    {
        LogStartup(detail);
    }

    /// <summary>
    /// Index 0 minimizes, index 2 closes, and any other index toggles between maximized and normal.
    /// The activity label is worked out from the state before the change, so a maximized window
    /// records "Restore". The log lines before and after show the state change.
    /// </summary>
    internal void CaptionCommand(int index, int command)
    {
        LogStartup("Caption " + index + " from " + WindowState);
        AppendNativeActivity("Window " + (index == 0 ? "Minimize" :
            index == 2 ? "Close" :
            WindowState == FormWindowState.Maximized ? "Restore" : "Maximize"));
        if (index == 2)
            Close();
        else
            WindowState = index == 0 ? FormWindowState.Minimized :
                WindowState == FormWindowState.Maximized ?
                FormWindowState.Normal : FormWindowState.Maximized;
        LogStartup("Caption state " + WindowState);
    }

    /// <summary>
    /// Races the task against a timer. If the timer finishes first, a TimeoutException naming the
    /// stage is thrown, but the task is not cancelled and keeps running. Otherwise the task is
    /// awaited again, so its result or exception comes through unchanged.
    /// </summary>
    private async Task<T> Deadline<T>(Task<T> task, int milliseconds, string stage)
    {
        if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
            throw new TimeoutException(stage + " timed out.");
        return await task;
    }
    /// <summary>
    /// Same race as above, for tasks with no result.
    /// </summary>
    private async Task Deadline(Task task, int milliseconds, string stage)
    {
        if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
            throw new TimeoutException(stage + " timed out.");
        await task;
    }
    /// <summary>
    /// Runs a page script with a default limit of 5,000 ms. A timeout reports the stage as "Display
    /// script".
    /// </summary>
    private Task<string> Script(string script, int milliseconds = 5000)
    {
        return Deadline(view.CoreWebView2.ExecuteScriptAsync(script), milliseconds,
                        "Display script");
    }

    /// <summary>
    /// Reads the saved session only when sessions are on. Files over 5,000,000 bytes are rejected
    /// before being read. Any read or parse failure is recorded in sessionReadError and leaves
    /// lastSession as it was.
    /// </summary>
    private void ReadInitialSession()
    {
        if (sessionEnabled && File.Exists(sessionFile))
        {
            try
            {
                if (new FileInfo(sessionFile).Length > 5000000)
                    throw new InvalidDataException("The saved session exceeds 5 MB.");
                lastSession =
                    json.Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(sessionFile));
            }
            catch (Exception exception)
            {
                sessionReadError = "Previous session could not be read: " + exception.Message;
            }
        }
        // A baseline from the shared local session file is read only when sessions are on, the
        // session is not isolated and the current file read cleanly. The current session must also
        // be absent or lack "appVersion". Any failure with the baseline is ignored, and
        // baselineSession stays unset.
        if (sessionEnabled && !isolatedSession && sessionReadError == null)
        {
            // No current session yet: read the older local session as a baseline.
            if (lastSession == null || !lastSession.ContainsKey("appVersion"))
            {
                string homeSession = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "VasiPred", "session.json");
                if (File.Exists(homeSession))
                {
                    try
                    {
                        if (new FileInfo(homeSession).Length <= 5000000)
                            baselineSession =
                                json.Deserialize<Dictionary<string, object>>(
                                    File.ReadAllText(homeSession));
                    }
                    catch { }
                }
            }
        }
        // Picks up the page saved with the window placement. A missing "page" key or a
        // non-dictionary "nativeWindow" is silently ignored, and initialSessionPage stays as it
        // was.
        if (lastSession != null && lastSession.ContainsKey("nativeWindow"))
        {
            try
            {
                initialSessionPage = Convert.ToString(
                    ((Dictionary<string, object>)lastSession["nativeWindow"])["page"]);
            }
            catch { }
        }
    }

    /// <summary>
    /// Uses Bounds only in the normal state. When the window is minimized or maximized it uses
    /// RestoreBounds, so the saved size is always the normal placement. With no page loaded, Home
    /// is recorded as the page.
    /// </summary>
    private object NativeWindowState()
    {
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        return new
        {
            x = bounds.X,
            y = bounds.Y,
            width = bounds.Width,
            height = bounds.Height,
            maximized = WindowState == FormWindowState.Maximized,
            zoom = view.ZoomFactor,
            page = view.Source == null ? Home : view.Source.AbsoluteUri
        };
    }

    /// <summary>
    /// Saved bounds are applied only if they are at least MinimumSize, at most 12000 × 10000, and
    /// overlap the working area of some screen. Otherwise the default position stays, but the
    /// maximized state and zoom are still applied. Keys are read in order, so a missing "maximized"
    /// key skips zoom, and zoom outside 0.6–2.0 is ignored.
    /// </summary>
    private void RestoreNativeWindow()
    {
        if (!sessionEnabled || lastSession == null || !lastSession.ContainsKey("nativeWindow"))
            return;
        try
        {
            var saved = (Dictionary<string, object>)lastSession["nativeWindow"];
            var bounds = new Rectangle(Convert.ToInt32(saved["x"]),
                                       Convert.ToInt32(saved["y"]),
                                       Convert.ToInt32(saved["width"]),
                                       Convert.ToInt32(saved["height"]));
            if (bounds.Width >= MinimumSize.Width &&
                bounds.Height >= MinimumSize.Height &&
                bounds.Width <= 12000 && bounds.Height <= 10000 &&
                Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
            }
            if (Convert.ToBoolean(saved["maximized"]))
                WindowState = FormWindowState.Maximized;
            double zoom = Convert.ToDouble(saved["zoom"]);
            if (zoom >= 0.6 && zoom <= 2.0)
                view.ZoomFactor = zoom;
        }
        catch { }
    }

    /// <summary>
    /// Rejects any dictionary that lacks the "vasip2-session" marker or version 1; a missing key
    /// throws as well. The passed dictionary itself gains "nativeWindow" and "savedAtUtc".
    /// </summary>
    private void SaveSession(Dictionary<string, object> session)
    {
        if (!sessionEnabled) return;
        if (Convert.ToString(session["format"]) != "vasip2-session" ||
            Convert.ToInt32(session["version"]) != 1)
            throw new InvalidDataException("Invalid session format.");
        session["nativeWindow"] = NativeWindowState();
        session["savedAtUtc"] = DateTime.UtcNow.ToString("o");
        Directory.CreateDirectory(Path.GetDirectoryName(sessionFile));
        // The temporary name includes the process id, so two running instances never write the
        // same temporary file.
        string temporary = sessionFile + "." +
            Process.GetCurrentProcess().Id + ".tmp";
        // The file is written as UTF-8 without a byte order mark. It then replaces the live file,
        // keeping the old one as ".bak", or is simply moved into place on the first save.
        File.WriteAllText(temporary, json.Serialize(session),
                          new UTF8Encoding(false));
        if (File.Exists(sessionFile))
            File.Replace(temporary, sessionFile, sessionFile + ".bak");
        else
            File.Move(temporary, sessionFile);
        // lastSession is updated only after the file is in place. A failed write therefore leaves
        // the last successfully saved session as the current one.
        lastSession = session;
    }

    /// <summary>
    /// Does nothing unless sessions are on and the page has been verified. It makes up to three
    /// attempts 250 ms apart, each script call limited to 5 s. A timeout throws at once instead of
    /// being retried, and three blank results end in an InvalidOperationException.
    /// </summary>
    private async Task SaveCurrentSession(bool cachedFallback = false)
    {
        if (!sessionEnabled || !verified) return;
        // In cached mode the script only reads the last handed-over copy. Otherwise it first
        // starts persistSession, which hands the current session over at once; the script is not
        // async, since ExecuteScriptAsync returns a promise as "{}" without waiting for it.
        string script = cachedFallback
            ? "window.vasip2HandoverSaved ? JSON.stringify(window.vasip2HandoverSaved) : ''"
            : "(function()" +
                "{if(typeof persistSession==='function')" +
                "persistSession();return window.vasip2HandoverSaved" +
                "?JSON.stringify(window.vasip2HandoverSaved):'';})()";
        for (int attempt = 0; attempt < 3; attempt++)
        {
            string raw = await Script(script, 5000);
            // ExecuteScriptAsync returns its result as JSON, and the page's result is itself a
            // JSON string. Deserialize<string> unwraps that outer layer first, so a page with no
            // handed-over session ('' or null) is retried like a blank result.
            string text = string.IsNullOrWhiteSpace(raw) ? null : json.Deserialize<string>(raw);
            if (!string.IsNullOrWhiteSpace(text))
            {
                SaveSession(json.Deserialize<Dictionary<string, object>>(text));
                return;
            }
            await Task.Delay(250);
        }
        throw new InvalidOperationException("The session could not be saved.");
    }

    private async void SaveSessionOnClosing(object sender, FormClosingEventArgs e)
    {
        // The close is held back until the save has run, so the session keeps the window's
        // placement at this moment; a second close meanwhile waits as well. Then the window closes
        // with closingSession set, which skips saving, as after a failed start. A save that fails
        // leaves the window open with the reason, and the next close goes without saving. A hidden
        // window skips saving.
        if (!sessionEnabled || !Visible || closingSession) return;
        // The handler is async void, so WinForms goes on with the close as soon as the first await
        // yields. e.Cancel must therefore be set before any await for the close to be held back.
        e.Cancel = true;
        if (saveOnCloseRunning) return;
        saveOnCloseRunning = true;
        bool saved = false;
        try { await SaveCurrentSession(); saved = true; }
        catch (Exception exception) { status.Text = "Session not closed: " + exception.Message; }
        // closingSession is set whether or not the save succeeded. Close is called only after a
        // successful save; otherwise the status text shows the reason and the window stays open.
        closingSession = true;
        if (saved) Close();
    }

    /// <summary>
    /// Every click first records the item's title in the activity log and only then runs the
    /// action. The activity entry is written even if the action then fails.
    /// </summary>
    private ToolStripMenuItem Item(string title, Keys shortcut, EventHandler action)
    {
        var item = new ToolStripMenuItem(title) { ShortcutKeys = shortcut };
        item.Click += (sender, e) => { AppendNativeActivity(title); action(sender, e); };
        return item;
    }

    /// <summary>
    /// The click finds the page element whose id is the control name and clicks it. The script
    /// throws when that element is missing or disabled, and that error, or a 5-second timeout, ends
    /// up in the status text. The control name is stored in Tag and the item added to commandItems,
    /// so ApplyMenuState can enable it by name.
    /// </summary>
    private ToolStripMenuItem CommandItem(string title, string control,
        Keys shortcut = Keys.None)
    {
        var item = Item(title, shortcut, async (sender, e) =>
        {
            try { await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync("(function(){var e=document.getElementById('" + control + "');if(!e||e.disabled)throw new Error('" + control + " is not available.');e.click();return 'ok';})()"), 5000, control); }
            catch (Exception exception) { status.Text = control + " failed: " + exception.Message; }
        });
        item.Tag = control;
        commandItems.Add(item);
        return item;
    }
    /// <summary>
    /// Commands are enabled only when the page is verified and the view shows Home. Three commands
    /// also depend on a flag from the page: exportSvg on canSvg, exportCsv on canCsv, saveProject
    /// on canSave. For example, ready with canCsv false disables only exportCsv. A flag key is read
    /// only if its command is present, and a missing one throws to the caller. The export and
    /// import menus follow readiness alone.
    /// </summary>
    private void ApplyMenuState(Dictionary<string, object> state)
    {
        bool ready = verified && view.Source != null && view.Source.AbsoluteUri == Home;
        foreach (ToolStripMenuItem item in commandItems)
        {
            string command = (string)item.Tag;
            item.Enabled = ready && (command == "exportSvg"
                ? Convert.ToBoolean(state["canSvg"])
                : command == "exportCsv" ? Convert.ToBoolean(state["canCsv"])
                : command == "saveProject" ? Convert.ToBoolean(state["canSave"]) : true);
        }
        exportMenu.Enabled = importMenu.Enabled = ready;
    }
    /// <summary>
    /// Unknown theme or font names are ignored, so nothing changes. Any theme other than dark, blue
    /// or contrast gets the light default colours. The blue theme shares the default text colour.
    /// </summary>
    private void ApplyNativeAppearance(Dictionary<string, object> state)
    {
        string theme = Convert.ToString(state["theme"]);
        string family = Convert.ToString(state["fontFamily"]);
        if (!AppearanceDialog.Palettes.Contains(theme) ||
            !AppearanceDialog.Fonts.Contains(family)) return;
        var previous = interfaceFont;
        interfaceFont = new Font(family, 12f, FontStyle.Regular,
                                 GraphicsUnit.Point);
        Color paper = theme == "dark" ? Color.FromArgb(23, 39, 46) :
            theme == "blue" ? Color.FromArgb(238, 244, 248) :
            theme == "contrast" ? Color.White : Color.FromArgb(243, 245, 239);
        Color ink = theme == "dark" ? Color.FromArgb(227, 238, 232) :
            theme == "contrast" ? Color.Black : Color.FromArgb(23, 56, 47);
        Color hover = theme == "dark" ? Color.FromArgb(49, 78, 70) :
            theme == "blue" ? Color.FromArgb(217, 232, 245) :
            Color.FromArgb(226, 235, 223);
        Font = interfaceFont;
        BackColor = paper;
        ForeColor = ink;
        status.Font = interfaceFont;
        // Only direct child controls are themed here, and the WebView2 control is skipped so the
        // page keeps its own colours. Tool strips get a renderer built from the paper and hover
        // colours, plus fonts and colours applied down their menu trees.
        foreach (Control control in Controls)
        {
            if (control is WebView2) continue;
            control.Font = interfaceFont;
            control.BackColor = paper;
            control.ForeColor = ink;
            var strip = control as ToolStrip;
            if (strip != null)
            {
                strip.Renderer = new ToolStripProfessionalRenderer(
                    new VasipColorTable(paper, hover));
                ApplyMenuFont(strip.Items, paper, ink);
            }
        }
        // The banner keeps its fixed banner colour and dark text whatever the theme; only its font
        // follows the choice.
        copyrightBanner.BackColor = VasipCaption.BannerColor;
        copyrightBanner.ForeColor = Color.FromArgb(23, 56, 47);
        copyrightBanner.Font = interfaceFont;
        // The old font is disposed only after the form, status bar, direct children, menus and
        // banner have all been given the new one.
        previous.Dispose();
    }
    /// <summary>
    /// Recurses through nested drop-downs, setting each item's font and text colour and each
    /// drop-down's background.
    /// </summary>
    private void ApplyMenuFont(ToolStripItemCollection items, Color paper,
                               Color ink)
    {
        foreach (ToolStripItem item in items)
        {
            item.Font = interfaceFont;
            item.ForeColor = ink;
            var toolMenu = item as ToolStripDropDownItem;
            if (toolMenu != null)
            {
                toolMenu.DropDown.BackColor = paper;
                ApplyMenuFont(toolMenu.DropDownItems, paper, ink);
            }
        }
    }

    /// <summary>
    /// The page function name is built from kind, so "Project" calls window.vasip2ProjectImport.
    /// The file's text is passed as a JSON string literal, which keeps quotes and line breaks
    /// inside it. Cancelling the dialog returns quietly. The status is set once the script returns
    /// within 30 s, and its return value is not checked.
    /// </summary>
    private async Task ImportFile(string kind)
    {
        using (var dialog = new OpenFileDialog {
            Title = kind == "Project" ? "Import VASIP-2 project" : "Import VASIP-2 data",
            Filter = kind == "Project" ? "VASIP-2 project JSON (*.vasip2.json)|*.vasip2.json|VASIP-2 session JSON (*.json)|*.json|All files (*.*)|*.*" : "CSV table (*.csv)|*.csv|All files (*.*)|*.*",
            CheckFileExists = true, RestoreDirectory = true, Multiselect = false })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync("(function(){return JSON.stringify(window.vasip2" + kind + "Import(" + json.Serialize(File.ReadAllText(dialog.FileName)) + "));})()"), 30000, "Import");
            status.Text = kind == "Project" ? "Project imported" : "Data imported";
        }
    }


    /// <summary>
    /// The order matters. The profile folder must exist before the environment is created on it.
    /// EnsureCoreWebView2Async must finish before any setting or handler can be used. All handlers
    /// are attached before Navigate, so the first navigation is observed.
    /// </summary>
    private async Task Initialize()
    {
        status.Text = "Starting VASIP-2";
        LogStartup("Initialize start");
        Directory.CreateDirectory(ProfileDirectory);
        var options = new CoreWebView2EnvironmentOptions("--disable-search-engine-choice-screen");
        options.AdditionalBrowserArguments += " --disable-background-networking --disable-component-update --disable-default-apps --disable-sync --disable-extensions --safebrowsing-disable-download-protection --no-first-run";
        options.ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay;
        var environment = await CoreWebView2Environment.CreateAsync(WebView2Guard.FindRuntime(), ProfileDirectory, options);
        await view.EnsureCoreWebView2Async(environment);
        LogStartup("WebView2 initialised");
        view.CoreWebView2.Settings.AreDevToolsEnabled = false;
        view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        view.CoreWebView2.Settings.IsZoomControlEnabled = true;
        view.CoreWebView2.Settings.IsStatusBarEnabled = false;
        // Maps the host name vasip2.local to contentRoot. Deny means pages from other origins
        // cannot load resources from this host.
        view.CoreWebView2.SetVirtualHostNameToFolderMapping("vasip2.local", contentRoot, CoreWebView2HostResourceAccessKind.Deny);
        // For editable text, a selection or a link, no menu items are added. For a link the
        // navigation policy allows, the download dialog is opened. Elsewhere a single "Copy graph"
        // item replaces the menu. It runs vasip2CopyPlot only when that function exists and the
        // graph tab is not disabled, and reports a rejected copy through the page's status
        // function. Otherwise the attempt is only logged.
        view.CoreWebView2.ContextMenuRequested += (sender, eventArgs) => { var target = eventArgs.ContextMenuTarget; if (target.IsEditable || target.HasSelection || target.LinkUri != null) { if (VasipNavigationPolicy.Allow(target.LinkUri, Home)) view.CoreWebView2.OpenDefaultDownloadDialog(); return; } var menu = view.CoreWebView2.Environment.CreateContextMenuItem("Copy graph", null, CoreWebView2ContextMenuItemKind.Command); menu.CustomItemSelected += async (_, __) => { if (await view.CoreWebView2.ExecuteScriptAsync("!!window.vasip2CopyPlot&&document.getElementById('tabGraph').classList.contains('disabled')===false") == "true") await view.CoreWebView2.ExecuteScriptAsync("window.vasip2CopyPlot().catch(function(error){if(typeof status==='function')status('Copy graph failed: '+error.message,true);});"); else LogStartup("Copy graph hidden: graph tab is disabled."); }; eventArgs.MenuItems.Add(menu); eventArgs.Handled = true; };
        // Marking the request handled without supplying a window means no popup window is opened.
        view.CoreWebView2.NewWindowRequested += (sender, eventArgs) => eventArgs.Handled = true;
        // A .csv download, in any letter case, is saved with an .xls extension. The result then
        // goes through UniquePath. Handled stays false, so the default download UI still shows.
        view.CoreWebView2.DownloadStarting += (sender, eventArgs) => { string dot = Path.GetExtension(eventArgs.ResultFilePath); if (string.Equals(dot, ".csv", StringComparison.OrdinalIgnoreCase)) eventArgs.ResultFilePath = Path.ChangeExtension(eventArgs.ResultFilePath, ".xls"); eventArgs.ResultFilePath = UniquePath(eventArgs.ResultFilePath); eventArgs.Handled = false; };
        view.CoreWebView2.WebMessageReceived += NativeMessage;
        // Only a successful navigation that ends exactly on Home is checked. verified is set once
        // the text check returns within 5 s, and the menu state is then refreshed. A timeout or
        // script failure clears verified and disables every command with all three flags set to
        // false.
        view.CoreWebView2.NavigationCompleted += async (sender, eventArgs) => { if (eventArgs.IsSuccess && view.Source != null && view.Source.AbsoluteUri == Home) { try { await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync("(document.body.innerText||'').indexOf('VASIP-2')>=0"), 5000, "Verification"); verified = true; await RefreshMenuState(); } catch (Exception exception) { verified = false; ApplyMenuState(new Dictionary<string, object> { { "canSvg", false }, { "canCsv", false }, { "canSave", false } }); LogStartup("Window verification failed: " + exception.Message); } } };
        view.CoreWebView2.Navigate(Home);
        LogStartup("Navigation requested");
        status.Text = "VASIP-2";
    }
    /// <summary>
    /// With sessions on and a verified page, the visible setup page and a fixed set of input values
    /// are captured, and a script to restore them is built. The page is then reloaded through a
    /// blank page. A one-shot handler finishes once Home is reached again. Any capture failure is
    /// swallowed and the reload goes ahead.
    /// </summary>
    private async Task RestartDisplay()
    {
        if (view == null || view.IsDisposed) return;
        string pageToRestore = null;
        if (sessionEnabled && view.Source != null && verified)
        {
            try
            {
                // Captures which panels are shown. "page" becomes "signIn" when setupPrimary is
                // visible, "plotPrivacy" when setupSecondary is visible, and otherwise
                // "workspace". An absent element gives an empty string or false instead of an
                // error.
                string pageJson = await Deadline<string>(
                    view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({setupOrigin:document.getElementById('setupOrigin')?document.getElementById('setupOrigin').value:'',accountEdit:document.getElementById('accountEdit')&&document.getElementById('accountEdit').style.display!=='none',setupPage:document.getElementById('setupSecondary')&&document.getElementById('setupSecondary').style.display!=='none',registrationPage:document.getElementById('registrationLink')&&document.getElementById('registrationLink').style.display!=='none',firstPage:document.getElementById('accountTerms')&&document.getElementById('accountTerms').style.display!=='none',page:document.getElementById('setupPrimary')&&document.getElementById('setupPrimary').style.display!=='none'?'signIn':document.getElementById('setupSecondary')&&document.getElementById('setupSecondary').style.display!=='none'?'plotPrivacy':'workspace'})"), 3000, "Display page");
                // ExecuteScriptAsync JSON-encodes the string that JSON.stringify produced. It is
                // therefore decoded twice: first to the string, then to the dictionary.
                var page = json.Deserialize<Dictionary<string, object>>(json.Deserialize<string>(pageJson));
                var values = json.Deserialize<Dictionary<string, object>>(
                    json.Deserialize<string>(await Deadline<string>(
                        view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({setupCountry:document.getElementById('setupCountry')?document.getElementById('setupCountry').value:'',setupPower:document.getElementById('setupPower')?document.getElementById('setupPower').value:'',setupPracticeSize:document.getElementById('setupPracticeSize')?document.getElementById('setupPracticeSize').value:'',setupPublicationFigures:document.getElementById('setupPublicationFigures')?document.getElementById('setupPublicationFigures').value:'',setupPublicationTables:document.getElementById('setupPublicationTables')?document.getElementById('setupPublicationTables').value:'',setupCustomSize:document.getElementById('setupCustomSize')?document.getElementById('setupCustomSize').value:'',country:document.getElementById('country')?document.getElementById('country').value:'',email:document.getElementById('email')?document.getElementById('email').value:'',password:document.getElementById('password')?document.getElementById('password').value:'',registrationEmail:document.getElementById('registrationEmail')?document.getElementById('registrationEmail').value:'',registrationPassword:document.getElementById('registrationPassword')?document.getElementById('registrationPassword').value:'',smtpSender:document.getElementById('smtpSender')?document.getElementById('smtpSender').value:'',smtpPassword:document.getElementById('smtpPassword')?document.getElementById('smtpPassword').value:''})"), 3000, "Display values")));
                // Builds one statement per captured field that sets the value only if that element
                // exists. Keys are escaped for a single-quoted string, backslashes before quotes
                // so the added backslashes are not doubled. Values are inserted as JSON literals.
                // For a key "email" with value "abc" the statement is
                // if(e('email')&&"abc"!==undefined)e('email').value="abc";.
                string inputs = "";
                foreach (var pair in values)
                    inputs += "if(e('" + pair.Key.Replace("\\", "\\\\").Replace("'", "\\'") + "')&&" + json.Serialize(pair.Value) + "!==undefined)e('" + pair.Key.Replace("\\", "\\\\").Replace("'", "\\'") + "').value=" + json.Serialize(pair.Value) + ";";
                // The captured flags are fixed into the script as literal true or false, and
                // choose in order: account edit, first page, setup origin, registration, sign-in,
                // or none. The field values run again after the page switch. Because everything
                // sits inside try/catch, a missing element silently stops the remaining steps.
                string restoreVisibility = "try{e('setupPrimary').style.display=" + (Convert.ToString(page["page"]) == "signIn" ? "'block'" : "'none'") + ";e('setupSecondary').style.display=" + (new[] { "plotPrivacy", "owner", "smtp", "publication", "account", "custom" }.Contains(Convert.ToString(page["setupOrigin"])) ? "'block'" : "'none'") + ";var p=e('setupPrimary'),s=e('setupSecondary');if(typeof showSetupPage==='function'){if(" + (Convert.ToString(page["accountEdit"]) == "true" ? "true" : "false") + ")showSetupPage(document.getElementById('strain')?'terms':'first');else if(" + (Convert.ToString(page["firstPage"]) == "true" ? "true" : "false") + ")showSetupPage('first');else if(" + (Convert.ToString(page["setupPage"]) == "true" ? "true" : "false") + ")showSetupPage(" + json.Serialize(Convert.ToString(page["setupOrigin"])) + ");else if(" + (Convert.ToString(page["registrationPage"]) == "true" ? "true" : "false") + ")showSetupPage('registration');else if(" + (Convert.ToString(page["page"]) == "signIn" ? "true" : "false") + ")showSetupPage('signIn');else showSetupPage(null);}else if(s)s.style.display=" + (Convert.ToString(page["setupPage"]) == "true" ? "'block'" : "'none'") + ";" + inputs + "}catch(error){}";
                // The restore script is kept for the reloaded page as well.
                await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync(pageToRestore = "var e=document.getElementById.bind(document);" + inputs + restoreVisibility), 3000, "Display values");
            }
            catch { }
        }
        // The blank page moves on to the app with location.replace, so it does not stay in
        // history. Both handlers below ignore every completion until Source equals Home.
        view.CoreWebView2.NavigateToString("<html><body style='background:#fff'><script>window.location.replace(\"https://vasip2.local/app/VASIP-2.html\");</script></body></html>");
        if (!sessionEnabled)
        {
            // The handler removes itself, so it runs for one navigation only: the one that reaches
            // the home page, not the blank page before it.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = null;
            completed = async (sender, args) => { if (view.Source == null || view.Source.AbsoluteUri != Home) return; view.NavigationCompleted -= completed; try { await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync("document.getElementById('accountTerms').style.display!=='none'"), 5000, "Spinner default page"); status.Text = "VASIP-2"; await RefreshMenuState(); } catch (Exception exception) { status.Text = "Display reload needs attention: " + exception.Message; } };
            view.NavigationCompleted += completed;
            return;
        }
        // With sessions on, the captured restore script is handed to the reloaded page, the
        // session is saved, and the menus are refreshed.
        EventHandler<CoreWebView2NavigationCompletedEventArgs> restored = null;
        restored = async (sender, args) =>
        {
            if (view.Source == null || view.Source.AbsoluteUri != Home) return;
            view.NavigationCompleted -= restored;
            try
            {
                // pageToRestore is assigned inside the call that applied it. So it is set even if
                // that call timed out, and it is null only when capture failed earlier.
                // Serializing it gives a JS string literal, or null.
                string values = json.Serialize(pageToRestore);
                // If the page already has an appearance promise, that promise is returned.
                // Otherwise the restore script is stored for the page and a promise is created
                // whose resolver is exposed on window. The page's appearance sender is called if
                // present. As in SaveCurrentSession's script, ExecuteScriptAsync does not wait for
                // the promise to settle.
                await Deadline<string>(view.CoreWebView2.ExecuteScriptAsync("(function(){if(window.vasip2AppearanceReady)return window.vasip2AppearanceReady;var values=" + values + ";window.vasip2ApplyDisplayRestore=values;window.vasip2AppearanceReady=new Promise(function(resolve){window.vasip2AppearanceResolve=resolve;});var post=window.vasip2SendAppearance;if(post)post();return window.vasip2AppearanceReady;})()"), 5000, "Display handover");
                await SaveCurrentSession();
                status.Text = "VASIP-2";
                await RefreshMenuState();
            }
            catch (Exception exception) { status.Text = "Display reload needs attention: " + exception.Message; }
        };
        view.NavigationCompleted += restored;
    }

    /// <summary>
    /// Only messages from exactly the Home URL are handled, and unknown types are ignored. Any
    /// missing key or bad cast ends in the catch, which shows the message in the status bar.
    /// </summary>
    private void NativeMessage(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        if (eventArgs.Source != Home) return;
        try
        {
            var message = json.Deserialize<Dictionary<string, object>>(eventArgs.WebMessageAsJson);
            string type = Convert.ToString(message["type"]);
            if (type == "activity-append") { AppendActivity(message); return; }
            if (type == "activity-load") { LoadActivity(); return; }
            // The export runs through BeginInvoke, so it happens on the UI thread after this
            // handler has returned.
            if (type == "activity-export") { BeginInvoke(new Action(ExportActivity)); return; }
            if (type == "session-load")
            {
                LogStartup("Session requested");
                // The reply carries the current session, the baseline and any read error. The
                // error is null when the read succeeded or was never tried.
                if (!blockSessionReply)
                    view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new
                        { type = "session-loaded", session = lastSession,
                          baseline = baselineSession, error = sessionReadError }));
                return;
            }
            if (type == "publication")
            {
                string text = Convert.ToString(message["text"]);
                // Publication text under 2,000 characters replaces the banner text, and longer
                // text is ignored.
                if (text.Length < 2000) copyrightBanner.Text = text;
                return;
            }
            if (type == "copy-report") { CopyReportToClipboard(message); return; }
            if (type == "appearance") { ApplyNativeAppearance(message); return; }
            if (type == "copy-graph") { CopyGraphToClipboard(message); return; }
            if (type == "graph-print")
            { BeginInvoke(new Action(() => PrintGraph(message))); return; }
            if (type == "log-load")
            {
                string[] lines = File.Exists(startupLog)
                    ? File.ReadAllLines(startupLog).Reverse().Take(100).Reverse().ToArray()
                    : new string[0];
                view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new
                    { type = "startup-log", lines }));
                return;
            }
            if (type == "session-save")
            {
                try
                {
                    var session = (Dictionary<string, object>)message["session"];
                    // On the first save after a baseline was loaded, the baseline's window
                    // placement is adopted and applied before saving. This needs a page session
                    // with "setupOrigin" and no current session carrying "appVersion". SaveSession
                    // then records the placement the window now has.
                    if (baselineSession != null &&
                        session.ContainsKey("setupOrigin") &&
                        (lastSession == null ||
                         !lastSession.ContainsKey("appVersion")) &&
                        baselineSession.ContainsKey("nativeWindow"))
                    {
                        lastSession = lastSession ?? new Dictionary<string, object>();
                        lastSession["nativeWindow"] = baselineSession["nativeWindow"];
                        RestoreNativeWindow();
                    }
                    SaveSession(session);
                    // The baseline is cleared only after a successful save, so later
                    // "session-load" replies stop offering it.
                    baselineSession = null;
                    view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"session-saved\"}");
                }
                catch (Exception exception)
                {
                    status.Text = "Session could not be saved: " + exception.Message;
                    // Failures are still acknowledged as "session-saved" but with an error field,
                    // so the page learns the outcome either way.
                    view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "session-saved", error = exception.Message }));
                }
                return;
            }
            if (type == "workbench-state") { ApplyMenuState(message); return; }
        }
        catch (Exception exception) { status.Text = exception.Message; }
    }
    /// <summary>
    /// Each native action becomes one activity line with a snapshot: the window state plus fields,
    /// appearance, view and curve choice from the last saved session. Any failure, including a
    /// malformed "curves" structure, drops the whole entry and only logs the reason.
    /// </summary>
    private void AppendNativeActivity(string label, object details = null)
    {
        try
        {
            var snapshot = new Dictionary<string, object> { { "snapshot", "last saved case" }, { "window", NativeWindowState() } };
            if (lastSession != null)
            {
                if (lastSession.ContainsKey("ui")) snapshot["fields"] = lastSession["ui"];
                if (lastSession.ContainsKey("appearance")) snapshot["appearance"] = lastSession["appearance"];
                if (lastSession.ContainsKey("workspaceView")) snapshot["view"] = lastSession["workspaceView"];
                if (lastSession.ContainsKey("curves"))
                {
                    var curves = (Dictionary<string, object>)lastSession["curves"];
                    snapshot["collection"] = curves["collection"];
                    snapshot["species"] = curves["species"];
                    // Searches every collection's models for the one whose id matches the selected
                    // species. If several match, the last one found is kept.
                    foreach (var container in (System.Collections.IEnumerable)curves["collections"])
                        foreach (var candidate in (System.Collections.IEnumerable)((Dictionary<string, object>)container)["models"])
                        {
                            var model = (Dictionary<string, object>)candidate;
                            if (Convert.ToString(model["id"]) == Convert.ToString(curves["species"]))
                                snapshot["model"] = model;
                        }
                }
            }
            // Each entry gets a new GUID and a UTC ISO 8601 time. Without details it records just
            // the action label.
            var entry = new { format = "vasip2-activity", version = 1, id = Guid.NewGuid().ToString(), time = DateTime.UtcNow.ToString("o"), title = label, details = details ?? (object)new { action = label }, snapshot };
            Directory.CreateDirectory(Path.GetDirectoryName(ActivityFile));
            // One JSON object per line, UTF-8 without a byte order mark, matching the lines
            // AppendActivity writes and LoadActivity reads.
            File.AppendAllText(ActivityFile, json.Serialize(entry) + "\n", new UTF8Encoding(false));
            // The page is told about the entry only while it shows Home.
            if (view.CoreWebView2 != null && view.Source != null && view.Source.AbsoluteUri == Home)
                view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "activity-native-record", entry }));
        }
        catch (Exception exception) { LogStartup("Activity record could not be saved: " + exception.Message); }
    }
    /// <summary>
    /// A missing "batchId" key throws before the try, so NativeMessage shows the error and no reply
    /// is posted.
    /// </summary>
    private void AppendActivity(Dictionary<string, object> message)
    {
        string batchId = Convert.ToString(message["batchId"]);
        try
        {
            // The batch id may be at most 200 characters.
            if (batchId.Length > 200) throw new InvalidDataException("Invalid activity batch.");
            // A batch id already written is not written again but is still acknowledged, so a page
            // that resends a batch after a lost reply gets no duplicate lines.
            if (!activityBatches.Contains(batchId))
            {
                var entries = ((System.Collections.IEnumerable)message["entries"]).Cast<object>().ToArray();
                // A batch must hold 1 to 100 entries. Each entry must be at most 100,000
                // serialized characters, carry format "vasip2-activity" version 1, have a parsable
                // time and include "parameters".
                if (entries.Length < 1 || entries.Length > 100)
                    throw new InvalidDataException("Invalid activity batch size.");
                var lines = new StringBuilder();
                foreach (object raw in entries)
                {
                    var entry = (Dictionary<string, object>)raw;
                    string serialized = json.Serialize(entry);
                    DateTime time;
                    if (serialized.Length > 100000 ||
                        Convert.ToString(entry["format"]) != "vasip2-activity" ||
                        Convert.ToInt32(entry["version"]) != 1 ||
                        !DateTime.TryParse(Convert.ToString(entry["time"]), out time) ||
                        !entry.ContainsKey("parameters"))
                        throw new InvalidDataException("Invalid activity record.");
                    lines.Append(serialized).Append('\n');
                }
                // All lines are built in memory first, so one bad entry rejects the whole batch
                // before anything reaches the file.
                Directory.CreateDirectory(Path.GetDirectoryName(ActivityFile));
                File.AppendAllText(ActivityFile, lines.ToString(), new UTF8Encoding(false));
                // The id is recorded only after the append succeeded, so a failed write can be
                // retried with the same id.
                activityBatches.Add(batchId);
            }
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "activity-saved", batchId, path = ActivityFile }));
        }
        catch (Exception exception)
        {
            LogStartup("Activity append failed: " + exception.Message);
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "activity-saved", batchId, error = exception.Message }));
        }
    }
    /// <summary>
    /// Reads at most the last 2,500,000 bytes. A 3,000,000-byte file is read from offset 500,000.
    /// FileShare.ReadWrite lets it open the file even while it is open for writing elsewhere.
    /// </summary>
    private void LoadActivity()
    {
        try
        {
            var recent = new Queue<object>(); int skipped = 0;
            if (File.Exists(ActivityFile))
                using (var stream = new FileStream(ActivityFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    const long maximumBytes = 2500000;
                    long start = Math.Max(0, stream.Length - maximumBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                        // Reading from the middle of the file, the first line is probably partial,
                        // so it is dropped. A UTF-8 sequence cut at the offset can only damage
                        // that dropped line.
                        if (start > 0) reader.ReadLine();
                        string line;
                        // Keeps the newest 500 valid records in a queue that drops its oldest
                        // entry when full. Blank lines are skipped silently. Lines that fail to
                        // parse or lack the activity format are counted and reported in the
                        // warning, while the file is left as is.
                        while ((line = reader.ReadLine()) != null)
                        if (line.Trim() != "") try { var item = json.Deserialize<Dictionary<string, object>>(line); if (Convert.ToString(item["format"]) != "vasip2-activity") throw new InvalidDataException(); recent.Enqueue(item); if (recent.Count > 500) recent.Dequeue(); } catch { skipped++; } }
                }
            view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "activity-loaded", records = recent.ToArray(), path = ActivityFile, warning = skipped == 0 ? null : skipped + " unreadable log lines; the original file was preserved." }));
        }
        catch (Exception exception) { view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "activity-loaded", records = new object[0], path = ActivityFile, warning = exception.Message })); }
    }
}
