/*
 * Provides themed WinForms chrome: a colour table that paints tool strips and menus in two
 * colours, and a replacement for the standard message box. VasipColorTable reports one paper
 * colour for every background and gradient it overrides, and one selected colour for hovered and
 * pressed menu items. VasiDialogs.Show builds a fixed dialog whose height follows the measured
 * message text within fixed limits, shows it modally and returns the chosen button's result.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Because the gradient begin, middle and end colours are all identical, strips and margins paint
/// flat.
/// </summary>
internal sealed class VasipColorTable : ProfessionalColorTable
{
    private readonly System.Drawing.Color paper;
    private readonly System.Drawing.Color selected;

    internal VasipColorTable(System.Drawing.Color paper, System.Drawing.Color selected)
    {
        this.paper = paper;
        this.selected = selected;
        // With system colours turned off, the overridden properties are the ones the professional
        // renderer actually uses.
        UseSystemColors = false;
    }

    public override System.Drawing.Color ToolStripDropDownBackground { get { return paper; } }
    public override System.Drawing.Color MenuStripGradientBegin { get { return paper; } }
    public override System.Drawing.Color MenuStripGradientEnd { get { return paper; } }
    public override System.Drawing.Color ToolStripGradientBegin { get { return paper; } }
    public override System.Drawing.Color ToolStripGradientMiddle { get { return paper; } }
    public override System.Drawing.Color ToolStripGradientEnd { get { return paper; } }
    public override System.Drawing.Color StatusStripGradientBegin { get { return paper; } }
    public override System.Drawing.Color StatusStripGradientEnd { get { return paper; } }
    public override System.Drawing.Color ImageMarginGradientBegin { get { return paper; } }
    public override System.Drawing.Color ImageMarginGradientMiddle { get { return paper; } }
    public override System.Drawing.Color ImageMarginGradientEnd { get { return paper; } }
    public override System.Drawing.Color MenuItemSelected { get { return selected; } }
    public override System.Drawing.Color MenuItemSelectedGradientBegin { get { return selected; } }
    public override System.Drawing.Color MenuItemSelectedGradientEnd { get { return selected; } }
    public override System.Drawing.Color MenuItemPressedGradientBegin { get { return selected; } }
    public override System.Drawing.Color MenuItemPressedGradientMiddle { get { return selected; } }
    public override System.Drawing.Color MenuItemPressedGradientEnd { get { return selected; } }
}

internal static class VasiDialogs
{
    internal static DialogResult Show(IWin32Window owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // The owner's font family is reused when the owner is a Control; a null owner or one that
        // is not a Control falls back to Segoe UI, always at 12 points.
        using (var uiFont = new System.Drawing.Font(owner is Control ? ((Control)owner).Font.FontFamily.Name : "Segoe UI", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point))
        using (var form = new Form())
        {
            form.Text = title;
            form.Font = uiFont;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            // The message is measured with word wrapping at a 556-pixel width, which is less than
            // the 600-pixel client width so that the padded text box still fits.
            var measured = TextRenderer.MeasureText(message, uiFont, new System.Drawing.Size(556, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
            // The height is the measured text plus 90 for the button row and padding, kept between
            // 180 and three quarters of the primary screen's working area; for example, 40
            // measured pixels give 130, which is raised to 180, while 300 give 390.
            form.ClientSize = new System.Drawing.Size(600, Math.Max(180, Math.Min(measured + 90, Screen.PrimaryScreen.WorkingArea.Height * 3 / 4)));

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft };
            var text = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = uiFont,
                Text = message,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.SystemColors.Control,
                ForeColor = icon == MessageBoxIcon.Error ? System.Drawing.Color.Firebrick : System.Drawing.SystemColors.ControlText,
                DetectUrls = false,
                TabStop = false,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            body.Controls.Add(text);

            // Only YesNo produces two buttons; every other buttons value yields a single OK
            // button.
            foreach (var result in buttons == MessageBoxButtons.YesNo ? new[] { DialogResult.No, DialogResult.Yes } : new[] { DialogResult.OK })
            {
                var button = new Button { Text = result.ToString(), DialogResult = result, Font = uiFont, Size = new System.Drawing.Size(100, 36) };
                // The panel flows right to left, so the first button added, No, sits at the far
                // right with Yes to its left.
                buttonPanel.Controls.Add(button);
                // No or OK becomes both the accept and the cancel button, so Enter and Escape each
                // choose that safer result.
                if (result == DialogResult.No || result == DialogResult.OK) { form.AcceptButton = button; form.CancelButton = button; }
            }
            // The fill panel is added before the bottom-docked button row, so it is docked last
            // and fills only the space the button row leaves.
            form.Controls.Add(body);
            form.Controls.Add(buttonPanel);
            return form.ShowDialog(owner);
        }
    }
}
