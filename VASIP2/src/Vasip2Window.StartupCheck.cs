/*
 * Runs startup checks on the window's web interface after each completed navigation and decides
 * whether the app may be used. Loaded waits for the page's session restore, then runs one script
 * that measures fonts, layout, menus, labels and the rendered graph, adds checks on the native
 * menu and status bar, and fails startup unless every check passes. After it passes, deferred menu
 * clicks and imports run, the status text is set, and optional verification modes write reports or
 * images and close the window. WaitForDom polls a script expression and is bounded by both an
 * attempt count and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form {
    async void Loaded(object sender,CoreWebView2NavigationCompletedEventArgs e){
        // Ignores events after a startup failure, after disposal, or from a web view core other
        // than the current one.
        if(startupFailed || IsDisposed || sender!=view.CoreWebView2)return;
        if(!e.IsSuccess){Fail("Could not load the application: "+e.WebErrorStatus);return;}
        // Any page other than Home skips all checks. It reapplies the saved appearance, passing
        // false as the second argument, and saves the session again, so guide pages keep the
        // user's look.
        if(view.Source.AbsoluteUri!=Home){status.Text="User guide — View > S-curves returns to the graph";if(sessionEnabled&&lastSession!=null)try{if(lastSession.ContainsKey("appearance"))await Script("if(window.VasipAppearance)window.VasipAppearance.apply("+json.Serialize(lastSession["appearance"])+",false)",5000);SaveSession(lastSession);}catch(Exception x){status.Text="Guide preferences could not be restored: "+x.Message;}return;}
        // With 600 attempts, polling stops at 600 tries or after 30,000 ms, whichever comes first.
        try{if(!await WaitForDom("window.VasiSession && window.VasiSession.loaded",600))throw new InvalidDataException("Session restoration did not finish.");
        // The script returns one object whose ready flag combines the checks. Text must be 16px
        // outside .brand, svg and sup.ordinal, and boxes must match within 1px. squareAxes
        // compares the plot area's width and height in SVG units and in screen pixels from the CTM
        // scale. fixedMeasurementError expects bounds 1–6 at the anchor age, for levels 1–3, to be
        // height∓error with height in the middle pair. For example, height 10 and error 0.5 give
        // 9.5, 10.5, 10, 10, 9.5, 10.5. When sessions are disabled, the graph must also exist with
        // envelope levels 3,2,1.
        var checkJson=await Script(@"(() => {
                const $=id=>document.getElementById(id),svg=$('chart').querySelector('svg'),metrics=[...document.querySelectorAll('.metrics>div')];
                const fontFailures=[...document.querySelectorAll('body *')].filter(node=>!node.closest('.brand,svg,sup.ordinal')&&(node.matches('input,select,textarea,button')||[...node.childNodes].some(child=>child.nodeType===Node.TEXT_NODE&&child.textContent.trim()))&&getComputedStyle(node).fontSize!=='16px').map(node=>node.id||node.tagName);
                const equal=ids=>ids.every(id=>{const first=$(ids[0]).getBoundingClientRect(),box=$(id).getBoundingClientRect();return Math.abs(box.width-first.width)<1&&Math.abs(box.height-first.height)<1&&Math.abs(box.top-first.top)<1;});
                const checks={version:$('appVersion').textContent,sCurvesOnly:!$('screenPanel')&&!$('fitPanel')&&typeof VasiFit==='undefined'&&typeof VasiTsp==='undefined'&&typeof VasiImport==='undefined',
                    modelCollections:[...$('dataset').options].map(o=>o.textContent),species:$('chartTitle').textContent,
                    fontFailures,measurementEqual:equal(['refAge','refHeight','errorBound']),siControlsEqual:equal(['maxHeight','siHeight','siAge']),
                    nativeToolbar:typeof window.vasip2Native.command==='function'&&getComputedStyle(document.querySelector('.actions')).display==='none',workspaceReady:typeof window.VasipWorkspace==='object',
                    graphDesignMenu:[...$('graphMenu').querySelectorAll('button')].map(b=>[b.dataset.graphDesign||b.dataset.errorUnits,b.textContent]),
                    nativeImports:[...$('importMenu').querySelectorAll('button')].map(b=>b.textContent),
                    resultLabels:(!svg||($('siLabel').textContent==='SI @'+$('siAge').value+' yrs'&&$('predictionLabel').textContent==='Ht @'+$('predAge').value+' yrs'))&&$('targetLabel').textContent==='1st Thinning @',
                    resultsInline:metrics.every(el=>Math.abs(el.getBoundingClientRect().top-metrics[0].getBoundingClientRect().top)<1),
                    linkedThinning:(!$('targetHeight').value.trim()?!$('targetFeet').value.trim():$('targetFeet').value===window.vasiFormatInputValue('targetFeet',Number($('targetHeight').value)/.3048)),
                    siOneDecimal:!svg||$('siHeight').value===Vasi.curve(window.vasiModelForFitting(),Number($('refAge').value),Number($('refHeight').value)).at(Number($('siAge').value)).toFixed(1),
                    confidenceLabel:$('errorPropagationHeading').textContent==='Confidence',
                    graph:!!svg,noError:$('error').hidden,siteIndex:$('siValue').textContent,envelopeLevels:[...document.querySelectorAll('[data-envelope-sd]')].map(p=>Number(p.dataset.envelopeSd)),envelopeColors:[...document.querySelectorAll('[data-envelope-sd]')].map(p=>p.getAttribute('fill')),
                    sessionFormat:VasiSession.capture().format,sessionRestored:VasiSession.restored,sessionError:VasiSession.error};
                if(svg){const {g}=JSON.parse(svg.dataset.plot),matrix=svg.getScreenCTM();checks.squareAxes=Math.abs((g.W-g.L-g.R)-(g.H-g.T-g.B))<1e-6;if(matrix){checks.axisLengthsPixels={x:(g.W-g.L-g.R)*Math.hypot(matrix.a,matrix.b),y:(g.H-g.T-g.B)*Math.hypot(matrix.c,matrix.d)};checks.squareAxes=checks.squareAxes&&Math.abs(checks.axisLengthsPixels.x-checks.axisLengthsPixels.y)<1e-6;}}else checks.squareAxes=true;
                checks.ready=JSON.stringify(checks.graphDesignMenu)===JSON.stringify([['height-explained','Height trajectories · explained'],['deviations-explained','Horizontal errors + bias · explained'],['height-clean','Height trajectories · clean'],['deviations-clean','Horizontal errors + bias · clean'],['absolute','Absolute errors (m)'],['relative','Relative errors (%)']])&&checks.version==='2.0.21'&&checks.sCurvesOnly&&!fontFailures.length&&checks.measurementEqual&&checks.siControlsEqual&&checks.nativeToolbar&&checks.workspaceReady&&checks.nativeImports.length===3&&checks.resultLabels&&checks.resultsInline&&checks.linkedThinning&&checks.siOneDecimal&&checks.confidenceLabel&&checks.sessionFormat==='vasip2-session'&&checks.squareAxes;
                if(checks.noError){const age=Number($('refAge').value),height=Number($('refHeight').value),error=Number($('errorBound').value),analysis=Vasi.conditionalAnalysis(window.vasiModelForFitting(),age,height,error,0);checks.anchorLevels=[1,2,3].map(k=>({level:k,bounds:analysis.at(age,k).slice(1,7)}));checks.fixedMeasurementError=checks.anchorLevels.every(row=>row.bounds.every((value,i)=>Math.abs(value-(i===2||i===3?height:height+(i%2?error:-error)))<1e-10));checks.ready=checks.ready&&checks.fixedMeasurementError;}
                if(window.vasiSessionDisabled)checks.ready=checks.ready&&checks.graph&&checks.noError&&checks.envelopeLevels.join(',')==='3,2,1';
                return checks;
            })()",5000);
        // The page's results become a dictionary, so native checks can be added and the whole set
        // serialized.
        var checks=json.Deserialize<Dictionary<string,object>>(checkJson);
        checks["nativeMenuOrder"]=MainMenuStrip.Items.Cast<ToolStripItem>().Select(item=>item.Text.Replace("&","")).ToArray();
        checks["nativeMenuFontPoints"]=MainMenuStrip.Font.SizeInPoints;
        checks["nativeStatusFontPoints"]=status.Font.SizeInPoints;
        // Ready stays true only if the page passed and the native menu and status bar are both
        // 12pt with the menu order File, View, Export, Import, Help.
        checks["ready"]=Convert.ToBoolean(checks["ready"])&&MainMenuStrip.Font.SizeInPoints==12f&&status.Font.SizeInPoints==12f&&String.Join("|",(string[])checks["nativeMenuOrder"])=="File|View|Export|Import|Help";
        // The report is written before the pass/fail decision, so a failed run still leaves
        // results. The verified flag limits this to the first check.
        if(!verified&&verificationPath!=null)File.WriteAllText(verificationPath,json.Serialize(checks));
        if(!Convert.ToBoolean(checks["ready"])){Fail("The S-curves interface failed an initial application check.");return;}
        // Writes the chart SVG beside the report, or an empty file if no chart exists.
        if(verificationPath!=null){string screenSvg=json.Deserialize<string>(await Script("document.querySelector('#chart svg')?.outerHTML||''",5000));File.WriteAllText(verificationPath+".svg",screenSvg);}
        // Marks verification done so later Home navigations do not rewrite the report.
        verified=true;
        await RefreshMenuState();
        startupTimer.Stop();LogStartup("Ready after "+startupClock.ElapsedMilliseconds+" ms");
        // Each deferred action is cleared before it is awaited, so a reentrant Loaded cannot run
        // it twice.
        if(pendingControl!=null){string control=pendingControl;pendingControl=null;await ClickControl(control);}
        if(pendingImport!=null){string kind=pendingImport;pendingImport=null;await Import(kind);}
        // A session error takes priority over the ready text. Without sessions, the window reports
        // itself as a diagnostic instance.
        status.Text=Convert.ToString(checks["sessionError"])!=""?Convert.ToString(checks["sessionError"]):sessionEnabled?"Ready — "+(Convert.ToBoolean(checks["sessionRestored"])?"last session restored · ":"")+"changes saved automatically on this computer":"Ready — diagnostic instance";
        // After a 250 ms pause, builds one PNG. Every other child control is drawn at its bounds,
        // then the web view's captured preview is drawn unscaled at the view's location.
        if(verificationImagePath!=null){await Task.Delay(250);using(var rendered=new MemoryStream()){await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,rendered);rendered.Position=0;using(var image=Image.FromStream(rendered))using(var frame=new Bitmap(ClientSize.Width,ClientSize.Height)){foreach(Control child in Controls)if(child!=view)child.DrawToBitmap(frame,child.Bounds);using(var graphics=Graphics.FromImage(frame))graphics.DrawImageUnscaled(image,view.Location);frame.Save(verificationImagePath,System.Drawing.Imaging.ImageFormat.Png);}}}
        // Only the first configured verification mode runs, and each one closes the window when it
        // finishes.
        if(sessionVerificationPath!=null){await VerifySession();Close();return;}
        if(activityVerificationPath!=null){await VerifyActivity();Close();return;}
        if(captionVerificationPath!=null){await VerifyCaption();Close();return;}
        if(workspaceVerificationPath!=null){await VerifyWorkspace();Close();return;}
        if(dragVerificationPath!=null){await VerifyReferenceDrag();Close();return;}
        if(verificationClose)Close();
        else if(lifecyclePath!=null){Dictionary<string,object> liveSession=json.Deserialize<Dictionary<string,object>>(await Script("window.VasiSession.capture()",5000));File.WriteAllText(lifecyclePath,json.Serialize(new{captured=true,milliseconds=startupClock.ElapsedMilliseconds,restored=Convert.ToBoolean(checks["sessionRestored"]),error=Convert.ToString(checks["sessionError"]),live=liveSession,fontName=interfaceFont.Name}));Close();}
        else if(initialSessionPage!=null){var page=initialSessionPage;initialSessionPage=null;if(page!=Home&&page.StartsWith("https://vasip2.local/",StringComparison.Ordinal))Navigate(page);}
        }catch(Exception x){Fail(x.Message);}
    }

    /// <summary>
    /// Returns true as soon as the expression evaluates truthy. Each false result waits 50 ms, and
    /// the attempts × 50 ms limit ends the loop even when the script calls are slow.
    /// </summary>
    async Task<bool> WaitForDom(string expression,int attempts){var clock=Stopwatch.StartNew();for(int i=0;i<attempts && clock.ElapsedMilliseconds<attempts*50;i++){var result=await Script("Boolean("+expression+")",3000);if(result=="true")return true;await Task.Delay(50);}
        return false;}
}
