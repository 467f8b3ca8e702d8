using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using System.Collections.Generic;

[assembly: System.Reflection.AssemblyVersion("2.0.21")]
[assembly: System.Reflection.AssemblyFileVersion("2.0.21")]
[assembly: System.Reflection.AssemblyTitle("VASIP 2")]
[assembly: System.Reflection.AssemblyProduct("VASIP 2")]

internal sealed partial class Vasip2Window : Form {
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Counts WM_MOVING messages received in `WndProc`, so it only grows while the window is
    /// actually being moved in its restored state.
    /// </summary>
    internal int CaptionMoveSerial { get; private set; }
    /// <summary>
    /// Records where a drag on the maximized banner began: the screen point, the horizontal
    /// position as a fraction of the client width, and the vertical offset inside the banner.
    /// </summary>
    internal void BeginMaximizedCaptionPointer(Point screen) {
        Point local = PointToClient(screen);
        maximizedCaptionStart = screen;
        // The fraction is clamped to 0..1, and the width is floored at 1 so a zero-width client
        // cannot divide by zero; a press at local X 320 on a 1280-wide client gives 0.25.
        maximizedCaptionFraction = Math.Max(0, Math.Min(1, (double)local.X / Math.Max(1, ClientSize.Width)));
        // Clamped to the banner rows: with a 40-pixel banner, Y 55 becomes 39, and a zero-height
        // banner yields 0 because the outer Max wins.
        maximizedCaptionOffsetY = Math.Max(0, Math.Min(copyrightBanner.Height - 1, local.Y));
        maximizedCaptionPressed = true;
        // A borderless maximized window can push the pointer onto the screen edge,
        // where Windows may stop sending WM_MOUSEMOVE. Capture now so the custom
        // top-of-screen restore handle remains available through the whole drag.
        Capture = true;
    }
    /// <summary>
    /// Lives in the same folder as the session file, so an isolated `--session-file` also isolates
    /// the activity log.
    /// </summary>
    private string ActivityFile { get { return Path.Combine(Path.GetDirectoryName(sessionFile), "activity.jsonl"); } }
    /// <summary>
    /// The workspace page is loaded from this local host name rather than a file path; menu
    /// commands return here after printing.
    /// </summary>
    private const string Home = "https://vasip2.local/app/VASIP-2.html";
    private bool maximizedCaptionPressed;
    private Point maximizedCaptionStart;
    private double maximizedCaptionFraction;
    private int maximizedCaptionOffsetY;
    private WebView2 view = new WebView2();
    private readonly VasipCaption copyrightBanner = new VasipCaption { Dock=DockStyle.Top, BackColor=VasipCaption.BannerColor, ForeColor=Color.FromArgb(23,56,47), Text="Copyright © [Year] [Authors] · MCFNS · CC BY-NC-ND 4.0" };
    private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("Starting VASIP 2…");
    /// <summary>
    /// Web content folder `www` beside the executable.
    /// </summary>
    private readonly string contentRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
    private readonly string verificationPath, verificationImagePath, dragVerificationPath;
    private readonly string sessionFile, sessionVerificationPath, sessionPhase;
    private readonly bool sessionEnabled, isolatedSession;
    private readonly string lifecyclePath;
    private readonly string workspaceVerificationPath;
    private readonly string captionVerificationPath;
    private readonly string activityVerificationPath;
    private readonly string profileFolder;
    private readonly bool pauseStartupFrames, blockSessionReply, startMinimized;
    private readonly Stopwatch startupClock = new Stopwatch();
    private readonly string startupLog;
    private int displayGeneration = 0;
    private bool saveOnCloseRunning = false, startupFailed = false;
    private int recoveryAttempts = 0;
    private Panel recoveryPanel;
    private Dictionary<string, object> lastSession, baselineSession;
    private string sessionReadError;
    private bool closingSession;
    private string initialSessionPage;
    private readonly List<ToolStripMenuItem> commandItems = new List<ToolStripMenuItem>();
    private ToolStripMenuItem exportMenu, importMenu;
    private readonly bool verificationClose;
    // Match the web workspace's comfortable control scale without requiring a
    // per-machine default-font change. The app is still DPI-aware and resizes.
    private Font interfaceFont = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
    private string pendingControl, pendingImport;
    private readonly HashSet<string> activityBatches = new HashSet<string>();
    private readonly Timer startupTimer = new Timer();
    private bool verified=false;
    /// <summary>
    /// Raises the serializer's length limit to 128,000,000 characters; longer JSON strings still
    /// make it throw.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 128000000 };

