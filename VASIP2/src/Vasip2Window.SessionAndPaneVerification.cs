/*
 * Runs self-checks against the page hosted in the WebView2 control and records each result as a
 * named boolean flag. Each check runs a script in the page, reads back its JSON result, and
 * compares it with fixed expected values. VerifySession either sets a known window size, zoom and
 * form state ("write") or sets nothing and only inspects ("read"), then writes its flags to
 * sessionVerificationPath. VerifyPaneReport adds flags to the caller's dictionary for the report
 * clipboard copy, the saved report HTML, a simulated divider drag and the report layout.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Vasip2Window : Form {
    async Task VerifySession() {
        // The read phase sets nothing, so the checks below pass only if the same values are
        // already present.
        if (sessionPhase == "write") {
            Size = new Size(1050, 720);
            view.ZoomFactor = 0.9;
            // A bubbling change event follows each assignment so that the page's edit listeners
            // run, as they would for a user edit.
            await Script("(() => {const $=id=>document.getElementById(id),change=id=>$(id).dispatchEvent(new Event('change',{bubbles:true}));$('species').value='ALTAVASI:wS';change('species');for(const [id,value] of Object.entries({refAge:'70',refHeight:'18',errorBound:'.2',predAge:'130',siAge:'80.5',maxHeight:'45',targetFeet:'60'})){$(id).value=value;change(id);}$('fixedAxes').checked=true;change('fixedAxes');document.querySelector('details').open=true;})()", 5000);
        } else if (sessionPhase != "read") throw new ArgumentException("Use --session-phase write or read.");
        // targetHeight '18.29' is never set above, so the page must derive it from targetFeet.
        // ready needs all six listed flags and no error; restored is reported but left out of
        // ready here.
        string state = await Script("(() => {const $=id=>document.getElementById(id),s=VasiSession.capture(),plot=JSON.parse($('chart').querySelector('svg').dataset.plot);const checks={independent:s.format==='vasip2-session'&&!('data' in s),species:s.curves.species==='ALTAVASI:wS'&&$('chartTitle').textContent==='White Spruce',inputs:$('refAge').value==='70'&&$('refHeight').value==='18'&&Number($('errorBound').value)===.2&&$('predAge').value==='130'&&$('siAge').value==='80.5',thinning:$('targetHeight').value==='18.29'&&$('targetFeet').value==='60',axes:$('fixedAxes').checked&&plot.maxAge===140&&plot.ymax===45,view:document.querySelector('details').open,restored:VasiSession.restored,error:VasiSession.error};checks.ready=['independent','species','inputs','thinning','axes','view'].every(k=>checks[k])&&!checks.error;return checks;})()", 5000);
        // Zoom is a double, so it is compared within 0.001 instead of with exact equality.
        var checks = json.Deserialize<Dictionary<string,object>>(state); checks["window"] = Width == 1050 && Height == 720 && Math.Abs(view.ZoomFactor - .9) < 0.001;
        // Only the read phase also requires restored to be true.
        checks["ready"] = Convert.ToBoolean(checks["ready"]) && Convert.ToBoolean(checks["window"]) && (sessionPhase != "read" || Convert.ToBoolean(checks["restored"])); checks["phase"] = sessionPhase; File.WriteAllText(sessionVerificationPath, json.Serialize(checks));
    }

    async Task VerifyPaneReport(Dictionary<string,object> checks) {
        // The copy resolves asynchronously, so its result is parked in window globals that the
        // host can poll.
        await Script("window.__reportCopyDone=false;VasipReport.copy().then(ok=>{window.__reportCopyOK=ok;window.__reportCopyDone=true;})", 5000);
        checks["reportClipboardDone"] = await WaitForDom("window.__reportCopyDone===true",300); checks["reportClipboardOK"] = await Script("window.__reportCopyOK===true", 5000)=="true";
        checks["richReportClipboard"] = Clipboard.ContainsData(DataFormats.Html) && Clipboard.ContainsText();
        // The flag is a boxed bool, so Equals(true) compares values rather than references.
        if (checks["richReportClipboard"].Equals(true)) {
            string html = Convert.ToString(Clipboard.GetData(DataFormats.Html));
            checks["clipboardThreeGraphs"] = Regex.Matches(html,"<img ").Count == 3;
            checks["clipboardHasTables"] = html.Contains("Table 2.");
            File.WriteAllText(workspaceVerificationPath + ".clipboard.html", html);
        }
        string reportPath = workspaceVerificationPath + ".report.html";
        // The script result arrives JSON-encoded and must be deserialized to plain HTML before it
        // is written.
        File.WriteAllText(reportPath, json.Deserialize<string>(await Script("VasipReport.documentHtml()", 5000)));

        // The layout is captured first so that the drag can be undone.
        string panes = await Script("VasipPanes.capture()", 5000);
        var start = json.Deserialize<Dictionary<string,object>>(await Script("(()=>{const r=document.getElementById('mainDivider').getBoundingClientRect();return {x:r.left+r.width/2,y:r.top+80,width:parseFloat(document.querySelector('main').style.getPropertyValue('--controls-width'))};})()", 5000));
        double x=Convert.ToDouble(start["x"]), y=Convert.ToDouble(start["y"]);
        // These steps press the mouse, move it 42 px right, and release it.
        await DispatchDragMouse("mousePressed",x,y); await DispatchDragMouse("mouseMoved",x+42,y); await DispatchDragMouse("mouseReleased",x+42,y);
        // For example, a start width of 300 passes if the final width is within 2 of 342 and no
        // drag is still in progress.
        checks["realPaneDrag"] = await WaitForDom("Math.abs(VasipPanes.capture().controlsWidth-"+json.Serialize(Convert.ToDouble(start["width"])+42)+")<2&&!VasipPanes.dragging",100);
        await Script("VasipPanes.restore("+panes+");VasipWorkspace.select('graph',false)", 5000);
        checks["citeTab"] = await Script("document.getElementById('citeReportExample').textContent.includes('produced the following analysis')", 5000)=="true";
        // Expects three figures and exactly one table in each of the three report sections.
        checks["reportThreeGraphs"] = await Script("document.querySelectorAll('#reportFigures svg').length===3&&document.querySelectorAll('#reportTables table').length===1&&document.querySelectorAll('#reportResultsSummary table').length===1&&document.querySelectorAll('#reportDiscussionPredictions table').length===1", 5000)=="true";
    }
}
