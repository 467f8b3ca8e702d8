/*
 * Puts the form through resize, maximize, minimize and restore using the banner's caption buttons,
 * and records caption geometry after each step. It then checks that activating the citation
 * switches the web view to "cite" and that the session capture is unchanged. All results are
 * written as JSON to captionVerificationPath. A helper sends left-button mouse events through the
 * DevTools protocol.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Vasip2Window : Form {
    private async Task VerifyCaption() {
        const int HTBOTTOMRIGHT = 17;
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_RESTORE = 0xF120;
        const int MinimizeButton = 0;
        const int MaximizeButton = 1;
        // This snapshot is compared as an exact string with a second capture at the end to set
        // reset.
        string scene = await Script("JSON.stringify(VasiSession.capture())", 5000);
        Rectangle original = RestoreBounds;
        WindowState = FormWindowState.Normal;
        var frames = new System.Collections.Generic.List<object>();
        Size = new Size(1280, 850);
        // Each 100 ms delay lets layout settle before geometry or state is read.
        await Task.Delay(100);
        frames.Add(CaptionGeometry());
        // A point two pixels inside the bottom-right corner must hit-test as the resize grip (17).
        bool wideMaximizable = CaptionHit(new Point(ClientSize.Width - 2, ClientSize.Height - 2)) == HTBOTTOMRIGHT;
        Size = new Size(640, 600);
        await Task.Delay(100);
        frames.Add(CaptionGeometry());
        copyrightBanner.InvokeCaptionButton(MaximizeButton);
        await Task.Delay(100);
        bool maximized = WindowState == FormWindowState.Maximized;
        frames.Add(CaptionGeometry());
        Rectangle working = Screen.FromHandle(Handle).WorkingArea;
        Point origin = PointToScreen(Point.Empty);
        // The client area must lie inside the working area, with one pixel of slack at the bottom.
        bool noDesktopTaskbar = origin.Y >= working.Top && origin.Y + ClientSize.Height <= working.Bottom + 1;
        copyrightBanner.InvokeCaptionButton(MinimizeButton);
        bool minimized = WindowState == FormWindowState.Minimized;
        SendMessage(Handle, WM_SYSCOMMAND, new IntPtr(SC_RESTORE), IntPtr.Zero);
        await Task.Delay(100);
        // If the restore leaves the window maximized, pressing maximize again toggles it back to
        // Normal.
        if (WindowState == FormWindowState.Maximized) {
            copyrightBanner.InvokeCaptionButton(MaximizeButton);
            await Task.Delay(100);
        }
        bool restored = WindowState == FormWindowState.Normal;
        Bounds = original;
        frames.Add(CaptionGeometry());
        await copyrightBanner.ActivateCitation();
        bool citationLink = await Script("VasipWorkspace.view", 5000) == json.Serialize("cite");
        string afterReset = await Script("JSON.stringify(VasiSession.capture())", 5000);
        bool reset = scene == afterReset;
        bool clean = frames.All(IsCleanFrame);
        bool accepted = clean && wideMaximizable && maximized && minimized && restored && noDesktopTaskbar && reset && citationLink;
        File.WriteAllText(captionVerificationPath, json.Serialize(new {
            accepted, citationLink, wideMaximizable, maximized, minimized,
            restored, noDesktopTaskbar, reset, origin, clientHeight = ClientSize.Height, working, frames
        }));
    }

    private async Task DispatchDragMouse(string type, double x, double y) {
        await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            json.Serialize(new {
                type, x, y, button = "left",
                buttons = type == "mouseReleased" ? 0 : 1,
                clickCount = type == "mousePressed" ? 1 : 0
            }));
    }
}
