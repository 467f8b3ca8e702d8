/*
 * Supports a per-user Windows setup program: command-line switches become Options, target paths
 * and prerequisites are checked, and installed files and shortcuts are described by PayloadFile
 * and InstallRecord. Paths turns every folder into a full path and rejects unsafe manifest names,
 * reparse points and folders that overlap system or user locations. Transaction moves each file it
 * will replace into a random-named staging folder beside the target, so Rollback can put the
 * originals back newest first, while Dispose after Commit deletes those backups. RegistrySnapshot
 * captures the values of an uninstall registration under the current user so that Restore can
 * write them back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VasipInstaller
{
	/// <summary>
	/// One installed file entry, with its size, SHA-256 text and timestamp, as held in an
	/// InstallRecord's Files list.
	/// </summary>
	public sealed class PayloadFile
	{
		public string Path { get; set; }
		public long Size { get; set; }
		public string Sha256 { get; set; }
		public string Timestamp { get; set; }
	}

	/// <summary>
	/// Describes a whole installation: its folder, payload files, shortcut paths and the name of
	/// its uninstall registration key.
	/// </summary>
	public sealed class InstallRecord
	{
		public string Product { get; set; }
		public int Schema { get; set; }
		public string Version { get; set; }
		public string Folder { get; set; }
		public List<PayloadFile> Files { get; set; }
		public List<string> Shortcuts { get; set; }
		public string UninstallKey { get; set; }
	}

	// Command line
	internal sealed class Options
	{
		/// <summary>
		/// NoShortcuts also sets NoDesktop, and DesktopRequested is stored separately rather than
		/// clearing NoDesktop.
		/// </summary>
		internal bool Silent, NoShortcuts, NoDesktop, NoLaunch, Force, Uninstall, DesktopRequested;
		/// <summary>
		/// These defaults hold until a switch overrides them, and Parse then makes every path
		/// absolute against the launch directory.
		/// </summary>
		internal string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VASIP 2");
		internal string StartMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
		internal string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		/// <summary>
		/// Subkey name under Program.RegistryPath; ValidateKey accepts only this value or its
		/// Test-suffixed forms.
		/// </summary>
		internal string Key = "Galritro.VASIP2";
		internal string LogFile = Path.Combine(Path.GetTempPath(), "VASIP-2.0.21-Setup.log");
		internal string Render;
		/// <summary>
		/// Parsed from /workerparent as an invariant-culture integer; zero means the switch was
		/// absent.
		/// </summary>
		internal int WorkerParent;
		/// <summary>
		/// Set only by /d, so an uninstaller launch keeps a folder passed explicitly instead of
		/// using its own directory.
		/// </summary>
		internal bool ExplicitFolder;
		/// <summary>
		/// Each argument is split at its first '=' into a lower-cased name and a case-preserved
		/// value, so "/D=C:\Apps\X" gives name "/d" and value "C:\Apps\X". Unknown switches,
		/// missing values and values on flag switches throw ArgumentException, so a bad command
		/// line stops before any work starts.
		/// </summary>
		internal static Options Parse(string[] args, string launchDirectory)
		{
			Options o = new Options();
			foreach (string arg in args)
			{
				int equals = arg.IndexOf('=');
				string name = (equals < 0 ? arg : arg.Substring(0, equals)).ToLowerInvariant();
				string value = equals < 0 ? null : arg.Substring(equals + 1);
				switch (name)
				{
					case "/s": o.Silent = true; break;
					case "/noshortcuts": o.NoShortcuts = true; o.NoDesktop = true; break;
					case "/nodesktop": o.NoDesktop = true; break;
					case "/desktop": o.DesktopRequested = true; break;
					case "/nolaunch": o.NoLaunch = true; break;
					case "/force": o.Force = true; break;
					case "/uninstall": o.Uninstall = true; break;
					case "/d": o.Folder = Required(value); o.ExplicitFolder = true; break;
					case "/startmenudir": o.StartMenu = Required(value); break;
					case "/desktopdir": o.Desktop = Required(value); break;
					case "/uninstallkeyname": o.Key = Required(value); break;
					case "/log": o.LogFile = Required(value); break;
					case "/renderui": o.Render = Required(value); break;
					case "/workerparent": o.WorkerParent = int.Parse(Required(value), CultureInfo.InvariantCulture); break;
					default: throw new ArgumentException("Unknown switch: " + arg);
				}
				// The flag has already been applied by the switch above, but the whole parse still
				// fails if it carried a value, as in "/s=1".
				if (equals >= 0 && new[] { "/s", "/noshortcuts", "/nodesktop", "/desktop", "/nolaunch", "/force", "/uninstall" }.Contains(name))
					throw new ArgumentException("Unexpected value for " + name);
			}
			// Running under the uninstaller's filename forces uninstall mode, and the folder
			// defaults to the directory that executable sits in.
			if (Path.GetFileName(Program.Self).Equals(Program.Uninstaller, StringComparison.OrdinalIgnoreCase))
			{
				o.Uninstall = true;
				if (!o.ExplicitFolder) o.Folder = Path.GetDirectoryName(Program.Self);
			}
			// Path.Combine returns the second argument unchanged when it is rooted, so only
			// relative values are resolved against launchDirectory rather than the current
			// directory.
			o.Folder = Paths.Full(Path.Combine(launchDirectory, o.Folder));
			o.StartMenu = Paths.Full(Path.Combine(launchDirectory, o.StartMenu));
			o.Desktop = Paths.Full(Path.Combine(launchDirectory, o.Desktop));
			o.LogFile = Path.GetFullPath(Path.Combine(launchDirectory, o.LogFile));
			if (o.Render != null) o.Render = Path.GetFullPath(Path.Combine(launchDirectory, o.Render));
			Paths.ValidateKey(o.Key);
			return o;
		}
		private static string Required(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A switch value is missing.");
			return value;
		}
	}

	internal static class Paths
	{
		/// <summary>
		/// Normalizes a path for comparison: "C:\App\" and "C:\App" both become "C:\App".
		/// </summary>
		internal static string Full(string path)
		{
			return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
		}
		internal static bool Same(string a, string b)
		{
			return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
		}
		internal static bool Within(string path, string folder)
		{
			// The appended separator stops "C:\App2" from counting as inside "C:\App".
			return Same(path, folder) || Full(path).StartsWith(Full(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Walks from the full path up to its root and throws if any existing part is a symbolic
		/// link or junction; parts that do not exist yet are skipped, so a new target passes when
		/// its existing ancestors are plain.
		/// </summary>
		internal static void NoLinks(string path)
		{
			for (string item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
			{
				if (Directory.Exists(item) || File.Exists(item))
				{
					FileAttributes a = File.GetAttributes(item);
					if ((a & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links and junctions are not supported: " + item);
				}
			}
		}
		/// <summary>
		/// Only the final name is checked, unlike NoLinks: a folder or reparse point at the
		/// shortcut filename is rejected, and a missing file returns quietly.
		/// </summary>
		internal static void NoLinkFile(string path)
		{
			FileAttributes a;
			// A missing shortcut is an installation target, while an existing one is verified below.
			// Retrieve attributes once to avoid the race in a separate existence check.
			try { a = File.GetAttributes(path); }
			catch (FileNotFoundException) { return; }
			catch (DirectoryNotFoundException) { return; }
			if ((a & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
				throw new IOException("A shortcut filename must be a regular file: " + path);
		}
		/// <summary>
		/// Accepts only forward-slash relative names, so "bin/app.exe" maps to folder\bin\app.exe.
		/// "bin//app.exe", "bin/../x", backslashes, colons, a leading slash and parts ending in a
		/// dot or space all throw. The result must lie strictly inside folder and pass NoLinks.
		/// </summary>
		internal static string Child(string folder, string relative)
		{
			if (string.IsNullOrWhiteSpace(relative) || relative.Contains(@"\") || relative.Contains(":") || relative.StartsWith("/") || relative.Split('/').Any(p => p == "." || p == ".." || p.Length == 0 || p.EndsWith(".") || p.EndsWith(" ")))
				throw new IOException("Invalid relative filename in manifest: " + relative);
			string target = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', '\\')));
			if (!Within(target, folder) || Same(target, folder)) throw new IOException("Manifest path escapes installation folder.");
			NoLinks(target);
			return target;
		}
		internal static void ValidateKey(string key)
		{
			// The \A and \z anchors allow only letters, digits, dots and hyphens after the Test
			// suffix, so the name cannot reach another registry path.
			if (key != "Galritro.VASIP2" && !Regex.IsMatch(key, @"\AGalritro\.VASIP2\.Test(?:[A-Za-z0-9.-]*)\z"))
				throw new ArgumentException("Use Galritro.VASIP2 or a Galritro.VASIP2.Test name for the uninstall key.");
		}
		/// <summary>
		/// Removes the folder only if it exists and is empty. An IOException is retried up to 25
		/// attempts, 200 ms apart (about five seconds), before it propagates.
		/// </summary>
		internal static void DeleteEmpty(string path)
		{
			for (int attempt = 0; ; attempt++)
			{
				try { if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path); return; }
				catch (IOException) { if (attempt >= 24) throw; Thread.Sleep(200); }
			}
		}
		/// <summary>
		/// Retries only Win32 sharing (32) and lock (33) violations, read from the low 16 bits of
		/// HResult. Other IO errors throw at once, and the 25th failure is rethrown.
		/// </summary>
		internal static void RetrySharing(Action action)
		{
			for (int attempt = 0; ; attempt++)
			{
				try { action(); return; }
				catch (IOException error)
				{
					int code = error.HResult & 0xffff;
					// Virus scanners, indexers, and editors commonly hold files briefly.
					if ((code != 32 && code != 33) || attempt >= 24) throw;
					Thread.Sleep(200);
				}
			}
		}
		/// <summary>
		/// Rejects a target that equals or contains the drive root, the Windows, profile or local
		/// application data folder, or the product data folder, and also any target inside that
		/// data folder. The setup log must stay outside the target.
		/// </summary>
		internal static void ValidateTarget(Options o)
		{
			NoLinks(o.Folder);
			string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string[] forbidden = new[] { Path.GetPathRoot(o.Folder), Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), local, Path.Combine(local, "VASIP2") };
			foreach (string item in forbidden.Where(p => !string.IsNullOrEmpty(p)))
				if (Same(o.Folder, item) || Within(item, o.Folder)) throw new IOException("Choose a dedicated application folder.");
			if (Within(o.Folder, Path.Combine(local, "VASIP2"))) throw new IOException("The VASIP 2 data folder cannot be used for installation.");
			if (Within(o.LogFile, o.Folder)) throw new IOException("The setup log must be outside the installation folder.");
		}
	}

	internal static class Prerequisites
	{
		internal const string NetUrl = "https://dotnet.microsoft.com/en-us/download/dotnet-framework/net48";
		internal const string WebUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
		/// <summary>
		/// Tries the 64-bit registry view, then the 32-bit one, and returns the Release value from
		/// the first view that meets the threshold, or 0 if neither does.
		/// </summary>
		internal static int NetRelease()
		{
			foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
			using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
				if (key != null && Convert.ToInt32(key.GetValue("Release", 0), CultureInfo.InvariantCulture) >= 528040)
					return Convert.ToInt32(key.GetValue("Release"), CultureInfo.InvariantCulture);
			return 0;
		}
		internal static string WebVersion()
		{
			// Tries the machine hive, then the user hive, each in both views, and returns the
			// first pv string that parses as a version above 0.0, or null.
			foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
			foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
			using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
			{
				string value = key == null ? null : key.GetValue("pv") as string;
				Version version;
				if (Version.TryParse(value, out version) && version > new Version(0, 0)) return value;
			}
			return null;
		}
		internal static string Status()
		{
			return "64-bit Windows: " + (Environment.Is64BitOperatingSystem ? "available" : "required") +
				"\r\n.NET Framework 4.8: " + (NetRelease() >= 528040 ? "available" : "not detected") +
				"\r\nMicrosoft Edge WebView2 Runtime: " + (WebVersion() ?? "not detected");
		}
		/// <summary>
		/// Only a 32-bit operating system stops setup outright. Missing prerequisites are logged,
		/// and unless Silent is set the user chooses whether to continue; Cancel becomes an
		/// OperationCanceledException.
		/// </summary>
		internal static void Check(Options o)
		{
			if (!Environment.Is64BitOperatingSystem) throw new PlatformNotSupportedException("VASIP 2 requires 64-bit Windows.");
			Program.Log(Status().Replace("\r\n", "; "));
			bool framework = NetRelease() >= 528040;
			bool webview = framework && WebVersion() != null;
			if (framework && webview) return;
			string message = "A prerequisite was not detected. VASIP 2 may not run until it is installed.\r\n\r\n" + NetUrl + "\r\n" + WebUrl;
			Program.Log(message);
			if (!o.Silent && MessageBox.Show(message + "\r\n\r\nContinue setup?", Program.Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				throw new OperationCanceledException("Setup cancelled at prerequisite warning.");
		}
	}

	// User state preservation and transactions
	internal sealed class RegistrySnapshot
	{
		private readonly string name;
		private readonly bool existed;
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();
		private readonly Dictionary<string, RegistryValueKind> kinds = new Dictionary<string, RegistryValueKind>();
		/// <summary>
		/// Captures every value with its kind. DoNotExpandEnvironmentNames keeps expandable strings
		/// unexpanded, so Restore writes them back as they were. A key with subkeys throws, because
		/// Restore rebuilds only values.
		/// </summary>
		internal RegistrySnapshot(string keyName)
		{
			name = Program.RegistryPath + keyName;
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name))
			{
				existed = key != null;
				if (key == null) return;
				if (key.SubKeyCount != 0) throw new IOException("Unexpected subkeys in uninstall registration.");
				foreach (string value in key.GetValueNames())
				{
					values[value] = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
					kinds[value] = key.GetValueKind(value);
				}
			}
		}
		/// <summary>
		/// Deletes the current key, with no error if it is absent, then recreates it only when it
		/// existed at snapshot time, so a key first created after the snapshot is removed.
		/// </summary>
		internal void Restore()
		{
			Registry.CurrentUser.DeleteSubKey(name, false);
			if (!existed) return;
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(name))
				foreach (string value in values.Keys) key.SetValue(value, values[value], kinds[value]);
		}
	}

	/// <summary>
	/// Dispose discards backups only after Commit, so an uncommitted transaction keeps them for
	/// Rollback.
	/// </summary>
	internal sealed class Transaction : IDisposable
	{
		internal readonly string Stage;
		private readonly List<Saved> files = new List<Saved>();
		private readonly List<string> directories = new List<string>();
		private bool committed;
		/// <summary>
		/// The staging folder sits in the same folder as target, so moving a file into it stays on
		/// one volume.
		/// </summary>
		internal Transaction(string target)
		{
			string folder = Path.GetDirectoryName(target);
			MakeDirectory(folder);
			Stage = Path.Combine(folder, ".vasip-setup-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Stage);
		}
		/// <summary>
		/// Creates missing ancestors recursively and records only the folders it created, parents
		/// before children, so reverse order removes children first.
		/// </summary>
		internal void MakeDirectory(string path)
		{
			if (Directory.Exists(path)) return;
			string parent = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(parent)) MakeDirectory(parent);
			Directory.CreateDirectory(path);
			directories.Add(path);
		}
		/// <summary>
		/// Registers each path once. An existing file is moved into Stage under its index, so the
		/// third saved path becomes Stage\2. A path with no existing file gets a null Backup, and
		/// Rollback then only deletes what was written there.
		/// </summary>
		internal void Save(string path, bool shortcut = false)
		{
			if (shortcut) Paths.NoLinkFile(path); else Paths.NoLinks(path);
			// A repeated path returns before the move, so the backup of the original file is never
			// replaced by a newer version.
			if (files.Any(f => Paths.Same(f.Path, path))) return;
			if (Directory.Exists(path)) throw new IOException("A folder occupies a required filename: " + path);
			string backup = null;
			if (File.Exists(path))
			{
				backup = Path.Combine(Stage, files.Count.ToString(CultureInfo.InvariantCulture));
				Paths.RetrySharing(() => File.Move(path, backup));
			}
			files.Add(new Saved { Path = path, Backup = backup });
		}
		internal void Commit()
		{
			committed = true;
		}
		internal List<string> CleanupFiles()
		{
			return files.Where(f => f.Backup != null).Select(f => f.Backup).ToList();
		}
		/// <summary>
		/// Undoes entries newest first by deleting the current file and moving its backup back.
		/// Failures are collected instead of stopping the loop and are reported together with the
		/// Stage path, where the remaining backups are.
		/// </summary>
		internal void Rollback()
		{
			List<string> failures = new List<string>();
			foreach (Saved item in files.AsEnumerable().Reverse())
			{
				try
				{
					if (File.Exists(item.Path)) Paths.RetrySharing(() => File.Delete(item.Path));
					if (item.Backup != null) Paths.RetrySharing(() => File.Move(item.Backup, item.Path));
				}
				catch (Exception error) { failures.Add(item.Path + ": " + error.Message); }
			}
			// Created folders are removed only when empty, deepest first, and failures are
			// ignored.
			foreach (string directory in directories.AsEnumerable().Reverse())
			{
				try { Paths.DeleteEmpty(directory); } catch (IOException) { }
			}
			if (failures.Count != 0) throw new IOException("Rollback needs attention. Backups remain in " + Stage + ": " + string.Join("; ", failures));
		}
		/// <summary>
		/// After Commit, backups and Stage are deleted best-effort. Without Commit nothing is
		/// touched, so the backups survive.
		/// </summary>
		public void Dispose()
		{
			if (!committed) return;
			foreach (string file in CleanupFiles()) try { Paths.RetrySharing(() => File.Delete(file)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			try { Paths.DeleteEmpty(Stage); } catch (IOException) { }
		}
		/// <summary>
		/// Unlike Rollback, errors here propagate. Stage and the created folders are removed only
		/// if they are empty.
		/// </summary>
		internal void RemoveRolledBackStage()
		{
			Paths.DeleteEmpty(Stage);
			foreach (string directory in directories.AsEnumerable().Reverse()) Paths.DeleteEmpty(directory);
		}
		private sealed class Saved { internal string Path, Backup; }
	}
}
