// Stands in for the WebView2 SDK's WinForms control (Microsoft.Web.WebView2.WinForms) on Linux: it
// paints the frames headless Chromium renders at the control's size and hands mouse and keyboard
// input to Chromium's page through the DevTools protocol.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2Environment environment;
        private Bitmap frame;
        private Size frameArea;
        private double zoom = 1;
        private int clicks, pressedAt;
        private Point pressedWhere;

        public WebView2()
        {
            // Mono paints nothing of a double-buffered control here; a frame covers the control anyway.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.Opaque, true);
            BackColor = Color.White;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The page's address; setting it navigates.</summary>
        [Browsable(false)]
        public Uri Source
        {
            get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
            // Setting Source before EnsureCoreWebView2Async throws a NullReferenceException here
            // because CoreWebView2 is still null, whereas WebView2 starts initialization itself
            // and navigates once the view is ready.
            set => CoreWebView2.Navigate(value.AbsoluteUri);
        }

        /// <summary>Applied to the page: its viewport is the control's size divided by the zoom, its frames drawn at the zoom's scale.</summary>
        public double ZoomFactor
        {
            get => zoom;
            set
            {
                zoom = value;
                Viewport();
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            this.environment = environment ?? await CoreWebView2Environment.CreateAsync();
            this.environment.DevTools.Ui = System.Threading.SynchronizationContext.Current ?? this.environment.DevTools.Ui;
            var view = await CoreWebView2.AttachAsync(this.environment);
            view.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
            view.PageEvent += Screencast;
            CoreWebView2 = view;
            await Viewport();
            await view.Call("Page.startScreencast", new { format = "jpeg", quality = 90 });
        }

        /// <summary>
        /// Called before EnsureCoreWebView2Async has finished, this and Reload throw a
        /// NullReferenceException in this stub, whereas WebView2 throws an
        /// InvalidOperationException.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

        public void Reload() => CoreWebView2.Reload();

        private Task Viewport() => CoreWebView2?.Call("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, (int)Math.Round(Width / zoom)), height = Math.Max(1, (int)Math.Round(Height / zoom)), deviceScaleFactor = zoom, mobile = false }) ?? Task.CompletedTask;

        private void Screencast(string method, Dictionary<string, object> e)
        {
            if (method != "Page.screencastFrame") return;
            CoreWebView2.Call("Page.screencastFrameAck", new { sessionId = e["sessionId"] });
            if (IsDisposed) return;
            Bitmap old = frame;
            frame = new Bitmap(new MemoryStream(Convert.FromBase64String((string)e["data"])));
            // A frame holds the viewport at its layout size (the device scale is left out of it); the zoom scales it onto the control.
            var metadata = (Dictionary<string, object>)e["metadata"];
            frameArea = new Size((int)Math.Round(Convert.ToDouble(metadata["deviceWidth"]) * zoom), (int)Math.Round(Convert.ToDouble(metadata["deviceHeight"]) * zoom));
            old?.Dispose();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (frame == null || frameArea != ClientSize) e.Graphics.Clear(BackColor);
            // Drawn over the area it covers, whatever resolution the JPEG claims.
            if (frame != null) e.Graphics.DrawImage(frame, new Rectangle(Point.Empty, frameArea));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Viewport();
        }

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Counted here, so a third quick press is a triple click for the page (WinForms counts two at most).
            bool again = Environment.TickCount - pressedAt < SystemInformation.DoubleClickTime && Math.Abs(e.X - pressedWhere.X) <= SystemInformation.DoubleClickSize.Width && Math.Abs(e.Y - pressedWhere.Y) <= SystemInformation.DoubleClickSize.Height;
            clicks = again ? clicks + 1 : 1;
            pressedAt = Environment.TickCount;
            pressedWhere = e.Location;
            Mouse("mousePressed", e, Buttons(MouseButtons) | Buttons(e.Button), clicks);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Mouse("mouseReleased", e, Buttons(MouseButtons) & ~Buttons(e.Button), clicks);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Mouse("mouseMoved", e, Buttons(MouseButtons), 0);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Mouse("mouseWheel", new MouseEventArgs(MouseButtons.None, 0, e.X, e.Y, e.Delta), Buttons(MouseButtons), 0);
        }

        private void Mouse(string type, MouseEventArgs e, int buttons, int clickCount) =>
            CoreWebView2?.Call("Input.dispatchMouseEvent", new
            {
                type, x = e.X / zoom, y = e.Y / zoom, clickCount, buttons, modifiers = Modifiers(ModifierKeys), deltaX = 0, deltaY = -e.Delta,
                button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none"
            });

        private static int Buttons(MouseButtons pressed) => ((pressed & MouseButtons.Left) != 0 ? 1 : 0) | ((pressed & MouseButtons.Right) != 0 ? 2 : 0) | ((pressed & MouseButtons.Middle) != 0 ? 4 : 0);

        private static int Modifiers(Keys keys) => ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 8 : 0);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            Key("rawKeyDown", e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            Key("keyUp", e);
        }

        /// <summary>Typed characters (and Enter) go to the page as text.</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.KeyChar >= ' ' || e.KeyChar == '\r') CoreWebView2?.Call("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString(), unmodifiedText = e.KeyChar.ToString(), modifiers = Modifiers(ModifierKeys) });
        }

        private void Key(string type, KeyEventArgs e) =>
            CoreWebView2?.Call("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, key = KeyName(e.KeyCode, e.Shift), modifiers = Modifiers(e.Modifiers) });

        /// <summary>The DOM key name of a WinForms key code.</summary>
        private static string KeyName(Keys key, bool shift)
        {
            switch (key)
            {
                case Keys.Enter: return "Enter";
                case Keys.Escape: return "Escape";
                case Keys.Back: return "Backspace";
                case Keys.Tab: return "Tab";
                case Keys.Delete: return "Delete";
                case Keys.Insert: return "Insert";
                case Keys.Space: return " ";
                case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down: return "Arrow" + key;
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.PageUp: return "PageUp";
                case Keys.PageDown: return "PageDown";
                case Keys.ShiftKey: return "Shift";
                case Keys.ControlKey: return "Control";
                case Keys.Menu: return "Alt";
            }
            if (key >= Keys.A && key <= Keys.Z) return shift ? key.ToString() : key.ToString().ToLowerInvariant();
            if (key >= Keys.D0 && key <= Keys.D9) return ((char)key).ToString();
            if (key >= Keys.F1 && key <= Keys.F24) return key.ToString();
            return "Unidentified";
        }

        /// <summary>Disposing the control ends Chromium; its profile folder stays.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This kills Chromium even when the environment was passed in and other controls
                // share it, whereas WebView2 closes only this control's view and the browser
                // process ends once no view uses it.
                environment?.Close();
                frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