    public Vasip2Window(string[] args) {
        // Each value option consumes the following argument through `++i`, so an option given as
        // the last argument is ignored and a repeated option keeps its last value. Switch-only
        // flags are found separately with `Contains`, but one placed right after a value option is
        // consumed as that option's path.
        for (int i = 0; i + 1 < args.Length; i++) {
            if (args[i] == "--verify") verificationPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-image") verificationImagePath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-drag") dragVerificationPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--session-file") sessionFile = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-session") sessionVerificationPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--session-phase") sessionPhase = args[++i];
            else if (args[i] == "--verify-lifecycle") lifecyclePath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--profile-dir") profileFolder = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-workspace") workspaceVerificationPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-caption") captionVerificationPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--verify-log") activityVerificationPath = Path.GetFullPath(args[++i]);
        }
        // Session and activity checks must not touch the default user session, so both demand an
        // explicit session file.
        if (sessionVerificationPath != null && sessionFile == null) throw new ArgumentException("Session verification requires a separate --session-file.");
        if (activityVerificationPath != null && sessionFile == null) throw new ArgumentException("Activity verification requires a separate --session-file.");
        // Computed before the default path is filled in below, so it is true only when
        // `--session-file` was passed.
        isolatedSession = sessionFile != null; if (lifecyclePath != null && !isolatedSession) throw new ArgumentException("Lifecycle verification requires a separate --session-file.");
        pauseStartupFrames = args.Contains("--startup-pause-frames"); blockSessionReply = args.Contains("--startup-block-session");
        startMinimized = args.Contains("--startup-minimized");
        // Without an explicit file the session lives under the user's local application data, in
        // `VASIP2\session.json`.
        sessionFile = sessionFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VASIP2", "session.json");
        // Verification probes must never inherit/import a live user session.
        verificationClose = args.Contains("--verify-close");
        // Close and drag verification runs never load or save the session.
        sessionEnabled = !verificationClose && dragVerificationPath == null;
        // Startup log sits beside the session file, following the same isolation.
        startupLog = Path.Combine(Path.GetDirectoryName(sessionFile), "startup.log");
        Text = "VASIP 2 · S-curves · 2.0.21";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // Documentation capture uses a tall 1100×1450 window instead of the normal 1280×850.
        Size = args.Contains("--documentation-capture") ? new Size(1100, 1450) : new Size(1280, 850);
        MinimumSize = new Size(640, 480);
        // Modern high-DPI launch uses the natural device size.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = interfaceFont;
        // Uses the icon embedded in the running executable.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(243, 245, 239);
        MenuStrip menu = new MenuStrip();
        menu.Font = interfaceFont;
        menu.CanOverflow = true;
        ToolStripMenuItem file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(CommandItem("Save &project…", "saveProject", Keys.Control | Keys.S));
        file.DropDownItems.Add(CommandItem("Export &SVG…", "exportSvg"));
        file.DropDownItems.Add(CommandItem("Export &CSV…", "exportCsv"));
        // The print flow continues only when `prepare-print` returns "true" or null; any other
        // result cancels it. After printing, it navigates back to the workspace page.
        file.DropDownItems.Add(Item("&Print / PDF…", Keys.Control | Keys.P, async delegate {
            string result = await WorkspaceCommand(null, "prepare-print"); if (result != "true" && result != null) return;
            await view.CoreWebView2.PrintAsync(null); Navigate(Home); }));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, delegate { Close(); }));
        ToolStripMenuItem viewMenu = new ToolStripMenuItem("&View");
        viewMenu.DropDownItems.Add(Item("&S-curves", Keys.Control | Keys.Home, delegate { Navigate(Home); }));
        // The session is saved before reloading so the reload does not lose the current state.
        viewMenu.DropDownItems.Add(Item("&Reload", Keys.F5, async delegate { await SaveCurrentSession(); view.CoreWebView2.Reload(); }));
        // Zoom steps by 0.1 and is clamped between 0.6 and 2.0; from 1.95, zooming in gives 2.0.
        viewMenu.DropDownItems.Add(Item("Zoom &in", Keys.Control | Keys.Oemplus, delegate { view.ZoomFactor=Math.Min(2.0, view.ZoomFactor+0.1); }));
        viewMenu.DropDownItems.Add(Item("Zoom &out", Keys.Control | Keys.OemMinus, delegate { view.ZoomFactor=Math.Max(0.6, view.ZoomFactor-0.1); }));
        viewMenu.DropDownItems.Add(Item("&Actual size", Keys.Control | Keys.D0, delegate { view.ZoomFactor=1.0; }));
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        // After the layout reset, the session is read back from the page before saving, so the
        // saved copy holds the reset pane sizes.
        viewMenu.DropDownItems.Add(Item("Reset &pane sizes", Keys.None, async delegate { await WorkspaceCommand(null, "reset-layout"); await RefreshSessionFromView(); await SaveCurrentSession(); }));
        // The session is refreshed first so the dialog opens with the page's current appearance;
        // only a non-null result is sent as an `apply-appearance` JSON argument, then read back
        // and saved.
        viewMenu.DropDownItems.Add(Item("&Graphic interface…", Keys.None, async delegate { await RefreshSessionFromView(); AppearanceResult r = AppearanceDialog.Show(this, AppearanceStateFrom(lastSession)); if (r != null) { await WorkspaceCommand(null, "apply-appearance", "{\"palette\":\"" + r.Palette + "\",\"font\":\"" + r.Font + "\",\"size\":\"" + r.Size + "\",\"density\":\"" + r.Density + "\",\"motion\":\"" + r.Motion + "\"}"); await RefreshSessionFromView(); await SaveCurrentSession(); } }));
        exportMenu = new ToolStripMenuItem("E&xport");
        exportMenu.DropDownItems.Add(CommandItem("&SVG…", "exportSvg"));
        exportMenu.DropDownItems.Add(CommandItem("&CSV…", "exportCsv"));
        exportMenu.DropDownItems.Add(Item("&Print / PDF…", Keys.None, async delegate { string result = await WorkspaceCommand(null, "prepare-print"); if (result != "true" && result != null) return; await view.CoreWebView2.PrintAsync(null); Navigate(Home); }));
        importMenu = new ToolStripMenuItem("&Import");
        string[][] importChoices = new string[][] { new string[] { "Matching .DEF + .LIM", "legacy" }, new string[] { "Observations (CSV)", "observations" }, new string[] { "Saved curve project", "project" } };
        // `kind` is copied per iteration so each menu delegate imports its own choice.
        foreach (string[] choice in importChoices) { string kind = choice[1]; importMenu.DropDownItems.Add(Item(choice[0] + "…", Keys.None, delegate { Import(kind); })); }
        // Inserted at index 1, placing Load project directly after Save project.
        file.DropDownItems.Insert(1, Item("&Load project…", Keys.Control | Keys.O, delegate { Import("project"); }));
        ToolStripMenuItem help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("&User guide", Keys.F1, delegate { Navigate("https://vasip2.local/app/guide.html"); }));
        string[][] topics = new string[][] { new string[] { "Quick start", "quickstart" }, new string[] { "Inputs and graph", "controls" }, new string[] { "Error envelopes", "error-envelopes" }, new string[] { "Import, save and export", "importing" }, new string[] { "Graphic interface", "appearance" }, new string[] { "Publication citation and copyright", "citation" }, new string[] { "Scientific limits", "science" }, new string[] { "Troubleshooting", "troubleshooting" } };
        // Each topic opens the guide at its own anchor, for example `guide.html#quickstart`.
        foreach (string[] topic in topics) { string section = topic[1]; help.DropDownItems.Add(Item(topic[0], Keys.None, delegate { Navigate("https://vasip2.local/app/guide.html#" + section); })); }
        help.DropDownItems.Add(Item("&About", Keys.None, delegate { VasiDialogs.Show(this, "VASIP 2 · version 2.0.21\n\nS-curves, site index, thinning age and conditional error envelopes, based on the S-curves workspace of VasiPred 3.0.19.\n\nDrag the reference point to update predictions. Only global parameters vary; the entered measurement error stays fixed at every level.\n\nThe initial S-curves setup is transferred from VasiPred when available. Your VASIP 2 session is then saved independently. Save project creates a named copy.", "About VASIP 2", MessageBoxButtons.OK, MessageBoxIcon.Information); }));
        menu.Items.AddRange(new ToolStripItem[] { file, viewMenu, exportMenu, importMenu, help });
        MainMenuStrip = menu;
        StatusStrip statusBar = new StatusStrip();
        statusBar.Font = interfaceFont; status.Font = interfaceFont; statusBar.Items.Add(status);
        view.Dock = DockStyle.Fill;
        Controls.Add(view); Controls.Add(statusBar); Controls.Add(menu);
        // After both `SetChildIndex` calls the order is view, menu, status bar, banner. WinForms
        // docks from the last index backward, so the banner takes the very top, the menu sits
        // below it, the status bar takes the bottom, and the view fills what remains.
        copyrightBanner.Font = interfaceFont; Controls.Add(copyrightBanner); Controls.SetChildIndex(menu, 0); Controls.SetChildIndex(view, 0);
        // If startup has not been marked verified when the 45-second timer fires, `Fail` is
        // called; the timer is stopped first so it fires only once.
        startupTimer.Interval = 45000; startupTimer.Tick += delegate { startupTimer.Stop(); if (!verified) Fail("The desktop engine did not finish loading within 45 seconds."); }; Load += async delegate { await InitializeWebView(); }; Shown += delegate { if (startMinimized) WindowState = FormWindowState.Minimized; };
        FormClosing += SaveSessionOnClosing;
        // Disposal waits until the form has closed, so `SaveSessionOnClosing` can still use the
        // view while closing.
        FormClosed += delegate {
            startupTimer.Dispose();
            view.Dispose();
            interfaceFont.Dispose();
        };
        // Command items and the Export/Import menus start disabled; the constructor never enables
        // them.
        foreach (ToolStripMenuItem item in commandItems) item.Enabled = false;
        exportMenu.Enabled = importMenu.Enabled = false;
    }

    protected override void WndProc(ref Message message) {
        if (message.Msg == 0x0216) CaptionMoveSerial++; // WM_MOVING: a real restored-window move
        // A maximized borderless form does not produce a usable caption drag at
        // the top edge. Supplying its captured pointer lets the first WM_MOUSEMOVE
        // restore atomically at the cursor while the title text follows the drag.
        if (message.Msg == 0x00A1 && message.WParam == new IntPtr(2) && WindowState == FormWindowState.Maximized) {
            // The screen coordinates are read as signed 16-bit halves, so positions on monitors
            // left of or above the primary stay negative instead of wrapping.
            var lparamValue = message.LParam.ToInt64();
            BeginMaximizedCaptionPointer(new Point((short)(lparamValue & 0xffff), (short)((lparamValue >> 16) & 0xffff)));
            // Returning without the base handler keeps Windows from starting its own move of the
            // maximized window.
            message.Result = IntPtr.Zero;
            return;
        }
        if (message.Msg == 0x802A) { // second-instance wakes this one
            // Restores from minimized first, because showing and activating a minimized window
            // would leave it iconic.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate(); return;
        }
        // A borderless maximized form must stay inside the screen's working area.
        if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero) {
            // When maximized, the rectangle is replaced with the monitor's working area so the
            // window does not cover the taskbar.
            if (VasipCaption.IsZoomed(Handle)) {
                var rectangle = (VasipCaption.NativeRect)Marshal.PtrToStructure(message.LParam, typeof(VasipCaption.NativeRect));
                Rectangle working = Screen.FromHandle(Handle).WorkingArea;
                rectangle.Left = working.Left; rectangle.Top = working.Top;
                rectangle.Right = working.Right; rectangle.Bottom = working.Bottom;
                Marshal.StructureToPtr(rectangle, message.LParam, false);
            }
            message.Result = IntPtr.Zero; return;
        }
        // WM_NCHITTEST: the value returned tells Windows which part of the window lies under the
        // cursor.
        if (message.Msg == 0x0084) { // custom borderless resize and dark copyright caption
            long screen = message.LParam.ToInt64();
            Point point = PointToClient(new Point((short)(screen & 0xffff), (short)((screen >> 16) & 0xffff)));
            // Banner buttons and the link report client area so the banner control receives their
            // clicks. The outer 2-pixel top row and right column are excluded, leaving them for
            // resizing.
            if (copyrightBanner != null && point.Y >= 2 && point.Y < copyrightBanner.Bottom && point.X < ClientSize.Width - 2
                && (copyrightBanner.ButtonBounds.Contains(point) || copyrightBanner.LinkBounds.Contains(point))) {
                message.Result = (IntPtr)1; // caption buttons and link stay clickable
                return;
            }
            // Points within this border width of a client edge count as resize edges.
            int resizeBorder = VasipCaption.ResizeBorder(Handle);
            bool left = point.X < resizeBorder, right = point.X >= ClientSize.Width - resizeBorder;
            bool top = point.Y < resizeBorder, bottom = point.Y >= ClientSize.Height - resizeBorder;
            // Corners and edges must remain resizable even above the banner.
            if (WindowState != FormWindowState.Maximized && (left || right || top || bottom)) {
                // Maps edges to the Win32 sizing codes; with an 8-pixel border, point (3,3) is top
                // and left and returns 13 (top-left corner), and a point only on the right edge
                // returns 11. Maximized windows skip this so they cannot be resized.
                message.Result = (IntPtr)(top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : (left ? 10 : 11));
                return;
            }
            if (copyrightBanner != null && point.Y < copyrightBanner.Bottom) {
                // The first 28 pixels of the banner act as the system-menu area and the rest as
                // caption, so Windows handles dragging and double-click maximizing there.
                message.Result = (IntPtr)(copyrightBanner.ButtonBounds.Contains(point) ? 1 : point.X < 28 ? 3 : 2); // controls, system menu, otherwise caption
                return;
            }
        }
        // Everything else goes to the default handler; after WM_ACTIVATE, WM_SIZE or WM_DPICHANGED
        // the caption frame is updated to match the new state.
        base.WndProc(ref message); if (message.Msg == 0x0006 || message.Msg == 0x0005 || message.Msg == 0x02e0) UpdateCaptionFrame();
    }
    /// <summary>
    /// Clears WS_CAPTION but sets the system-menu, sizing-frame, minimize-box and maximize-box
    /// styles, so Windows keeps treating the window as sizable, minimizable and maximizable while
    /// no caption is drawn.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.Style &= ~0x00C00000; p.Style |= 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000; return p; }}
}
