/*
 * Builds a modal dialog at run time with five drop-down rows (palette, font, graph size, density,
 * motion), each prefilled from the given state. When OK is pressed it returns the chosen strings
 * as a new AppearanceResult, and otherwise it returns null. All rows and buttons share one
 * 12-point font, which the using block disposes together with the form when Show returns.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The choices of View > Graphic interface; the values are the ones the page's appearance accepts.
/// </summary>
internal sealed class AppearanceResult
{
    internal string Palette, Font, Size, Density, Motion;
}

internal static class AppearanceDialog
{
    internal static readonly string[] Palettes = { "light", "dark", "blue", "contrast" };
    internal static readonly string[] Fonts = { "Segoe UI", "Arial", "Calibri", "Verdana", "Georgia", "Times New Roman", "Consolas" };

    /// <summary>
    /// Shows the choices with the current state selected; null when cancelled.
    /// </summary>
    internal static AppearanceResult Show(IWin32Window owner, AppearanceResult state)
    {
        // When the owner is a Control, its font family is reused at 12 points; any other owner,
        // including null, falls back to Segoe UI.
        using (var uiFont = new Font(owner is Control ? ((Control)owner).Font.FontFamily.Name : "Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point))
        using (var form = new Form())
        {
            form.Text = "Graphic interface";
            form.Font = uiFont;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Padding = new Padding(16), AutoSize = true };
            // Each row is a label and a fixed list; a saved value outside the list selects the
            // first entry.
            Func<string, string[], string, ComboBox> row = (title, values, current) =>
            {
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = uiFont };
                box.Items.AddRange(values);
                // For example, "dark" is index 1 of Palettes and is selected; "sepia" gives
                // IndexOf -1, which Math.Max raises to 0, so "light" is shown.
                box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
                grid.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left, Font = uiFont });
                grid.Controls.Add(box);
                return box;
            };
            // state must not be null, since each row reads one of its fields directly.
            var palette = row("Palette", Palettes, state.Palette);
            var font = row("Font", Fonts, state.Font);
            var size = row("Graph size", new[] { "standard", "large" }, state.Size);
            var density = row("Density", new[] { "comfortable", "compact" }, state.Density);
            var motion = row("Motion", new[] { "full", "reduced" }, state.Motion);
            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow the first button added sits rightmost, so Cancel ends up to
            // the right of OK; Enter presses OK and Escape presses Cancel.
            foreach (var result in new[] { DialogResult.Cancel, DialogResult.OK })
            {
                var button = new Button { Text = result.ToString(), DialogResult = result, Font = uiFont, Size = new Size(100, 36) };
                buttonPanel.Controls.Add(button);
                if (result == DialogResult.OK) form.AcceptButton = button; else form.CancelButton = button;
            }
            form.Controls.Add(grid);
            form.Controls.Add(buttonPanel);
            form.ClientSize = new Size(440, 330);
            // Any way of closing other than OK, including Escape or the title-bar close box,
            // returns null.
            if (form.ShowDialog(owner) != DialogResult.OK) return null;
            // Each box is a DropDownList whose index was set to 0 or more, so each SelectedItem is
            // one of that row's listed strings.
            return new AppearanceResult { Palette = (string)palette.SelectedItem, Font = (string)font.SelectedItem, Size = (string)size.SelectedItem, Density = (string)density.SelectedItem, Motion = (string)motion.SelectedItem };
        }
    }
}
