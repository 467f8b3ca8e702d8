/*
 * Draws a custom title bar inside the form's client area. It shows the form icon and title, a
 * centred underlined note taken from the control's own Text that acts as a citation link, and
 * three caption buttons. RefreshGeometry derives every hit rectangle from DPI and system metrics,
 * and painting, hit testing, the cursor and clicks all read those rectangles. Outside the buttons
 * and the link, WM_NCHITTEST answers HTTRANSPARENT, which passes the mouse to the window
 * underneath. Button clicks, mouse-downs, citation opening and maximized drags go to the owning
 * Vasip2Window, and do nothing when the control is hosted elsewhere.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class VasipCaption : Control
{
    private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
    internal static readonly Color BannerColor = Color.FromArgb(216, 237, 211);
    private readonly VasipCaptionButton[] buttons;
    [StructLayout(LayoutKind.Sequential)] internal struct Margins { public int Left, Right, Top, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect { public int Left, Top, Right, Bottom; }
    [DllImport("dwmapi.dll")]
    internal static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref Margins margins);
    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] internal static extern bool IsZoomed(IntPtr window);
    /// <summary>
    /// Resize border thickness for the window's DPI: the SM_CXFRAME metric plus the
    /// SM_CXPADDEDBORDER metric.
    /// </summary>
    internal static int ResizeBorder(IntPtr window)
    {
        var dpi = GetDpiForWindow(window);
        return GetSystemMetricsForDpi(32, dpi) + GetSystemMetricsForDpi(92, dpi);
    }
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window,
        int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
    internal Rectangle TitleBounds { get; private set; }
    internal Rectangle NoteBounds { get; private set; }
    internal Rectangle LinkBounds { get; private set; }
    internal Rectangle ButtonBounds { get; private set; }
    /// <summary>
    /// Returns an already completed false task when the control is not inside a Vasip2Window, so
    /// callers can always await the result.
    /// </summary>
    internal Task ActivateCitation()
    {
        var owner = FindForm() as Vasip2Window;
        return owner != null ? owner.OpenCitation() : Task.FromResult(false);
    }

    internal void InvokeCaptionButton(int index) { buttons[index].PerformClick(); }

    /// <summary>
    /// Splits ButtonBounds into thirds from its left edge. With a width of 138, an offset of 100
    /// gives 100/46 = 2, the Close button. Min(2, …) clamps the leftover pixels at the right edge,
    /// and Max(1, …) prevents division by zero when the width is under 3.
    /// </summary>
    internal async void ClickCaptionPoint(Point point)
    {
        if (ButtonBounds.Contains(point))
            InvokeCaptionButton(Math.Min(2, (point.X - ButtonBounds.Left) /
                Math.Max(1, ButtonBounds.Width / 3)));
        else if (LinkBounds.Contains(point)) await ActivateCitation();
    }

    /// <summary>
    /// True only when exactly three buttons exist and each of them is both visible and enabled.
    /// </summary>
    internal bool ButtonsReady
    {
        get { return buttons.Length == 3 &&
            buttons.All(button => button.Visible && button.Enabled); }
    }

    internal VasipCaption()
    {
        Height = 32;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.TitleBar;
        buttons = new[] { new VasipCaptionButton("Minimize", 0),
            new VasipCaptionButton("Maximize", 1), new VasipCaptionButton("Close", 2) };
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            buttons[i].Dock = DockStyle.Right;
            Controls.Add(buttons[i]);
            buttons[i].Click += delegate {
                var form = FindForm() as Vasip2Window;
                if (form == null) return;
                // Maps the button index to a standard system command: SC_MINIMIZE, SC_CLOSE, and
                // SC_RESTORE or SC_MAXIMIZE depending on the form's current state.
                int command = index == 0 ? 0xf020 : index == 2 ? 0xf060 :
                    form.WindowState == FormWindowState.Maximized ? 0xf120 : 0xF030;
                form.CaptionCommand(index, command);
            };
            buttons[i].MouseDown += delegate {
                var form = FindForm() as Vasip2Window;
                // Reports the button's Name, for example "Mouse down on captionClose".
                if (form != null) form.CaptionInput(
                    "Mouse down on " + buttons[index].Name);
            };
        }
    }

    internal void RefreshGeometry()
    {
        var form = FindForm();
        // Needs the form's handle for the DPI query, so it does nothing until the handle exists. A
        // later resize, text change or font change runs it again.
        if (form == null || !form.IsHandleCreated) return;
        uint dpi = GetDpiForWindow(form.Handle);
        // Caption height (SM_CYCAPTION) plus frame height (SM_CYFRAME), with a floor of 30 pixels.
        Height = Math.Max(30, GetSystemMetricsForDpi(4, dpi) + GetSystemMetricsForDpi(33, dpi));
        // 46 pixels at 96 DPI, scaled; at 144 DPI each button is 69 pixels wide.
        int width = (int)Math.Round(46.0 * dpi / 96.0);
        foreach (var button in buttons) { button.Width = width; button.Invalidate(); }
        buttons[1].AccessibleName = form.WindowState == FormWindowState.Maximized ? "Restore" : "Maximize";
        int buttonWidth = width * 3, buttonLeft = Math.Max(0, Width - buttonWidth);
        // When the control is narrower than three buttons, buttonLeft is 0 and ButtonBounds covers
        // the whole width.
        ButtonBounds = new Rectangle(buttonLeft, 0, Width - buttonLeft, Height);
        // The title starts 30 scaled pixels in, leaving room for the icon that OnPaint draws at x
        // = 7. Its width is clipped so it never reaches the buttons.
        int inset = (int)Math.Round(30.0 * dpi / 96.0);
        int titleWidth;
        // SystemFonts hands out a new font on each read, so it is disposed after use.
        using (var captionFont = SystemFonts.CaptionFont)
            titleWidth = TextRenderer.MeasureText(form.Text, captionFont, Size.Empty, TextFlags).Width;
        TitleBounds = new Rectangle(inset, 0, Math.Min(titleWidth,
            Math.Max(0, buttonLeft - inset)), Height);
        int gap = (int)Math.Round(8.0 * dpi / 96.0);
        int noteLeft = TitleBounds.Right + gap;
        // The note spans from the title plus a gap to the buttons minus a gap. Clamping to
        // noteLeft keeps its width at zero or more when space runs out.
        int noteRight = Math.Max(noteLeft, buttonLeft - gap);
        NoteBounds = Rectangle.FromLTRB(noteLeft, 0, noteRight, Height);
        using (var noteFont = new Font(Font, FontStyle.Bold | FontStyle.Underline))
        {
            var noteSize = TextRenderer.MeasureText(Text, noteFont, Size.Empty, TextFlags);
            int w = Math.Min(noteSize.Width, NoteBounds.Width);
            int h = Math.Min(noteSize.Height, Height);
            // Centres the measured note text inside NoteBounds, clipped to it. A 120-pixel text in
            // a 200-pixel note starts 40 pixels in.
            LinkBounds = new Rectangle(NoteBounds.Left + (NoteBounds.Width - w) / 2,
                (Height - h) / 2, w, h);
        }
        Invalidate();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); RefreshGeometry(); }
    protected override void OnTextChanged(EventArgs e)
    { base.OnTextChanged(e); AccessibleName = Text; RefreshGeometry(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); RefreshGeometry(); }

    protected override void WndProc(ref Message message)
    {
        const int WM_NCHITTEST = 0x0084;
        if (message.Msg == WM_NCHITTEST)
        {
            long raw = message.LParam.ToInt64();
            // The low and high words of lParam are signed screen coordinates. Casting each to
            // short keeps negative positions on monitors left of or above the primary one.
            var point = PointToClient(new Point((short)(raw & 0xffff), (short)((raw >> 16) & 0xffff)));
            var window = FindForm();
            int border = window == null ? 0 : ResizeBorder(window.Handle);
            // When the window is not maximized, the top, left and right edges of the caption stay
            // resize zones, even over the link.
            bool resizeBorder = window != null &&
                window.WindowState != FormWindowState.Maximized &&
                (point.Y < border || point.X < border || point.X >= Width - border);
            // Buttons always keep their hit test. The link keeps it only outside the resize zone,
            // and every other point falls through to the window underneath.
            if (!ButtonBounds.Contains(point) &&
                (!LinkBounds.Contains(point) || resizeBorder))
            {
                message.Result = (IntPtr)(-1);
                return;
            }
        }
        base.WndProc(ref message);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    { base.OnMouseDown(e); BeginCaptionPointer(e.Location, e.Button); }

    internal void BeginCaptionPointer(Point point, MouseButtons button)
    {
        // Only a left press on the link gets here. Other points of the bar are transparent to hit
        // testing and never reach this control.
        if (button != MouseButtons.Left || !LinkBounds.Contains(point)) return;
        var owner = FindForm() as Vasip2Window;
        if (owner == null) return;
        var screenPoint = PointToScreen(point);
        var before = owner.Bounds;
        var beforeState = owner.WindowState;
        int moveSerial = owner.CaptionMoveSerial;
        if (beforeState == FormWindowState.Maximized)
        {
            owner.BeginMaximizedCaptionPointer(screenPoint);
            return;
        }
        // Use the non-client move loop for restored and snapped windows.
        // Packed as an int, so a Y above the primary monitor still fits a 32-bit IntPtr.
        int captionPoint = ((ushort)screenPoint.Y << 16) | (ushort)screenPoint.X;
        ReleaseCapture();
        Cursor = Cursors.Default;
        // Sends WM_NCLBUTTONDOWN with HTCAPTION, which starts the system move loop. SendMessage
        // returns only when that loop ends, so the cursor is read afterwards.
        SendMessage(owner.Handle, 0xa1, (IntPtr)2, (IntPtr)captionPoint);
        var after = Cursor.Position;
        var dragSize = SystemInformation.DragSize;
        // The press counts as a click only when no move was recorded (same CaptionMoveSerial,
        // bounds and state) and the cursor stayed within half the system drag size. With a 4×4
        // drag size, that means less than 2 pixels on each axis.
        if (owner.CaptionMoveSerial == moveSerial && owner.Bounds == before &&
            owner.WindowState == beforeState &&
            Math.Abs(after.X - screenPoint.X) < dragSize.Width / 2 &&
            Math.Abs(after.Y - screenPoint.Y) < dragSize.Height / 2)
            ClickCaptionPoint(point);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    { base.OnMouseMove(e); Cursor = LinkBounds.Contains(e.Location) ? Cursors.Hand : Cursors.Default; }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Cursor = Cursors.Default; }
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Space) return;
        // Enter or Space opens the citation. SuppressKeyPress stops the key from also producing a
        // character message.
        e.Handled = e.SuppressKeyPress = true;
        await ActivateCitation();
    }

    protected override AccessibleObject CreateAccessibilityInstance() { return new CaptionAccessibility(this); }

    /// <summary>
    /// Adds the link as one extra child after the regular children (the caption buttons). A hit
    /// test inside the link's screen bounds returns the link.
    /// </summary>
    private sealed class CaptionAccessibility : ControlAccessibleObject
    {
        private readonly CaptionLinkAccessibility link;
        internal CaptionAccessibility(VasipCaption owner) : base(owner)
        { link = new CaptionLinkAccessibility(owner); }
        public override int GetChildCount() { return base.GetChildCount() + 1; }
        public override AccessibleObject GetChild(int index)
        { return index == base.GetChildCount() ? link : base.GetChild(index); }
        public override AccessibleObject HitTest(int x, int y)
        { return link.Bounds.Contains(x, y) ? link : base.HitTest(x, y); }
    }

    private sealed class CaptionLinkAccessibility : AccessibleObject
    {
        private readonly VasipCaption owner;
        internal CaptionLinkAccessibility(VasipCaption caption) { owner = caption; }
        /// <summary>
        /// The name always follows the caption's Text, and the setter ignores any value assigned to
        /// it.
        /// </summary>
        public override string Name { get { return owner.Text; } set { } }
        public override AccessibleRole Role { get { return AccessibleRole.Link; } }
        public override Rectangle Bounds { get { return owner.RectangleToScreen(owner.LinkBounds); } }
        public override AccessibleObject Parent { get { return owner.AccessibilityObject; } }
        public override string DefaultAction { get { return "Open Cite"; } }
        public override AccessibleStates State
        { get { return AccessibleStates.Focusable | (owner.Focused ? AccessibleStates.Focused : AccessibleStates.None); } }
        public override async void DoDefaultAction()
        { owner.Focus(); await owner.ActivateCitation(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var form = FindForm();
        if (form == null) return;
        int iconSize = SystemInformation.SmallIconSize.Width;
        // The icon sits 7 pixels from the left, centred vertically at the system small-icon size.
        if (form.Icon != null)
            e.Graphics.DrawIcon(form.Icon, new Rectangle(7, (Height - iconSize) / 2, iconSize, iconSize));
        using (var captionFont = SystemFonts.CaptionFont)
        TextRenderer.DrawText(e.Graphics, form.Text, captionFont, TitleBounds,
            Color.FromArgb(23, 56, 47), TextFormatFlags.EndEllipsis | TextFlags);
        // The note area is filled first so that text is never drawn over an older, wider title.
        using (var brush = new SolidBrush(BackColor))
            e.Graphics.FillRectangle(brush, NoteBounds);
        using (var font = new Font(Font, FontStyle.Bold | FontStyle.Underline))
        TextRenderer.DrawText(e.Graphics, Text, font, NoteBounds, Color.Black, BackColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFlags);
        // The focus rectangle sits 3 pixels inside the note and appears only while the caption has
        // focus and focus cues are on.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(e.Graphics,
                Rectangle.Inflate(NoteBounds, -3, -3), Color.Black, BackColor);
    }
}

internal sealed class VasipCaptionButton : Button
{
    private readonly int kind;
    /// <summary>
    /// The index passed in selects the glyph and hover colour: 0 minimize, 1 maximize or restore, 2
    /// close.
    /// </summary>
    internal VasipCaptionButton(string label, int index)
    {
        kind = index;
        AccessibleName = label;
        Name = "caption" + label;
        Width = 46;
        TabStop = false;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = VasipCaption.BannerColor;
        ForeColor = Color.FromArgb(23, 56, 47);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Hover is decided from the live cursor position at paint time. Enter and leave only
        // invalidate the button.
        bool hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
        var color = hot ? (kind == 2 ? Color.FromArgb(196, 43, 28) : Color.FromArgb(196, 222, 190)) : BackColor;
        e.Graphics.Clear(color);
        using (var pen = new Pen(hot && kind == 2 ? Color.White : Color.FromArgb(23, 56, 47), 1f))
        {
            // The glyph half-size is Height/7 with a minimum of 5, so a 32-pixel button uses 5.
            int x = Width / 2, y = Height / 2, d = Math.Max(5, Height / 7);
            if (kind == 0) e.Graphics.DrawLine(pen, x - d, y, x + d, y);
            else if (kind == 2)
            {
                e.Graphics.DrawLine(pen, x - d, y - d, x + d, y + d);
                e.Graphics.DrawLine(pen, x - d, y + d, x + d, y - d);
            }
            else if (FindForm() != null && FindForm().WindowState == FormWindowState.Maximized)
            {
                // The restore glyph draws a back square shifted up and right, fills the front
                // square's area with the background to hide the overlap, and then outlines the
                // front square.
                e.Graphics.DrawRectangle(pen, x - d + 2, y - d, 2 * d - 2, 2 * d - 2);
                using (var backing = new SolidBrush(color))
                    e.Graphics.FillRectangle(backing, x - d, y - d + 2, 2 * d - 2, 2 * d - 2);
                e.Graphics.DrawRectangle(pen, x - d, y - d + 2, 2 * d - 2, 2 * d - 2);
            }
            else e.Graphics.DrawRectangle(pen, x - d, y - d, 2 * d, 2 * d);
        }
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
}
