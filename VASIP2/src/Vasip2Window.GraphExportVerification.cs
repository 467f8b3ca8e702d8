/*
 * Runs a scripted check of the graph export features in the embedded web view and records each
 * result as a named entry in the caller's checks dictionary. It snapshots the page session first
 * and restores it at the end, so the settings it changes for the exports do not outlast the check.
 * In between it reads layout flags from the page, writes an SVG and a PDF for three unit and theme
 * pairs, then renders PNG and JPEG rasters in page script and validates them in .NET. Each page
 * call's result comes back as JSON text, which is why results are passed through the deserializer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Vasip2Window : Form
{
    async Task VerifyGraphExports(Dictionary<string, object> checks)
    {
        // The captured session is parked on the page's window object so the restore step at the
        // end can hand the same object back.
        await Script("window.__exportOriginal=VasiSession.capture()", 5000);
        var layout = await Script(@"(() => {
            const $=id=>document.getElementById(id),sameRow=(a,b)=>Math.abs($(a).getBoundingClientRect().top-$(b).getBoundingClientRect().top)<1;
            return {fourGraphDesigns:document.querySelectorAll('[data-graph-design]').length===4,noAboveGraphMenu:!document.querySelector('.graph-options'),parameterSourceSpeciesPaired:sameRow('dataset','species'),confidenceAlgorithmPaired:sameRow('seFactor','uncertaintyMethod'),sourcesStepPaired:sameRow('band','tableStep'),controlHints:!!$('seFactor').title&&!!$('uncertaintyMethod').title};
        })()", 5000);
        var parsed = json.Deserialize<Dictionary<string, object>>(layout);
        // The script returns an object of boolean flags; each one becomes its own check, replacing
        // any entry of the same name.
        foreach (var entry in parsed) checks[entry.Key] = entry.Value;

        var pdfOk = true;
        var pairs = new[] { new[] { "absolute", "light" }, new[] { "absolute", "dark" }, new[] { "relative", "dark" } };
        for (var i = 0; i < pairs.Length; i++)
        {
            var pair = pairs[i];
            // Explanations are switched off and deviations mode is selected before each print
            // sheet is prepared, so every export pair differs only in units and theme.
            await Script("document.getElementById('graphExplanation').checked=false;document.getElementById('errorUnits').value=" + json.Serialize(pair[0]) + ";document.getElementById('graphMode').value='deviations';document.getElementById('graphMode').dispatchEvent(new Event('change',{bubbles:true}));VasipWorkspace.preparePrint(" + json.Serialize(pair[1]) + ")", 5000);
            var prefix = workspaceVerificationPath + "." + pair[0] + "-" + pair[1];
            // The SVG file is the print sheet's inner markup as the page holds it right after the
            // print sheet is prepared.
            File.WriteAllText(prefix + ".svg", json.Deserialize<string>(await Script("document.getElementById('graphPrintSheet').innerHTML", 5000)));
            var settings = view.CoreWebView2.Environment.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            // The await sits before the && so every PDF is still printed after an earlier failure,
            // while any one false result keeps the overall flag false.
            pdfOk = await view.CoreWebView2.PrintToPdfAsync(prefix + ".pdf", settings) && pdfOk;
        }
        checks["pdfGraphFormats"] = pdfOk;
        // The rasters are produced asynchronously in the page, so completion and any error message
        // are signalled through window flags that are polled below.
        await Script(@"window.__rasterDone=false;window.__rasterError='';(async()=>{window.__rasters={};for(const format of ['png','jpeg']){const blob=await VasipWorkspace.graphRaster(format);window.__rasters[format]=await new Promise((resolve,reject)=>{const reader=new FileReader();reader.onload=()=>resolve(reader.result);reader.onerror=reject;reader.readAsDataURL(blob);});}window.__rasterDone=true;})().catch(error=>{window.__rasterError=error.message;window.__rasterDone=true;})", 5000);
        checks["rasterCompleted"] = await WaitForDom("window.__rasterDone===true", 200);
        // An error ends the raster work as well: its message is kept, and it counts against
        // completion.
        checks["rasterError"] = json.Deserialize<string>(await Script("window.__rasterError", 5000));
        // A raster run that ends through the catch also sets the done flag, so completion counts
        // only when the stored error message is empty.
        checks["rasterCompleted"] = (bool)checks["rasterCompleted"] && (string)checks["rasterError"] == "";
        var rasters = json.Deserialize<Dictionary<string, string>>(await Script("window.__rasters", 5000));
        foreach (var format in new[] { "png", "jpeg" })
        {
            var ok = false;
            if (rasters != null && rasters.ContainsKey(format))
            {
                // Everything after the first comma of the data URL is the base64 payload; with no
                // comma, IndexOf gives -1 and the whole string is decoded.
                var bytes = Convert.FromBase64String(rasters[format].Substring(rasters[format].IndexOf(',') + 1));
                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                    ok = image.Width == 1600 && image.RawFormat.Guid == (format == "png" ? ImageFormat.Png.Guid : ImageFormat.Jpeg.Guid);
                // The decoded bytes are written to disk whenever the format is present, even if
                // the size or format test failed; JPEG is saved with the .jpg extension.
                File.WriteAllBytes(workspaceVerificationPath + ".saved." + (format == "jpeg" ? "jpg" : format), bytes);
            }
            checks["save" + format.ToUpperInvariant()] = ok;
        }
        await Script("window.__exportRestored=false;VasiSession.restore(window.__exportOriginal).then(()=>window.__exportRestored=true)", 5000);
        checks["exportSetupRestored"] = await WaitForDom("window.__exportRestored===true", 100);
    }

    /// <summary>
    /// An async void wrapper lets RestartDisplay be started where no Task can be returned, such as
    /// an event handler.
    /// </summary>
    async void BeginRestartDisplay() => await RestartDisplay();
}
