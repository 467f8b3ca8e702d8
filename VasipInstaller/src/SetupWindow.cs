using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VasipInstaller {
/// <summary>
/// The interactive setup: target folder, shortcut choices, prerequisite status and progress.
/// Result is 0 when installed, 2 when cancelled and 1 when setup failed.
/// </summary>
internal sealed class SetupWindow : Form {
    internal int Result=2;
    private readonly Options options;
    private readonly TextBox folder=new TextBox{Location=new Point(16,40),Width=508};
    private readonly CheckBox startMenu=new CheckBox{Text="Create a Start menu shortcut",Location=new Point(16,76),AutoSize=true}, desktop=new CheckBox{Text="Create a desktop shortcut",Location=new Point(16,104),AutoSize=true};
    private readonly ProgressBar progress=new ProgressBar{Location=new Point(16,236),Size=new Size(508,20)};
    private readonly Label current=new Label{Location=new Point(16,262),Size=new Size(508,20),AutoEllipsis=true,Text="Ready to install."};
    private bool busy;
    internal SetupWindow(Options o) {
        options=o; Text=Program.Title; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(540,340);
        // Defaults match the silent path: Start menu unless /NoShortcuts, desktop only with
        // /Desktop and neither /NoDesktop nor /NoShortcuts.
        folder.Text=o.Folder; startMenu.Checked=!o.NoShortcuts; desktop.Checked=o.DesktopRequested && !o.NoDesktop && !o.NoShortcuts;
        var install=new Button{Text="Install",Location=new Point(340,294),Size=new Size(88,30)}; var cancel=new Button{Text="Cancel",Location=new Point(436,294),Size=new Size(88,30)};
        install.Click+=(s,e)=>Install(); cancel.Click+=(s,e)=>{ Program.Log("CANCELLED: Setup closed before installing."); Close(); };
        AcceptButton=install; CancelButton=cancel;
        // The window stays open while files are copied, since Install runs on this thread.
        FormClosing+=(s,e)=>e.Cancel=busy;
        Controls.AddRange(new Control[]{new Label{Text="Install VASIP 2 in this folder:",Location=new Point(16,16),AutoSize=true},folder,startMenu,desktop,new Label{Text="Prerequisites\r\n"+Prerequisites.Status(),Location=new Point(16,140),AutoSize=true},progress,current,install,cancel});
    }
    internal Rectangle ClientRectangleWithFrame() { return new Rectangle(Point.Empty,Size); }
    /// <summary>
    /// Mono's DrawToBitmap paints only the form itself, so each child is drawn over it at its
    /// place in the window; where the form already drew them (Windows) the pixels are the same.
    /// </summary>
    internal new void DrawToBitmap(Bitmap bitmap, Rectangle target) {
        base.DrawToBitmap(bitmap,target); var client=RectangleToScreen(ClientRectangle).Location;
        using(var graphics=Graphics.FromImage(bitmap))
            foreach(Control control in Controls) using(var part=new Bitmap(control.Width,control.Height)) { control.DrawToBitmap(part,new Rectangle(Point.Empty,control.Size)); graphics.DrawImage(part,control.Left+client.X-Left,control.Top+client.Y-Top); }
    }
    private void Install() {
        busy=true; foreach(Control control in Controls) if(control is ButtonBase || control is TextBox) control.Enabled=false;
        try {
            // Normalised as /D= is, so the record and the registry hold the same form.
            options.Folder=Paths.Full(folder.Text);
            Engine.Install(options,startMenu.Checked,desktop.Checked,(value,file)=>{ progress.Value=value; current.Text=file; Application.DoEvents(); });
            Result=0;
            if(!options.NoLaunch) using(Process.Start(new ProcessStartInfo(Path.Combine(options.Folder,"VASIP 2.exe")){UseShellExecute=false,WorkingDirectory=options.Folder})) {}
        } catch(Exception ex) {
            // A failed launch after a finished install still leaves Result 0.
            bool cancelled=ex is OperationCanceledException; Program.Log((cancelled?"CANCELLED: ":"ERROR: ")+ex); if(Result!=0) Result=cancelled?2:1;
            if(!cancelled) MessageBox.Show(ex.Message+"\r\n\r\nLog: "+options.LogFile,Program.Title,MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        busy=false; Close();
    }
}
}
