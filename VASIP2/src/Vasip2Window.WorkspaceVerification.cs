/*
 * Runs a self-check of the workspace UI and gathers named results from page script in the WebView2
 * and from native WinForms controls into one dictionary. Page checks come first, then the pane,
 * deviation and export helpers add their entries, then clipboard copy and native menu closing are
 * tested. The summary "ready" flag is computed last, so it covers every earlier entry, and the
 * results are written as JSON beside a PNG capture of the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Vasip2Window : Form
{
    private async Task VerifyWorkspace()
    {
        // Selects each of the six views in turn and passes it only if its panel is shown, its tab
        // is aria-selected and no other panel is visible, then returns to graph. Layout checks
        // allow 2 pixels of slack. The crop must be 1600 by 1600, with a plot rectangle equal to
        // the chart's margins, for example width W-L-R.
        var workspace=await Script("(() => {\r\n            const $=id=>document.getElementById(id),views=['graph','table','report','species','log','cite'];\r\n            const pages=views.map(name=>{VasipWorkspace.select(name,false);return ! $('view-'+name).hidden && $('tab-'+name).getAttribute('aria-selected')==='true' && views.filter(other=>!$('view-'+other).hidden).length===1;});\r\n            VasipWorkspace.select('graph',false);\r\n            const title=$('chartTitle').getBoundingClientRect(),metrics=document.querySelector('.metrics').getBoundingClientRect(),tabs=document.querySelector('.workspace-tabs').getBoundingClientRect(),banner=document.querySelector('header').getBoundingClientRect();\r\n            const crop=VasipWorkspace.innerGraphSvg(),{g}=JSON.parse($('chart').querySelector('svg').dataset.plot);\r\n            $('exportMenuButton').click();document.dispatchEvent(new KeyboardEvent('keydown',{key:'Escape',bubbles:true}));const escape=$('exportMenu').hidden;\r\n            return {tabs:pages.every(Boolean),readoutsSameLine:Math.abs((title.top+title.height/2)-(metrics.top+metrics.height/2))<2,tabsCentered:Math.abs((tabs.left+tabs.width/2)-(banner.left+banner.width/2))<2,tabsInsideBanner:tabs.top>=banner.top-1&&tabs.bottom<=banner.bottom+1,table:!!$('tableBody').children.length,report:$('reportSummary').textContent.includes('Measurement'),species:$('speciesSummary').textContent.includes('Global a'),log:!!$('activityLog').textContent,escape,cropSquare:crop.width===1600&&crop.height===1600&&crop.plot.x===g.L&&crop.plot.y===g.T&&crop.plot.width===g.W-g.L-g.R&&crop.plot.height===g.H-g.T-g.B};\r\n        })()",5000);
        var checks=json.Deserialize<Dictionary<string,object>>(workspace);
        // A null result means the page script returned nothing usable, so no later check can run.
        if(checks==null)throw new InvalidOperationException("Workspace verification could not read the view controls.");
        checks["copyrightInTitleBar"]=copyrightBanner.Top==0&&copyrightBanner.Bottom<=MainMenuStrip.Top&&copyrightBanner.BackColor==VasipCaption.BannerColor&&copyrightBanner.Text.Contains("Copyright");
        // The note counts as centered when its midpoint lies within 1 pixel of the midpoint of the
        // gap between the title and the caption buttons.
        checks["copyrightCentered"]=Math.Abs((copyrightBanner.NoteBounds.Left+copyrightBanner.NoteBounds.Right)/2.0-(copyrightBanner.TitleBounds.Right+copyrightBanner.ButtonBounds.Left)/2.0)<1;
        await VerifyPaneReport(checks);
        await VerifyDeviationView(checks);
        await VerifyGraphExports(checks);
        // The flag is reset before the copy starts, so a true value left from an earlier run
        // cannot satisfy the wait below.
        await Script("window.__workspaceCopyFinished=false;VasipWorkspace.copyGraph().then(ok=>{window.__workspaceCopyOK=ok;window.__workspaceCopyFinished=true;})",5000);
        checks["copyFinished"]=await WaitForDom("window.__workspaceCopyFinished===true",200);
        // The raw script result is compared with the text "true".
        checks["copyOK"]=(await Script("window.__workspaceCopyOK===true",5000))=="true";
        checks["clipboardImage"]=Clipboard.ContainsImage();
        if(Clipboard.ContainsImage())using(var image=Clipboard.GetImage())
        {
            checks["clipboardSquare"]=image!=null&&image.Width==1600&&image.Height==1600;
            // The clipboard image is saved only when the page also reported a successful copy.
            if(image!=null&&Convert.ToBoolean(checks["copyOK"])) image.Save(workspaceVerificationPath+".clipboard.png",ImageFormat.Png);
        }
        checks["copyStatus"]=json.Deserialize<string>(await Script("document.getElementById('clipboardStatus').textContent",5000));
        MainMenuStrip.Items[0].Select();
        ((ToolStripDropDownItem)MainMenuStrip.Items[0]).ShowDropDown();
        // Opens the first menu and then requires CloseNativeMenus to succeed and that menu's
        // dropdown to end up hidden.
        checks["nativeEscape"]=CloseNativeMenus(MainMenuStrip.Items)&&!((ToolStripDropDownItem)MainMenuStrip.Items[0]).DropDown.Visible;
        // Only entries that are bool count, so a text entry such as copyStatus never fails this
        // check.
        checks["ready"]=checks.Values.OfType<bool>().All(value=>value);
        File.WriteAllText(workspaceVerificationPath,json.Serialize(checks));using var capture=new FileStream(workspaceVerificationPath+".png",FileMode.Create);await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,capture);
    }
}
