/*
 * Entry point that parses options, logs, and runs one of four modes: render the window to a PNG,
 * act as an uninstall worker, install silently or through the window, or uninstall. Uninstall uses
 * two processes. The launched setup validates, copies itself to the temp folder, and runs that
 * copy with /WorkerParent set to its own ID. The worker checks that its parent's image hashes the
 * same as itself, then calls Engine.Uninstall. Leftover files are removed by a hidden PowerShell
 * script that waits for the listed processes to exit. Outside worker mode, a named mutex allows
 * only one setup or uninstall at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using static VasipInstaller.Engine;

namespace VasipInstaller {
internal static class Program {
    internal const string Title="VASIP 2.0.21 Setup", ProductId="Galritro.VASIP2.Setup", Uninstaller="Uninstall VASIP 2.exe", RecordName="install-manifest.json", RegistryPath="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
    /// <summary>
    /// The System folder, or the temp folder's root where there is none (Mono), is used as a
    /// working directory that no install or uninstall step will try to delete.
    /// </summary>
    internal static readonly string Self=Assembly.GetExecutingAssembly().Location, NeutralDirectory=Environment.GetFolderPath(Environment.SpecialFolder.System) is var system && system!="" ? system : Path.GetPathRoot(Path.GetTempPath());
    internal static Options Options;
    /// <summary>
    /// Allows JSON up to 8 MiB, which bounds the manifest and record files that can be read.
    /// </summary>
    internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
    /// <summary>
    /// Escapes for Windows argument parsing. Quotes gain a backslash and the backslashes before
    /// them are doubled, so a"b becomes "a\"b". Trailing backslashes are doubled too, so C:\x\
    /// becomes "C:\x\\".
    /// </summary>
    internal static string Quote(string value) { return "\""+System.Text.RegularExpressions.Regex.Replace(value,"(\\\\*)\"","$1$1\\\"").TrimEnd('\\')+new string('\\',value.Length-value.TrimEnd('\\').Length)+new string('\\',value.Length-value.TrimEnd('\\').Length)+"\""; }
    /// <summary>
    /// Before Options is parsed, logging goes to a file in the temp folder. The log directory is
    /// created on every call.
    /// </summary>
    internal static void Log(string text) { var path=Options==null?Path.Combine(Path.GetTempPath(),"VASIP-2.0.21-Setup.log"):Options.LogFile; Directory.CreateDirectory(Path.GetDirectoryName(path)); File.AppendAllText(path,DateTime.UtcNow.ToString("o")+" "+text+Environment.NewLine,new UTF8Encoding(false)); }
    /// <summary>
    /// Produces a PowerShell single-quoted literal, where quotes are doubled: O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    internal static string PsString(string text) { return "'"+text.Replace("'","''")+"'"; }
    internal static void ScheduleCleanup(IEnumerable<string> files, IEnumerable<string> directories, int parent) {
        var waits=new List<int>{Process.GetCurrentProcess().Id}; if(parent>0) waits.Add(parent);
        var script=Path.Combine(Path.GetTempPath(),"VASIP-Cleanup-"+Guid.NewGuid().ToString("N")+".ps1");
        var builder=new StringBuilder("$ErrorActionPreference='Stop'; try { ");
        // Waits first for this process and, when given, the parent, so nothing is deleted while
        // either may still hold the files open.
        foreach(var pid in waits) builder.Append("Wait-Process -Id "+pid+" -ErrorAction SilentlyContinue; ");
        // Retries up to 120 times, 500 ms apart (about a minute), and exits with 1 if anything is
        // still pending.
        builder.Append("for ($attempt=0; $attempt -lt 120; $attempt++) { $pending=$false; ");
        foreach(var file in files) builder.Append("try { if (Test-Path -LiteralPath "+PsString(file)+") { Remove-Item -LiteralPath "+PsString(file)+" -Force } } catch { $pending=$true }; ");
        foreach(var directory in directories) builder.Append("try { if (Test-Path -LiteralPath "+PsString(directory)+") { [IO.Directory]::Delete("+PsString(directory)+") } } catch { $pending=$true }; ");
        builder.Append("if (!$pending) { exit 0 }; Start-Sleep -Milliseconds 500 }; exit 1");
        // The script deletes itself in a finally block whatever the outcome.
        builder.Append(" } finally { Remove-Item -LiteralPath "+PsString(script)+" -Force }");
        // Falls back to pwsh when the Windows PowerShell path is absent.
        var powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe"); if(!File.Exists(powershell)) powershell="pwsh";
        var startInfo=new ProcessStartInfo(powershell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Quote(script)){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=NeutralDirectory};
        // Written with a BOM because Windows PowerShell reads BOM-less scripts in the ANSI code
        // page, which would garble non-ASCII paths.
        File.WriteAllText(script,builder.ToString(),new UTF8Encoding(true));
        try {
            // The script is not waited on, since it must outlive this process.
            using(Process.Start(startInfo)) {}
        } catch {
            // The script is deleted here only when the launch fails; otherwise it removes itself.
            File.Delete(script);
            throw;
        }
    }
    private static int DetachedUninstall(Options o) {
        // The worker copy is verified by hash, and a mismatched copy is deleted before failing.
        var worker=Path.Combine(Path.GetTempPath(),"VASIP-Setup-"+Guid.NewGuid().ToString("N")+".exe"); File.Copy(Self,worker); if(Hash(Self)!=Hash(worker)) { File.Delete(worker); throw new IOException("Temporary uninstaller verification failed."); }
        try {
            var arguments="/Uninstall /S "+Quote("/D="+o.Folder)+" "+Quote("/Log="+o.LogFile)+" /WorkerParent="+Process.GetCurrentProcess().Id;
            var start=new ProcessStartInfo(worker,arguments){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=NeutralDirectory};
            using(var process=Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
        } finally { ScheduleCleanup(new[]{worker},new string[0],0); }
    }
    [STAThread] private static int Main(string[] args) {
        int code=1;
        try {
            var nativeCurrentDirectory=Environment.CurrentDirectory;
            // The working directory moves to NeutralDirectory so it does not keep the target
            // folder in use; the original is handed to Options.Parse.
            Environment.CurrentDirectory=NeutralDirectory;
            Options=VasipInstaller.Options.Parse(args,nativeCurrentDirectory);
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Log("BEGIN: "+(Options.Uninstall?"uninstall":Options.Render!=null?"render":"setup"));
            // Render mode draws the setup window into a PNG at the given path and exits without
            // installing.
            if(Options.Render!=null) { using(var window=new SetupWindow(Options)) { window.Show(); Application.DoEvents(); using(var bmp=new System.Drawing.Bitmap(window.Width,window.Height)) { window.DrawToBitmap(bmp,window.ClientRectangleWithFrame()); bmp.Save(Path.GetFullPath(Options.Render),System.Drawing.Imaging.ImageFormat.Png); } window.Close(); } Log("SUCCESS: Rendered setup window without installing."); return 0; }
            if(Options.WorkerParent>0) {
                // A worker must be uninstalling, run from under the temp folder, and sit outside
                // the target folder.
                if(!Options.Uninstall || Paths.Within(Self,Options.Folder) || !Paths.Within(Self,Path.GetTempPath())) throw new IOException("Invalid uninstall worker location.");
                // The parent's executable must hash the same as this worker, tying the worker to
                // the setup copy that launched it.
                using(var parent=Process.GetProcessById(Options.WorkerParent)) if(Hash(Image(parent))!=Hash(Self)) throw new IOException("The uninstall worker does not have a matching setup parent.");
                Engine.Uninstall(Options); return 0;
            }
            using(var mutex=new Mutex(false,"Local\\"+ProductId)) {
                // An abandoned mutex is treated as acquired.
                bool owned; try { owned=mutex.WaitOne(0); } catch(AbandonedMutexException) { owned=true; }
                if(!owned) throw new IOException("Another VASIP 2 setup or uninstall is already running.");
                try {
                    if(Options.Uninstall) {
                        if(!Options.Silent && MessageBox.Show("Remove VASIP 2 from this folder?\r\n"+Options.Folder+"\r\n\r\nYour sessions and logs in %LOCALAPPDATA%\\VASIP2 will be kept.",Title,MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) throw new OperationCanceledException("Uninstall cancelled.");
                        // The checks run in the parent so errors appear here; the worker repeats
                        // them when it calls Engine.Uninstall.
                        Paths.ValidateTarget(Options); ReadRecord(Options.Folder,true); CheckRunning(Options.Folder,Options.Silent); code=DetachedUninstall(Options);
                        if(!Options.Silent) MessageBox.Show(code==0?"VASIP 2 was removed. Your sessions and logs in %LOCALAPPDATA%\\VASIP2 were kept.":"Uninstall failed. See the setup log:\r\n"+Options.LogFile,Title);
                    } else if(Options.Silent) { Install(Options,!Options.NoShortcuts,Options.DesktopRequested && !Options.NoDesktop && !Options.NoShortcuts,(v,s)=>{}); code=0; }
                    else {
                        using(var form=new SetupWindow(Options)) { Application.Run(form); code=form.Result; }
                    }
                } finally { mutex.ReleaseMutex(); }
            }
        } catch(Exception ex) {
            try { Log("ERROR: "+ex.ToString()); } catch {}
            if(Options!=null && !Options.Silent) MessageBox.Show(ex.Message+"\r\n\r\nLog: "+Options.LogFile,Title,MessageBoxButtons.OK,MessageBoxIcon.Error);
            // Exit codes are 0 for success, 2 for cancellation and 1 for any other failure.
            code=ex is OperationCanceledException?2:1;
        }
        return code;
    }
}
}
