/*
 * Runs the window's commands against its embedded WebView2 page: rebuilding the display, recording
 * native actions in the page's audit journal, exporting that journal, printing or saving the graph
 * as PDF, navigating, and forwarding control clicks. Most paths check view.CoreWebView2 or the
 * Home address before running page script. Results go to status.Text or back to the page as JSON
 * messages. ReportImageCollector turns base64 image matches into PNG files named by content hash.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form {
  async Task RetryReadyDisplayAsync() {
    // Flags are reset before the old view is torn down, so the fresh InitializeWebView run starts
    // from an unverified, non-failed state.
    displayGeneration++; startupTimer.Stop();
    verified=false; startupFailed=false;
    if(recoveryPanel!=null){Controls.Remove(recoveryPanel);recoveryPanel.Dispose();recoveryPanel=null;}
    Controls.Remove(view); view.Dispose();
    // Index 0 brings the new view to the front of the z-order among the form's child controls.
    view=new WebView2{Dock=DockStyle.Fill};Controls.Add(view);Controls.SetChildIndex(view,0);
    status.Text="Restarting display…";await InitializeWebView();
  }
  async Task RecordNativeAction(string label) {
    // Actions go through the page journal only when the page is verified and showing Home. In any
    // other case, or when the script throws, the label is written by AppendNativeActivity instead.
    if(verified&&view.CoreWebView2!=null&&view.Source!=null&&view.Source.AbsoluteUri==Home) {
      try {
        await Script("if(window.VasipAudit){VasipAudit.record('Native action',"+json.Serialize(new{caption=label})+");VasipAudit.flush();}",1500);
        await WaitForDom("!window.VasipAudit || !VasipAudit.pending",30);
        return;
      } catch(Exception ex){LogStartup("Native activity capture: "+ex.Message);}
    }
    AppendNativeActivity(label,null);
  }
  async void ExportActivity() {
    try {
      using(SaveFileDialog dialog=new SaveFileDialog()) {
        dialog.Title="Save complete activity history";dialog.Filter="Activity journal (JSON Lines)|*.jsonl";dialog.FileName="VASIP-2-activity.jsonl";
        // A cancel is still journaled, and the page gets cancelled=true so it can finish its
        // waiting state.
        if(dialog.ShowDialog(this)!=DialogResult.OK){await RecordNativeAction("Save Log canceled");view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"activity-exported\",\"cancelled\":true}");return;}
        string destination=Path.GetFullPath(dialog.FileName);
        // Copying the journal onto itself is refused. The comparison ignores case, as Windows
        // paths do.
        if(string.Equals(destination,Path.GetFullPath(ActivityFile),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a copy outside the active journal file.");
        // The destination is recorded before copying, so the exported file already contains its
        // own save entry once the flush below completes.
        await Script("VasipAudit.record('Save Log destination',"+json.Serialize(new{caption=destination})+");VasipAudit.flush();",5000);
        // Copying waits for the pending flag to clear, with 200 passed as WaitForDom's limit. A
        // false result aborts the export, so a journal with unsaved records is never copied.
        if(!await WaitForDom("!VasipAudit.pending",200)) throw new IOException("The activity journal has unsaved records. Retry Save Log after storage is available.");
        // With no journal yet, an empty UTF-8 file without a byte-order mark is written, so the
        // export still succeeds.
        if(File.Exists(ActivityFile)) File.Copy(ActivityFile,destination,true); else File.WriteAllText(destination,"",new UTF8Encoding(false));
        view.CoreWebView2.PostWebMessageAsJson("{\"type\":\"activity-exported\"}");
      }
    } catch(Exception ex){view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{type="activity-exported",error=ex.Message}));}
  }
  async Task PrintGraph(Dictionary<string,object> message) {
    try {
      string action=Convert.ToString(message["action"]),theme=Convert.ToString(message["theme"]);
      // The theme is checked for both actions, so a bad theme fails even a plain print request.
      if(!new[]{"dark","light","blue","contrast"}.Contains(theme)) throw new InvalidDataException("Invalid print appearance.");
      if(action=="print"){view.CoreWebView2.ShowPrintUI();return;}
      if(action!="pdf") throw new InvalidDataException("Invalid graph print command.");
      using(SaveFileDialog dialog=new SaveFileDialog()){dialog.Title="Save graph as PDF";dialog.Filter="PDF document|*.pdf";dialog.DefaultExt="pdf";dialog.FileName="vasip2-graph.pdf";dialog.OverwritePrompt=true;
        if(dialog.ShowDialog(this)!=DialogResult.OK) return;
        var settings=view.CoreWebView2.Environment.CreatePrintSettings();settings.ShouldPrintBackgrounds=true;settings.ShouldPrintHeaderAndFooter=false;
        // PrintToPdfAsync returns a bool, and that bool picks the status text.
        status.Text=await view.CoreWebView2.PrintToPdfAsync(dialog.FileName,settings)?"Graph PDF saved":"Graph PDF could not be saved";
      }
    } catch(Exception ex){status.Text="Graph print failed: "+ex.Message;}
  }
  async void Navigate(string uri) {
    if(view.CoreWebView2==null) return;
    try {
      // The session is saved first. If saving throws, the navigation is skipped and only the
      // status shows the error.
      await SaveCurrentSession(false);
      view.CoreWebView2.Navigate(uri);
    } catch(Exception ex) {
      status.Text="Session could not be saved: "+ex.Message;
    }
  }
  async Task ClickControl(string id) {
    if(view.CoreWebView2==null) return;
    if(view.Source.AbsoluteUri!=Home) {
      // The control id is held in pendingControl while Home loads. Navigate is async void, so this
      // returns before the page has changed.
      pendingControl=id;Navigate(Home);return;
    }
    try {
      await Script("window.vasip2Native.command("+json.Serialize(id)+")",5000);
      await RefreshMenuState();view.Focus();
    } catch(Exception ex){status.Text=ex.Message;}
  }
  class ReportImageCollector {
    public string folder;public int imageCount;
    public string SaveImage(Match match){
      // The count lives on the instance, so one collector accepts three images across all its
      // calls, and the fourth throws.
      if(++imageCount>3) throw new InvalidDataException("Too many report graphs.");
      byte[] data=Convert.FromBase64String(match.Groups[1].Value);
      // Only PNGs exactly 1280 pixels wide and at most 2500 tall are accepted. The image is
      // decoded just for this check, and the original bytes are what get saved.
      using(var ms=new MemoryStream(data)) {using(var img=Image.FromStream(ms)) if(img.Width!=1280||img.Height>2500||img.RawFormat.Guid!=ImageFormat.Png.Guid) throw new InvalidDataException("Invalid report graph image.");}
      string hash;using(var sha=SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();
      string path=Path.Combine(folder,hash+".png");
      // Identical images hash to the same name and are written once. The returned src attribute
      // points at that file through a file URI.
      if(!File.Exists(path)) File.WriteAllBytes(path,data);
      return "src=\""+new Uri(path).AbsoluteUri+"\"";
    }
  }
}
