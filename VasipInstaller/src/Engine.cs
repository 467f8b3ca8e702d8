/*
 * Installs and uninstalls a 14-file payload embedded in the setup executable, and reads and checks
 * the JSON record it leaves in the install folder. Install checks the target, running copies,
 * folder ownership and shortcuts. Inside a Transaction it then extracts and hash-checks each file,
 * copies the setup itself as the uninstaller, and writes the shortcuts, the uninstall registry key
 * and the record. Uninstall reads that record, passes every listed file and matching shortcut to a
 * Transaction, deletes the key, and schedules deferred cleanup before committing. On any
 * exception, both paths restore the registry snapshot, roll back and rethrow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using static VasipInstaller.Program;

namespace VasipInstaller {
internal static class Engine {
    /// <summary>
    /// Reads the embedded manifest again on every call, and nothing caches it. Its paths, sizes,
    /// hashes and timestamps define both what Install extracts and which names ReadRecord accepts.
    /// </summary>
    internal static List<PayloadFile> Payload() {
        using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload-manifest.json"))
        using(var r=new StreamReader(s)) return Json.Deserialize<List<PayloadFile>>(r.ReadToEnd());
    }
    /// <summary>
    /// Lowercase hex with no separators, so hashing bytes 0xAB 0x01 gives "ab01". Results compare
    /// directly with the manifest's Sha256 strings.
    /// </summary>
    internal static string Hash(string path) {
        using(var sha=SHA256.Create())
        using(var stream=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// The process's own executable. Mono reports its runtime as every process's main module, so
    /// where /proc lists the process's mappings the first mapped .exe is its image.
    /// </summary>
    internal static string Image(Process process) {
        var maps="/proc/"+process.Id+"/maps";
        // Each maps line is cut from its first '/', or kept whole when it has none, and the first
        // path ending in .exe wins. If no maps file exists (as on Windows) or no .exe is mapped,
        // MainModule is used instead.
        return (File.Exists(maps) ? File.ReadLines(maps).Select(l=>l.Substring(Math.Max(0,l.IndexOf('/')))).FirstOrDefault(p=>p.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) : null) ?? process.MainModule.FileName;
    }
    internal static InstallRecord ReadRecord(string folder, bool required) {
        // The required flag separates the two callers. Install accepts a missing record as a fresh
        // folder, while Uninstall and the post-install check treat it as an error.
        var path=Paths.Child(folder,RecordName); if(!File.Exists(path)) { if(required) throw new IOException("No installer manifest was found."); return null; }
        var record=Json.Deserialize<InstallRecord>(File.ReadAllText(path));
        // The recorded folder must equal the folder it was read from, so a record copied from
        // another location is rejected.
        if(record==null || record.Product!=ProductId || record.Schema!=1 || !Paths.Same(record.Folder,folder) || record.Files==null || record.Shortcuts==null) throw new IOException("The installation manifest is invalid.");
        Paths.ValidateKey(record.UninstallKey);
        // The allowed names are the payload paths plus the uninstaller and the record itself,
        // compared case-insensitively.
        var expected=new HashSet<string>(from p in Payload() select p.Path,StringComparer.OrdinalIgnoreCase); expected.Add(Uninstaller); expected.Add(RecordName);
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths.Child is called only for its path validation. Names that differ only by case count
        // as duplicates.
        foreach(var item in record.Files) { Paths.Child(folder,item.Path); if(!expected.Contains(item.Path)||!seen.Add(item.Path)) throw new IOException("Unexpected or duplicate manifest file: "+item.Path); }
        // These three entries must be present in every valid record, whatever else it lists.
        if(!seen.Contains(Uninstaller)||!seen.Contains(RecordName)||!seen.Contains("VASIP 2.exe")) throw new IOException("The installation manifest is incomplete.");
        // Shortcuts must be rooted and named exactly "VASIP 2.lnk"; the name check is
        // case-sensitive.
        foreach(var shortcut in record.Shortcuts) { Paths.NoLinkFile(shortcut); if(!Path.IsPathRooted(shortcut) || Path.GetFileName(shortcut)!="VASIP 2.lnk") throw new IOException("Invalid shortcut in installation manifest."); }
        return record;
    }
    /// <summary>
    /// Returns as soon as no matching process is found. Interactive runs let the user retry, while
    /// silent runs or Cancel end in the exception below.
    /// </summary>
    internal static void CheckRunning(string folder, bool silent) {
        do {
            bool running=false;
            // Under Mono the app runs as a "mono-sgen" process, so those are checked by image too.
            foreach(var process in Process.GetProcessesByName("VASIP 2").Concat(Process.GetProcessesByName("mono-sgen"))) using(process) {
                // InvalidOperationException, typically a process that has exited, is ignored. A
                // Win32Exception is fatal because the process's image cannot be confirmed.
                try { if(Paths.Same(Image(process),Path.Combine(folder,"VASIP 2.exe"))) running=true; }
                catch(InvalidOperationException) {}
                catch(Win32Exception) { throw new IOException("Cannot check a running VASIP 2 process. Close VASIP 2 and try again."); }
            }
            if(!running) return;
        } while(!silent && System.Windows.Forms.MessageBox.Show("Close VASIP 2 running from this folder, then choose Retry.",Title,System.Windows.Forms.MessageBoxButtons.RetryCancel,System.Windows.Forms.MessageBoxIcon.Information)==System.Windows.Forms.DialogResult.Retry);
        throw new IOException("VASIP 2 is running from the target folder.");
    }
    /// <summary>
    /// A missing key passes. An existing key passes only when its InstallLocation equals the
    /// folder, so a key without that value also throws.
    /// </summary>
    internal static void CheckKey(string name,string folder) {
        using(var key=Registry.CurrentUser.OpenSubKey(RegistryPath+name)) {
            if(key!=null && !string.Equals(key.GetValue("InstallLocation") as string,folder,StringComparison.OrdinalIgnoreCase)) throw new IOException("The uninstall key belongs to another installation: "+name);
        }
    }
    /// <summary>
    /// The progress callback receives a percentage from 0 to 100 and a message.
    /// </summary>
    internal static void Install(Options o, bool startMenu, bool desktop, Action<int,string> progress) {
        Paths.ValidateTarget(o); Prerequisites.Check(o); CheckRunning(o.Folder,o.Silent);
        if(Paths.Within(Self,o.Folder)) throw new IOException("Run setup from outside the target folder.");
        // Reinstalling over a recorded installation must reuse the recorded uninstall key.
        var existing=ReadRecord(o.Folder,false); if(existing!=null && existing.UninstallKey!=o.Key) throw new IOException("The target uses a different uninstall key.");
        // A non-empty folder without a record is refused unless /Force is given. In silent mode it
        // is refused outright; interactively the user must answer Yes.
        if(Directory.Exists(o.Folder) && Directory.EnumerateFileSystemEntries(o.Folder).Any() && existing==null && !o.Force && (o.Silent || System.Windows.Forms.MessageBox.Show("This folder contains files and was not made by this installer. Setup may replace files with the same names. Continue?",Title,System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Warning)!=System.Windows.Forms.DialogResult.Yes)) throw new IOException("Target folder is not empty and is not owned by this installer. Use /Force only after reviewing its contents.");
        var desired=new List<string>(); if(startMenu) desired.Add(Path.Combine(o.StartMenu,"VASIP 2.lnk")); if(desktop) desired.Add(Path.Combine(o.Desktop,"VASIP 2.lnk"));
        desired=desired.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var target=Path.Combine(o.Folder,"VASIP 2.exe");
        // Shortcuts from an earlier record are included so they also go through transaction.Save.
        // Only the desired ones are recreated later, and only those are recorded.
        var shortcutPaths=existing==null ? desired : desired.Concat(existing.Shortcuts).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Refuses to overwrite a shortcut at one of these paths that launches something other than
        // this installation's executable.
        foreach(var shortcut in shortcutPaths) { Paths.NoLinkFile(shortcut); if(Paths.Within(shortcut,o.Folder)) throw new IOException("Shortcut folders must be outside the installation folder."); if(File.Exists(shortcut) && !Shortcuts.PointsTo(shortcut,target)) throw new IOException("An existing shortcut points to another application: "+shortcut); }
        CheckKey(o.Key,o.Folder);
        // The snapshot is taken before any change. The flag is set before CreateSubKey, so a
        // failure partway through the key still triggers a restore.
        var registration=new RegistrySnapshot(o.Key); bool registered=false;
        using(var transaction=new Transaction(o.Folder)) {
            try {
                transaction.MakeDirectory(o.Folder); var payload=Payload();
                using(var payloadStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                using(var archive=new ZipArchive(payloadStream,ZipArchiveMode.Read)) {
                    // The count is fixed at 14 so a manifest and archive that agree with each
                    // other but differ from the built payload are still rejected.
                    if(archive.Entries.Count!=payload.Count || payload.Count!=14) throw new IOException("Unexpected embedded payload count.");
                    int i=0;
                    foreach(var item in payload) {
                        // transaction.Save runs before the file is written. FileMode.CreateNew
                        // then throws if anything still exists at the path.
                        var path=Paths.Child(o.Folder,item.Path); transaction.MakeDirectory(Path.GetDirectoryName(path)); transaction.Save(path,false);
                        // The entry's declared size is checked before extraction; the written size
                        // and hash are checked afterwards.
                        var entry=archive.GetEntry(item.Path); if(entry==null || entry.Length!=item.Size) throw new IOException("Invalid payload entry: "+item.Path);
                        using(var source=entry.Open()) using(var destination=new FileStream(path,FileMode.CreateNew)) source.CopyTo(destination);
                        if(new FileInfo(path).Length!=item.Size || Hash(path)!=item.Sha256) throw new IOException("SHA-256 verification failed: "+item.Path);
                        // Timestamps are parsed with the invariant culture and applied as UTC.
                        Paths.RetrySharing(()=>File.SetLastWriteTimeUtc(path,DateTimeOffset.Parse(item.Timestamp,CultureInfo.InvariantCulture).UtcDateTime));
                        // File copying fills 0-85%; with 14 files the first reports 85/14 = 6 and
                        // the last 85.
                        progress(((++i)*85)/payload.Count,item.Path);
                    }
                }
                // The uninstaller is a byte copy of the running setup, verified by comparing
                // hashes.
                var uninstaller=Path.Combine(o.Folder,Uninstaller); transaction.Save(uninstaller,false); File.Copy(Self,uninstaller); var expectedHash=Hash(Self);
                if(Hash(uninstaller)!=expectedHash) throw new IOException("Uninstaller verification failed.");
                foreach(var shortcut in shortcutPaths) { transaction.MakeDirectory(Path.GetDirectoryName(shortcut)); transaction.Save(shortcut,true); if(desired.Contains(shortcut)) Shortcuts.Create(shortcut,target,o.Folder); }
                registered=true;
                using(var key=Registry.CurrentUser.CreateSubKey(RegistryPath+o.Key)) {
                    key.SetValue("DisplayName","VASIP 2"); key.SetValue("DisplayVersion","2.0.21"); key.SetValue("Publisher","Example Publisher"); key.SetValue("InstallLocation",o.Folder);
                    // For a folder C:\Apps\V\ the command becomes "…\Uninstall VASIP 2.exe"
                    // /Uninstall "/D=C:\Apps\V\\", because Quote doubles the trailing backslash.
                    key.SetValue("DisplayIcon",Quote(target)+",0"); var uninstallCommand=Quote(uninstaller)+" /Uninstall "+Quote("/D="+o.Folder);
                    key.SetValue("UninstallString",uninstallCommand); key.SetValue("QuietUninstallString",uninstallCommand+" /S");
                    // Size in KiB, rounded up: 3,000,000 bytes gives (3,000,000+1023)/1024 = 2930.
                    key.SetValue("EstimatedSize",(int)((payload.Sum(p=>p.Size)+new FileInfo(uninstaller).Length+1023)/1024),RegistryValueKind.DWord); key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord); key.SetValue("URLInfoAbout","https://publisher.example/");
                }
                var files=new List<PayloadFile>(payload); files.Add(new PayloadFile{Path=Uninstaller,Size=new FileInfo(uninstaller).Length,Sha256=expectedHash,Timestamp=File.GetLastWriteTimeUtc(uninstaller).ToString("o")});
                // The record lists itself with no size or hash because it is written after this
                // list is built.
                files.Add(new PayloadFile{Path=RecordName,Size=0,Sha256=null,Timestamp=null});
                var record=new InstallRecord{Product=ProductId,Schema=1,Version="2.0.21",Folder=o.Folder,Files=files,Shortcuts=desired,UninstallKey=o.Key};
                var recordPath=Path.Combine(o.Folder,RecordName); transaction.Save(recordPath,false); File.WriteAllText(recordPath,Json.Serialize(record),new UTF8Encoding(false));
                // The record is read back with required=true, so any invalid content fails before
                // Commit and triggers the rollback.
                ReadRecord(o.Folder,true); transaction.Commit(); Log("SUCCESS: Installed VASIP 2.0.21 in "+o.Folder); progress(100,"Installation complete.");
            } catch {
                // Rollback sits in finally, so it runs even if restoring the registry throws; the
                // original exception is then rethrown.
                try { if(registered) registration.Restore(); }
                finally { transaction.Rollback(); transaction.RemoveRolledBackStage(); }
                Log("ROLLBACK: Restored files, shortcuts and uninstall registration."); throw;
            }
        }
    }
    internal static void Uninstall(Options o) {
        // ReadRecord supplies the uninstall key, and CheckKey refuses a key that names another
        // folder.
        Paths.ValidateTarget(o); CheckRunning(o.Folder,o.Silent); var record=ReadRecord(o.Folder,true); CheckKey(record.UninstallKey,o.Folder);
        var registration=new RegistrySnapshot(record.UninstallKey); bool registrationRemoved=false;
        using(var transaction=new Transaction(o.Folder)) {
            try {
                // Includes the uninstaller and the record. The detached flow runs a temporary
                // copy, so the installed uninstaller is not the running image.
                foreach(var item in record.Files) transaction.Save(Paths.Child(o.Folder,item.Path),false);
                foreach(var shortcut in record.Shortcuts) {
                    // Missing shortcuts are skipped, and shortcuts that now launch something else
                    // are left in place and logged.
                    if(!File.Exists(shortcut)) continue;
                    if(Shortcuts.PointsTo(shortcut,Path.Combine(o.Folder,"VASIP 2.exe"))) transaction.Save(shortcut,true);
                    else Log("KEPT: Shortcut now points elsewhere: "+shortcut);
                }
                registrationRemoved=true;
                Registry.CurrentUser.DeleteSubKey(RegistryPath+record.UninstallKey,false);
                // Scheduled before Commit. The script waits for this process and the WorkerParent
                // before deleting.
                ScheduleCleanup(transaction.CleanupFiles(),new[]{transaction.Stage},o.WorkerParent);
                transaction.Commit();
            } catch {
                try { if(registrationRemoved) registration.Restore(); }
                finally { transaction.Rollback(); transaction.RemoveRolledBackStage(); }
                Log("ROLLBACK: Uninstall restored files, shortcuts and registration."); throw;
            }
        }
        var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks up from each file's directory to the install folder. For example, "bin\x\a.dll"
        // adds Folder\bin\x, Folder\bin and Folder.
        foreach(var item in record.Files) for(var directory=Path.GetDirectoryName(Paths.Child(o.Folder,item.Path)); Paths.Within(directory,o.Folder); directory=Path.GetDirectoryName(directory)) { folders.Add(directory); if(Paths.Same(directory,o.Folder)) break; }
        // Longest paths first, so child folders are removed before their parents can be found
        // empty.
        foreach(var folder in folders.OrderByDescending(p=>p.Length)) Paths.DeleteEmpty(folder); Log("SUCCESS: Uninstalled VASIP 2. User data in %LOCALAPPDATA%\\VASIP2 (sessions and logs) was kept.");
    }
}
}
