/*
 * Tests the installer in two ways: in process, by calling Options, Shortcuts, Engine, Transaction
 * and SetupWindow directly, and as a user would, by running the built setup exe and its
 * uninstaller under mono. For interactive runs, xdotool sends keys to the setup windows. Each test
 * instance gets its own root folder and uninstall key name, and Switches points the install
 * folder, shortcut folders, log and key into them. Start records every process it launches so
 * Dispose can end it before the folder and key are deleted. Press only reaches windows that were
 * absent when Interactive was called, so Interactive must come first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VasipInstaller;
using Xunit;

namespace VasipTests {
// Run apart from other tests, so no other window takes the keys sent to setup's windows.
[CollectionDefinition("Installer",DisableParallelization=true)] public sealed class InstallerCollection {}
/// <summary>
/// The installer's own code in process, and each user job through the built setup exe run with
/// mono and MONO_IOMAP=all on a temp folder and a unique test uninstall key.
/// </summary>
[Collection("Installer")] public sealed class InstallerTests : IDisposable {
    /// <summary>
    /// The assembly that defines Options is the setup exe itself, so out-of-process tests run this
    /// path.
    /// </summary>
    private static readonly string Setup=typeof(Options).Assembly.Location;
    /// <summary>
    /// Both the folder and the key carry a fresh Guid, so no test sees another's files or registry
    /// entry.
    /// </summary>
    private readonly string root=Path.Combine(Path.GetTempPath(),"vasip-installer-"+Guid.NewGuid().ToString("N")), key="Galritro.VASIP2.Test"+Guid.NewGuid().ToString("N");
    private string App => Path.Combine(root,"app");
    private string Log => Path.Combine(root,"setup.log");
    private string[] Links => new[]{Path.Combine(root,"start","VASIP 2.lnk"),Path.Combine(root,"desk","VASIP 2.lnk")};
    /// <summary>
    /// Window ids already handled, or already open before Interactive, which Press must skip.
    /// </summary>
    private readonly HashSet<string> pressed=new HashSet<string>();
    /// <summary>
    /// Every process that Start launched, so Dispose can end any that are still running.
    /// </summary>
    private readonly List<Process> started=new List<Process>();
    /// <summary>
    /// tmp must exist first, because Start points TMPDIR at it and UnknownSwitchFails reads the
    /// default log there.
    /// </summary>
    public InstallerTests() { Directory.CreateDirectory(Path.Combine(root,"tmp")); }
    public void Dispose() {
        // A run that a failed test left waiting at a window is ended before its folder goes.
        foreach(var process in started) using(process) try { if(!process.HasExited) { process.Kill(); process.WaitForExit(10000); } } catch(InvalidOperationException) {}
        // With false, a key that was never written raises no error, so tests that did not install
        // still dispose.
        Registry.CurrentUser.DeleteSubKey(Program.RegistryPath+key,false);
        // A file still held open leaves the folder behind rather than failing a test whose
        // assertions have already run.
        try { Directory.Delete(root,true); } catch(IOException) {}
    }
    /// <summary>
    /// The fixed switches come first and extra ones follow: Switches("/S","/NoLaunch") yields six
    /// paths and flags, then those two.
    /// </summary>
    private string[] Switches(params string[] extra) { return new[]{"/D="+App,"/StartMenuDir="+Path.Combine(root,"start"),"/DesktopDir="+Path.Combine(root,"desk"),"/Desktop","/Log="+Log,"/UninstallKeyName="+key}.Concat(extra).ToArray(); }
    /// <summary>Starts an exe under mono as a user would; TMPDIR keeps its worker and scripts in the test folder.</summary>
    private Process Start(string exe, params string[] args) {
        // Each argument is wrapped in double quotes so paths with spaces, such as "VASIP 2.exe",
        // stay one argument.
        var start=new ProcessStartInfo("mono",string.Join(" ",new[]{exe}.Concat(args).Select(a=>"\""+a+"\""))){UseShellExecute=false};
        start.EnvironmentVariables["MONO_IOMAP"]="all"; start.EnvironmentVariables["TMPDIR"]=Path.Combine(root,"tmp");
        // The process is recorded before anything can fail, so Dispose kills it even if the test
        // aborts.
        var process=Process.Start(start); started.Add(process); return process;
    }
    /// <summary>
    /// Waits at most two minutes; on timeout the assertion fails and the live process is left for
    /// Dispose to kill.
    /// </summary>
    private int Run(string exe, params string[] args) { var process=Start(exe,args); Assert.True(process.WaitForExit(120000),"timed out"); return process.ExitCode; }
    private string LogText => File.Exists(Log) ? File.ReadAllText(Log) : "";
    /// <summary>
    /// Shared with AppTests; it returns xdotool's standard output, read to the end before waiting
    /// so the pipe cannot fill.
    /// </summary>
    internal static string Xdotool(string args) {
        using(var process=Process.Start(new ProcessStartInfo("xdotool",args){UseShellExecute=false,RedirectStandardOutput=true})) { var text=process.StandardOutput.ReadToEnd(); process.WaitForExit(); return text; }
    }
    /// <summary>
    /// Anchored on both ends, this matches only windows titled exactly Program.Title and returns
    /// one trimmed id per line.
    /// </summary>
    private static IEnumerable<string> Windows() { return Xdotool("search --onlyvisible --name \"^"+Program.Title+"$\"").Split('\n').Select(s=>s.Trim()).Where(s=>s!=""); }
    /// <summary>Starts setup for a user at the screen; windows already open are not its own (X reuses the ids of closed ones).</summary>
    private Process Interactive(string exe, params string[] args) { pressed.Clear(); pressed.UnionWith(Windows()); return Start(exe,args); }
    /// <summary>Waits for a setup window or message box not pressed before, focuses it and sends a key.</summary>
    private void Press(string keys) {
        // Polls every 300 ms for up to 60 seconds.
        for(var until=DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow<until; Thread.Sleep(300)) {
            // Takes the last listed id that has not been pressed yet.
            var window=Windows().LastOrDefault(s=>!pressed.Contains(s));
            if(window==null) continue;
            // The id is marked before the keys go out, so the next Press waits for a new window
            // such as the following page or a message box.
            pressed.Add(window); Thread.Sleep(700); Xdotool("windowfocus --sync "+window); Xdotool("key "+keys); return;
        }
        // Sixty seconds passed without any new setup window.
        throw new TimeoutException("No setup window appeared.");
    }
    /// <summary>
    /// Silent install with the test switches plus any extra ones; returns setup's exit code.
    /// </summary>
    private int Install(params string[] extra) { return Run(Setup,Switches(new[]{"/S"}.Concat(extra).ToArray())); }
    private void AssertInstalled(bool desktop=true) {
        // The record lists every payload file plus two more entries, matching the uninstaller and
        // record entries built in ReadRecordRefuses.
        var record=Engine.ReadRecord(App,true); Assert.Equal(Engine.Payload().Count+2,record.Files.Count);
        // Entries without a hash are skipped; the others must match the disk in hash, size and
        // write time.
        foreach(var file in record.Files.Where(f=>f.Sha256!=null)) {
            var path=Path.Combine(App,file.Path); Assert.Equal(file.Sha256,Engine.Hash(path)); Assert.Equal(file.Size,new FileInfo(path).Length);
            // Mono sets file times to the microsecond.
            Assert.InRange((File.GetLastWriteTimeUtc(path)-DateTimeOffset.Parse(file.Timestamp).UtcDateTime).TotalMilliseconds,-0.01,0.01);
        }
        // The uninstaller must be left in the app folder.
        Assert.True(File.Exists(Path.Combine(App,Program.Uninstaller)));
        // The registration lives under the test's own key, so it can be checked and later deleted
        // on its own.
        using(var registration=Registry.CurrentUser.OpenSubKey(Program.RegistryPath+key)) {
            Assert.Equal(App,registration.GetValue("InstallLocation")); Assert.Equal("2.0.21",registration.GetValue("DisplayVersion"));
            Assert.Contains("/S",(string)registration.GetValue("QuietUninstallString"));
        }
        // When desktop is false, only the first link, the Start menu one, is checked.
        foreach(var link in desktop?Links:Links.Take(1)) Assert.True(Shortcuts.PointsTo(link,Path.Combine(App,"VASIP 2.exe")),link);
    }
    private void AssertRemoved() {
        // Both the main exe and the install record must be gone.
        Assert.False(File.Exists(Path.Combine(App,"VASIP 2.exe"))); Assert.False(File.Exists(Path.Combine(App,Program.RecordName)));
        Assert.DoesNotContain(Links,File.Exists);
        // Mono stores CurrentUser registry keys as folders under ~/.mono/registry, with slashes
        // for backslashes and lower-cased names, so the key's folder must not exist.
        Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),".mono","registry","CurrentUser",Program.RegistryPath.Replace('\\','/').ToLowerInvariant()+key.ToLowerInvariant())));
    }
    /// <summary>The running app from this folder, found by its own image as CheckRunning does.</summary>
    private Process Running() { return Process.GetProcessesByName("mono-sgen").FirstOrDefault(p=>{ try { return Paths.Same(Engine.Image(p),Path.Combine(App,"VASIP 2.exe")); } catch(Exception) { return false; } }); }

    [Fact] public void OptionsParse() {
        // A lower-case /d= is accepted, and a relative folder is resolved against root with its
        // trailing slash dropped: "sub/app/" becomes root/sub/app.
        var o=Options.Parse(new[]{"/S","/d=sub/app/","/NoShortcuts","/Desktop","/UninstallKeyName=Galritro.VASIP2.Test1","/WorkerParent=7"},root);
        // With /NoShortcuts and /Desktop both given, NoDesktop and DesktopRequested are both true.
        Assert.True(o.Silent && o.NoShortcuts && o.NoDesktop && o.DesktopRequested && o.ExplicitFolder); Assert.Equal(Path.Combine(root,"sub","app"),o.Folder); Assert.Equal(7,o.WorkerParent); Assert.Equal("Galritro.VASIP2.Test1",o.Key);
        // A flag switch given a value is rejected.
        Assert.Contains("Unexpected value",Assert.Throws<ArgumentException>(()=>Options.Parse(new[]{"/S=1"},root)).Message);
        // A value switch with an empty value is rejected as missing.
        Assert.Contains("missing",Assert.Throws<ArgumentException>(()=>Options.Parse(new[]{"/D="},root)).Message);
        Assert.Contains("Unknown switch: /Bogus",Assert.Throws<ArgumentException>(()=>Options.Parse(new[]{"/Bogus"},root)).Message);
    }
    [Fact] public void ShortcutsReadBack() {
        string link=Path.Combine(root,"VASIP 2.lnk"), target=Path.Combine(root,"app dir","VASIP 2.exe"), other=Path.Combine(root,"other.exe");
        // The target folder name contains a space, which the read-back must survive.
        Shortcuts.Create(link,target,Path.GetDirectoryName(target));
        // 0x4C is the shell link header size, and the following 16 bytes are the shell link class
        // id.
        var bytes=File.ReadAllBytes(link); Assert.Equal(0x4C,bytes[0]); Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"),new Guid(bytes.Skip(4).Take(16).ToArray()));
        Assert.True(Shortcuts.PointsTo(link,target)); Assert.False(Shortcuts.PointsTo(link,other));
        // Creating over an existing link retargets it to the new target.
        Shortcuts.Create(link,other,root); Assert.True(Shortcuts.PointsTo(link,other)); Assert.False(Shortcuts.PointsTo(link,target));
        // A file that is not a link reads as false rather than throwing.
        File.WriteAllText(link,"not a link"); Assert.False(Shortcuts.PointsTo(link,other));
    }
    /// <summary>
    /// Each value selects one tamper action from the array below.
    /// </summary>
    [Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3), InlineData(4), InlineData(5), InlineData(6), InlineData(7), InlineData(8), InlineData(9)]
    public void ReadRecordRefuses(int tamper) {
        Directory.CreateDirectory(App);
        // A valid record lists every payload file plus the uninstaller and the record itself.
        var files=Engine.Payload().Concat(new[]{new PayloadFile{Path=Program.Uninstaller},new PayloadFile{Path=Program.RecordName}}).ToList();
        var record=new InstallRecord{Product=Program.ProductId,Schema=1,Version="2.0.21",Folder=App,Files=files,Shortcuts=Links.ToList(),UninstallKey=key};
        // The untouched record is accepted first, so any later refusal comes from the single
        // change.
        File.WriteAllText(Path.Combine(App,Program.RecordName),Program.Json.Serialize(record)); Assert.NotNull(Engine.ReadRecord(App,true));
        // In order: wrong product, wrong schema, wrong folder, a path escaping the folder, a file
        // outside the payload, a duplicate entry, the main exe missing, an unknown shortcut, a
        // relative shortcut, and a wrong uninstall key.
        new Action[]{
            ()=>record.Product="Other", ()=>record.Schema=2, ()=>record.Folder=root, ()=>files.Add(new PayloadFile{Path="../outside.txt"}), ()=>files.Add(new PayloadFile{Path="notes.txt"}),
            ()=>files.Add(files[0]), ()=>files.RemoveAll(f=>f.Path=="VASIP 2.exe"), ()=>record.Shortcuts.Add(Path.Combine(root,"Other.lnk")), ()=>record.Shortcuts.Add("VASIP 2.lnk"), ()=>record.UninstallKey="Other.Key",
        }[tamper]();
        File.WriteAllText(Path.Combine(App,Program.RecordName),Program.Json.Serialize(record));
        Assert.ThrowsAny<Exception>(()=>Engine.ReadRecord(App,true)); File.Delete(Path.Combine(App,Program.RecordName));
        // The second argument chooses how a missing record is handled: false returns null and true
        // throws IOException.
        Assert.Null(Engine.ReadRecord(App,false)); Assert.Contains("No installer manifest",Assert.Throws<IOException>(()=>Engine.ReadRecord(App,true)).Message);
    }
    [Fact] public void TransactionRollsBack() {
        var kept=Path.Combine(root,"app","kept.txt"); Directory.CreateDirectory(App); File.WriteAllText(kept,"original");
        using(var transaction=new Transaction(App)) {
            // Save is called before kept is overwritten and before added is first written, so
            // rollback can undo both.
            transaction.MakeDirectory(Path.Combine(App,"new","deep")); transaction.Save(kept); File.WriteAllText(kept,"replaced");
            var added=Path.Combine(App,"new","deep","added.txt"); transaction.Save(added); File.WriteAllText(added,"x");
            // After rollback only kept remains, and the new/deep tree is gone.
            transaction.Rollback(); transaction.RemoveRolledBackStage(); Assert.Equal(new[]{kept},Directory.GetFileSystemEntries(App));
        }
        // Once disposed, kept has its original text and root holds only app and tmp, so no stage
        // folder is left.
        Assert.Equal("original",File.ReadAllText(kept)); Assert.Equal(new[]{App,Path.Combine(root,"tmp")}.OrderBy(p=>p),Directory.GetDirectories(root).OrderBy(p=>p));
    }
    [Fact] public void SilentInstallAndAppStarts() {
        Assert.Equal(0,Install()); Assert.Contains("SUCCESS: Installed",LogText); AssertInstalled();
        // The app must still be running after 8 seconds; if it is, it is killed here.
        var app=Start(Path.Combine(App,"VASIP 2.exe")); Thread.Sleep(8000); var alive=!app.HasExited; if(alive) app.Kill();
        // The exit code is read only when the app has exited.
        Assert.True(alive,"The installed app exited at start with code "+(alive?0:app.ExitCode));
    }
    /// <summary>
    /// The second install, over the test's own install, drops the desktop link.
    /// </summary>
    [Fact] public void ReinstallOverOwnInstall() { Assert.Equal(0,Install()); Assert.Equal(0,Install("/NoDesktop")); AssertInstalled(false); Assert.False(File.Exists(Links[1])); }
    [Fact] public void ForeignFolderNeedsForce() {
        Directory.CreateDirectory(App); File.WriteAllText(Path.Combine(App,"foreign.txt"),"mine");
        // A folder with foreign content makes setup exit 1 without installing.
        Assert.Equal(1,Install()); Assert.Contains("not owned by this installer",LogText); Assert.False(File.Exists(Path.Combine(App,"VASIP 2.exe")));
        // With /Force the install proceeds, and the foreign file is kept.
        Assert.Equal(0,Install("/Force")); AssertInstalled(); Assert.True(File.Exists(Path.Combine(App,"foreign.txt")));
    }
    [Fact] public void FailurePartWayRollsBack() {
        // A folder where the record goes makes the install fail after files, shortcuts and key.
        Directory.CreateDirectory(Path.Combine(App,Program.RecordName));
        // Exit 1, with a logged rollback and its cause.
        Assert.Equal(1,Install("/Force")); Assert.Contains("ROLLBACK",LogText); Assert.Contains("A folder occupies",LogText);
        // Only the blocking folder remains, and files, links and key are all gone.
        Assert.Equal(new[]{Path.Combine(App,Program.RecordName)},Directory.GetFileSystemEntries(App)); AssertRemoved();
    }
    [Fact] public void InteractiveInstall() {
        // The first Return confirms the opening window and the second passes the prerequisite
        // warning.
        var setup=Interactive(Setup,Switches("/NoLaunch")); Press("Return"); Press("Return"); Assert.True(setup.WaitForExit(120000)); Assert.Equal(0,setup.ExitCode);
        // /NoLaunch was given, so no app from this folder may be running.
        Assert.Contains("A prerequisite was not detected",LogText); AssertInstalled(); Assert.Null(Running());
    }
    [Fact] public void InteractiveInstallLaunches() {
        // Without /NoLaunch, setup should start the installed app.
        var setup=Interactive(Setup,Switches()); Press("Return"); Press("Return"); Assert.True(setup.WaitForExit(120000)); Assert.Equal(0,setup.ExitCode);
        // Polls up to 40 times 250 ms, which is 10 seconds.
        Process app=null; for(int i=0; i<40 && (app=Running())==null; i++) Thread.Sleep(250);
        Assert.NotNull(app); app.Kill(); app.WaitForExit(10000);
    }
    [Fact] public void InteractiveCancel() {
        // Escape at the first window cancels with exit code 2.
        var setup=Interactive(Setup,Switches()); Press("Escape"); Assert.True(setup.WaitForExit(60000)); Assert.Equal(2,setup.ExitCode);
        // Escape at the second window, the prerequisite warning, also exits 2.
        setup=Interactive(Setup,Switches()); Press("Return"); Press("Escape"); Assert.True(setup.WaitForExit(60000)); Assert.Equal(2,setup.ExitCode);
        // Both cancellations are logged, and neither leaves a folder, link or key.
        Assert.Contains("CANCELLED: Setup closed",LogText); Assert.Contains("Setup cancelled at prerequisite warning",LogText); Assert.False(Directory.Exists(App)); AssertRemoved();
    }
    [Fact] public void ProgressThroughForm() {
        // The -1 and null start values show when the thread never set the results.
        var o=Options.Parse(Switches("/S","/NoLaunch"),root); Program.Options=o; int result=-1, value=-1; string text=null;
        // On its own thread, so an error box that nobody closes fails the test rather than hanging it.
        var thread=new Thread(()=>{ using(var window=new SetupWindow(o)) {
            // The last label holds the current status line.
            var bar=window.Controls.OfType<ProgressBar>().Single(); var current=window.Controls.OfType<Label>().Last();
            // Result, bar value and status are read right after the click.
            window.Show(); ((Button)window.AcceptButton).PerformClick(); result=window.Result; value=bar.Value; text=current.Text;
        } }){IsBackground=true};
        // Windows Forms needs an STA thread; as a background thread, a hung one doesn't keep the
        // test run alive.
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); Assert.True(thread.Join(120000),"The setup window did not finish.");
        // A finished form shows 100 percent and leaves a valid record.
        Assert.Equal(0,result); Assert.Equal(100,value); Assert.Equal("Installation complete.",text); Assert.NotNull(Engine.ReadRecord(App,true));
    }
    private void Uninstall(bool silent) {
        // A marker under the app's local data folder stands for user data that uninstall must
        // keep.
        Assert.Equal(0,Install()); var data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VASIP2"); Directory.CreateDirectory(data);
        // The key in its name keeps this marker apart from other runs' markers.
        var marker=Path.Combine(data,"installer-test-"+key+".txt"); File.WriteAllText(marker,"user data");
        try {
            var uninstaller=Path.Combine(App,Program.Uninstaller);
            // The silent uninstaller must exit 0.
            if(silent) Assert.Equal(0,Run(uninstaller,"/S","/Log="+Log));
            else { var process=Interactive(uninstaller,"/Log="+Log); Press("Return"); Press("Return"); Assert.True(process.WaitForExit(120000)); Assert.Equal(0,process.ExitCode); }
            // The app folder is removed entirely, while the user data marker survives.
            Assert.Contains("SUCCESS: Uninstalled",LogText); AssertRemoved(); Assert.False(Directory.Exists(App)); Assert.True(File.Exists(marker));
            // The detached cleanup script removes the worker copy, the stage and itself.
            for(int i=0; i<240 && Directory.EnumerateFileSystemEntries(Path.Combine(root,"tmp")).Concat(Directory.EnumerateDirectories(root,".vasip-setup-*")).Any(); i++) Thread.Sleep(250);
            // After up to 240 times 250 ms, which is 60 seconds, tmp and any .vasip-setup-*
            // folders in root must be empty.
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root,"tmp"))); Assert.Empty(Directory.EnumerateDirectories(root,".vasip-setup-*"));
        } finally { File.Delete(marker); }
    }
    /// <summary>
    /// Uninstalls with /S.
    /// </summary>
    [Fact] public void SilentUninstall() { Uninstall(true); }
    /// <summary>
    /// Uninstalls by pressing Return twice at its windows.
    /// </summary>
    [Fact] public void InteractiveUninstall() { Uninstall(false); }
    [Fact] public void TamperedManifestRefused() {
        Assert.Equal(0,Install()); var path=Path.Combine(App,Program.RecordName);
        // Redirects the config entry to a path outside the install folder.
        File.WriteAllText(path,File.ReadAllText(path).Replace("\"Path\":\"VASIP 2.exe.config\"","\"Path\":\"../foreign.txt\""));
        // The uninstaller refuses the record with exit 1 and names the bad path.
        Assert.Equal(1,Run(Path.Combine(App,Program.Uninstaller),"/S","/Log="+Log)); Assert.Contains("Invalid relative filename in manifest: ../foreign.txt",LogText);
        // Nothing is deleted once the record is refused.
        Assert.True(File.Exists(Path.Combine(App,"VASIP 2.exe")));
    }
    [Fact] public void RenderUI() {
        // Setup renders its window to a PNG file and exits 0.
        var png=Path.Combine(root,"out.png"); Assert.Equal(0,Run(Setup,"/RenderUI="+png,"/Log="+Log)); Assert.Contains("SUCCESS: Rendered",LogText);
        // Bytes 16 to 19 are the big-endian image width, so bytes 18 and 19 give at least 500 for
        // widths under 65536.
        var bytes=File.ReadAllBytes(png); Assert.Equal(new byte[]{0x89,(byte)'P',(byte)'N',(byte)'G'},bytes.Take(4)); Assert.True((bytes[18]<<8|bytes[19])>=500 && bytes.Length>4000);
    }
    /// <summary>
    /// An unknown switch makes setup exit 1.
    /// </summary>
    [Fact] public void UnknownSwitchFails() {
        // The switches are not parsed, so the log is the default one in the temp folder.
        Assert.Equal(1,Run(Setup,"/Log="+Log,"/Bogus")); Assert.Contains("Unknown switch: /Bogus",File.ReadAllText(Path.Combine(root,"tmp","VASIP-2.0.21-Setup.log")));
    }
}
}
