/*
 * Drives a real mouse drag of the chart's reference point through the embedded page and records
 * whether the page kept up. A first script installs a probe on the page and computes screen
 * positions. Mouse events then walk through those positions, and after each move the code waits
 * for the page's inputs to match. A second script gathers checks of the final chart and probe
 * state. Host-side checks are added for pointer capture, line colour, the audit log, release and
 * CSV export, and the result is written as JSON with three screenshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed partial class Vasip2Window : Form
{
    /// <summary>
    /// Throws InvalidDataException if dragging never starts or an input falls behind a move.
    /// Otherwise every outcome is recorded as a boolean in the result file rather than thrown. The
    /// probe installed in the page is shared by both scripts.
    /// </summary>
    private async Task VerifyReferenceDrag()
    {
        // Turns on the explanation graph and saves the plot geometry, prediction, thinning and
        // base-age guide positions, model and error bound as a baseline in window.__vasiDragProbe.
        // While the chart is dragging, each vasi-state-changed event records its delay since the
        // last pointermove and whether the SI input, the SI guide's y and the base-age guide all
        // agree. It returns 19 targets, running from age 50 and height 13.83 (i=0) to age 80 and
        // height 24 (i=18). Each is mapped from plot units to screen pixels through getScreenCTM.
        string pointsJson = await Script("(() => {\r\n            const byId = id => document.getElementById(id);\r\n            byId('graphExplanation').checked = true;\r\n            byId('graphExplanation').dispatchEvent(new Event('change', { bubbles: true }));\r\n            const svg = byId('chart').querySelector('svg');\r\n            const plot = JSON.parse(svg.dataset.plot);\r\n            const { g, ymin, ymax, maxAge } = plot;\r\n            window.__vasiDragProbe = { running: true, plot: svg.dataset.plot, globals: JSON.stringify(window.vasiModelForFitting()), heightError: byId('errorBound').value, predictionX: svg.querySelector('[data-coordinate=prediction-age]').getAttribute('x1'), thinningAge: svg.querySelector('[data-thinning-point]').dataset.thinningAge, baseX: svg.querySelector('[data-coordinate=base-age]').getAttribute('x1'), siFrames: [], frameTimes: [], lastMove: 0, pointerId: 0 };\r\n            window.addEventListener('pointerdown', event => window.__vasiDragProbe.pointerId = event.pointerId, true);\r\n            window.addEventListener('pointermove', () => window.__vasiDragProbe.lastMove = performance.now(), true);\r\n            window.addEventListener('vasi-state-changed', () => {\r\n                const probe = window.__vasiDragProbe;\r\n                if (byId('chart').classList.contains('reference-dragging') && probe.lastMove) {\r\n                    probe.frameTimes.push(performance.now() - probe.lastMove);\r\n                    const svg = byId('chart').querySelector('svg'), { g, ymin, ymax } = JSON.parse(svg.dataset.plot);\r\n                    const si = Vasi.curve(window.vasiModelForFitting(), Number(byId('refAge').value), Number(byId('refHeight').value)).at(Number(byId('siAge').value));\r\n                    const expectedY = g.H - g.B - (si - ymin) / (ymax - ymin) * (g.H - g.T - g.B);\r\n                    probe.siFrames.push(byId('siHeight').value === si.toFixed(1) && Math.abs(Number(svg.querySelector('[data-coordinate=si-height]').getAttribute('y1')) - expectedY) < .000000001 && svg.querySelector('[data-coordinate=base-age]').getAttribute('x1') === probe.baseX);\r\n                }\r\n            });\r\n            return Array.from({ length: 19 }, (_, i) => {\r\n                // Send the centres of displayed decimal increments, avoiding\r\n                // half-step boundaries where native pointer coordinates quantize.\r\n                const age = Number(window.vasiFormatInputValue('refAge', 50 + i * 30 / 18));\r\n                const height = Number(window.vasiFormatInputValue('refHeight', 13.83 + i * (24 - 13.83) / 18));\r\n                const point = new DOMPoint(g.L + age / maxAge * (g.W - g.L - g.R), g.T + (ymax - height) / (ymax - ymin) * (g.H - g.T - g.B)).matrixTransform(svg.getScreenCTM());\r\n                return { x: point.x, y: point.y, age: Number(window.vasiFormatInputValue('refAge', age)), height: Number(window.vasiFormatInputValue('refHeight', height)) };\r\n            });\r\n        })()", 5000);
        var points = json.Deserialize<List<Dictionary<string, object>>>(pointsJson);
        // The press lands on the first target, which is the reference point's current position, so
        // the chart should enter its dragging state.
        await DispatchDragMouse("mousePressed", Convert.ToDouble(points[0]["x"]), Convert.ToDouble(points[0]["y"]));
        if (!await WaitForDom("document.getElementById('chart').classList.contains('reference-dragging')", 100))
            throw new InvalidDataException("Reference drag did not start.");
        // Read right after the press, while the drag holds the pointer. The id comes from the
        // probe's capturing pointerdown listener.
        bool realPointerCaptureObserved = await Script("document.getElementById('chart').hasPointerCapture(window.__vasiDragProbe.pointerId)", 5000) == "true";
        // Frame 0 was the press, so the 18 remaining targets become moves.
        for (int frame = 1; frame < points.Count; frame++)
        {
            var point = points[frame];
            await DispatchDragMouse("mouseMoved", Convert.ToDouble(point["x"]), Convert.ToDouble(point["y"]));
            // The serialized age and height are emitted as JavaScript number literals, so strict
            // equality with Number(input value) compares parsed numbers, not text.
            string expectedInputs = "Number(document.getElementById('refAge').value)===" + json.Serialize(point["age"]) +
                " && Number(document.getElementById('refHeight').value)===" + json.Serialize(point["height"]);
            // On a mismatch, the message reports the actual age, height and error text beside the
            // expected pair, tagged with the frame.
            if (!await WaitForDom(expectedInputs, 100))
                throw new InvalidDataException("Reference input did not follow a real mouse move at frame " + frame +
                    "; actual inputs " + await Script("[document.getElementById('refAge').value,document.getElementById('refHeight').value,document.getElementById('error').textContent]", 5000) +
                    "; expected " + json.Serialize(new { age = point["age"], height = point["height"] }) + ".");
        }
        // Checks the chart once the last move is done. Guide lines must meet the reference and
        // thinning points, labels and styles must hold, and fixed guides, axes, model and error
        // bound must match the probe's baseline. Envelope paths are sampled at the reference x,
        // and each y is converted back to height with ymax - (y - g.T) / (g.H - g.T - g.B) * (ymax
        // - ymin). Each path must cross there exactly twice, at height ± error. Median and maximum
        // response times come from the sorted frame delays.
        string resultJson = await Script("(() => {\r\n            const byId = id => document.getElementById(id), probe = window.__vasiDragProbe, svg = byId('chart').querySelector('svg'), plot = JSON.parse(svg.dataset.plot), { g, ymin, ymax } = plot, reference = svg.querySelector('[data-reference-point]');\r\n            const height = Number(byId('refHeight').value), error = Number(byId('errorBound').value);\r\n            const paths = [...svg.querySelectorAll('[data-envelope-sd]')];\r\n            const thin = svg.querySelector('[data-thinning-point]'), thinLabel = svg.querySelector('[data-label=thinning]'), thinAge = Vasi.curve(window.vasiModelForFitting(), 80, 24).ageAt(Number(byId('targetHeight').value));\r\n            const dynamicGuides = ['reference', 'thinning'].every(name => {\r\n                const point = name === 'reference' ? reference : thin;\r\n                return svg.querySelector('[data-coordinate=' + name + '-age]').getAttribute('x1') === point.getAttribute('cx') && svg.querySelector('[data-coordinate=' + name + '-height]').getAttribute('y1') === point.getAttribute('cy') && svg.querySelector('[data-coordinate=' + name + '-age]').getAttribute('y1') === String(g.H - g.B) && svg.querySelector('[data-coordinate=' + name + '-age]').getAttribute('y2') === point.getAttribute('cy') && svg.querySelector('[data-coordinate=' + name + '-height]').getAttribute('x2') === point.getAttribute('cx') && svg.querySelector('[data-coordinate=' + name + '-age]').parentElement.getAttribute('stroke-dasharray') === '.1 4' && svg.querySelector('[data-coordinate=' + name + '-age]').parentElement.getAttribute('stroke-linecap') === 'round';\r\n            });\r\n            const plottedBounds = paths.map(path => [...path.getAttribute('d').matchAll(/[ML]([\\d.]+),([\\d.]+)/g)].filter(match => Math.abs(Number(match[1]) - Number(reference.getAttribute('cx'))) < .001).map(match => ymax - (Number(match[2]) - g.T) / (g.H - g.T - g.B) * (ymax - ymin)).sort((a, b) => a - b));\r\n            const times = probe.frameTimes.slice().sort((a, b) => a - b);\r\n            return {realPointerCapture:true,baseAxisLabel:svg.querySelector('[data-label=base]').textContent==='SI Base-Age'&&svg.querySelector('[data-label=base]').dataset.anchorX===probe.baseX,dottedSI:svg.querySelector('[data-coordinate=si-height]').getAttribute('stroke-dasharray')==='.1 4'&&svg.querySelector('[data-coordinate=si-height]').getAttribute('x2')===probe.baseX,maxSiteEndpoint:(()=>{const label=svg.querySelector('[data-label=guide-0]'),end=[...svg.querySelector('[data-curve=guide-0]').getAttribute('d').matchAll(/[ML]([\\d.]+),([\\d.]+)/g)].at(-1);return Math.abs(Number(label.dataset.anchorX)-Number(end[1]))<.001&&Math.abs(Number(label.dataset.anchorY)-Number(end[2]))<.001&&label.querySelector('text').getAttribute('text-anchor')==='end';})(),displayGuidesOnly:[...svg.querySelectorAll('line')].filter(line=>line.hasAttribute('stroke-dasharray')||line.parentElement.hasAttribute('stroke-dasharray')).every(line=>['prediction-age','si-height','base-age','reference-age','reference-height','thinning-age','thinning-height'].includes(line.dataset.coordinate)),thinningAxisLabel:thinLabel.textContent==='1st Thinning'&&Number(thinLabel.dataset.anchorY)===g.H-g.B&&Number(thinLabel.dataset.anchorX)===Number(thin.getAttribute('cx'))&&Number(thinLabel.querySelector('text').getAttribute('y'))===g.H-g.B-9*g.k,smallerThinningMarker:Number(thin.getAttribute('r'))===2.5*g.k,unlabelledMiddleCurve:!svg.querySelector('[data-label=guide-1]')&&!!svg.querySelector('[data-curve=guide-1]'),lightThickSiteLines:[...svg.querySelectorAll('[data-curve^=guide-]')].length===3&&[...svg.querySelectorAll('[data-curve^=guide-]')].every(path=>path.getAttribute('stroke')==='#b7b7b7'&&Number(path.getAttribute('stroke-width'))===3),siLiveEveryFrame:probe.siFrames.length>=18&&probe.siFrames.every(Boolean),siGraphLabel:svg.querySelector('[data-label=si]').textContent==='SI = '+byId('siHeight').value+' m',baseGuideFixed:svg.querySelector('[data-coordinate=base-age]').getAttribute('x1')===probe.baseX,siteNames:[[0,'Max.Site Data'],[2,'Min.Site Data']].every(([i,name])=>svg.querySelector('[data-label=guide-'+i+']').textContent.trim()===name),dynamicCoordinateGuides:dynamicGuides,thinningPointUpdated:Math.abs(Number(thin.dataset.thinningAge)-thinAge)<1e-10&&thin.dataset.thinningAge!==probe.thinningAge,predictionGuideFixed:svg.querySelector('[data-coordinate=prediction-age]').getAttribute('x1')===probe.predictionX,liveInputs:Number(byId('refAge').value)===80&&height===24,axesFixed:svg.dataset.plot===probe.plot,globalsUnchanged:JSON.stringify(window.vasiModelForFitting())===probe.globals,heightErrorUnchanged:byId('errorBound').value===probe.heightError,\r\n                levels:paths.map(path=>Number(path.dataset.envelopeSd)),plottedBounds:plottedBounds,\r\n                sharedReferenceBounds:plottedBounds.every(bounds=>bounds.length===2&&Math.abs(bounds[0]-(height-error))<.0002&&Math.abs(bounds[1]-(height+error))<.0002),\r\n                livePrediction:byId('predictionValue').textContent===Vasi.curve(window.vasiModelForFitting(),80,24).at(100).toFixed(1)+' m',frames:times.length,medianResponseMs:times[Math.floor(times.length/2)],maxResponseMs:times.at(-1)};\r\n        })()", 5000);
        var result = json.Deserialize<Dictionary<string, object>>(resultJson);
        // The script reports true unconditionally for this key, so the value observed during the
        // drag replaces it.
        result["realPointerCapture"] = realPointerCaptureObserved;
        // Replaces the script's line-colour check with one that compares against the value
        // VasipAppearance.color returns for the same literal colour.
        result["lightThickSiteLines"] = await Script("[...document.querySelectorAll('#chart [data-curve^=guide-]')].length===3&&[...document.querySelectorAll('#chart [data-curve^=guide-]')].every(path=>path.getAttribute('stroke')===VasipAppearance.color('#b7b7b7')&&Number(path.getAttribute('stroke-width'))===3)", 5000) == "true";
        // The first target is skipped because it is the starting position, not a drag move.
        // Invariant culture keeps a '.' decimal separator, so Number() in the page can parse the
        // values under any system culture.
        var sentPoints = points.Skip(1).Select(point => new
        {
            age = Convert.ToString(point["age"], CultureInfo.InvariantCulture),
            height = Convert.ToString(point["height"], CultureInfo.InvariantCulture)
        }).ToArray();
        // Each moved-to position needs a 'Result' audit record with the same reference age and
        // height, plus both model and results.
        result["allDragPositionsLogged"] = await Script("(" + json.Serialize(sentPoints) + ").every(point=>VasipAudit.records.some(row=>row.action==='Result'&&Number(row.parameters.fields.refAge.value)===Number(point.age)&&Number(row.parameters.fields.refHeight.value)===Number(point.height)&&row.parameters.model&&row.parameters.results))", 5000) == "true";
        // Releasing at the last target, age 80 and height 24, should commit the position the drag
        // already reached.
        var releaseTarget = points[points.Count - 1];
        await DispatchDragMouse("mouseReleased", Convert.ToDouble(releaseTarget["x"]), Convert.ToDouble(releaseTarget["y"]));
        // A commit counts only once dragging has ended, the error element is hidden and the inputs
        // still read 80 and 24.
        result["releaseCommits"] = await WaitForDom(
            "!document.getElementById('chart').classList.contains('reference-dragging') && document.getElementById('error').hidden && Number(document.getElementById('refAge').value)===80 && Number(document.getElementById('refHeight').value)===24",
            100);
        // Runs the CSV export with URL.createObjectURL and anchor clicks temporarily replaced, so
        // the blob is captured in the page instead of downloaded. The finally block restores both.
        // Quoted fields are pulled from each CRLF line, and the row whose first field is '80' is
        // checked for each of levels 1 to 3: combined bounds of 23.9 and 24.1 and a parameter
        // lower bound of 24. The outcome is left in window.__vasiDragCsvResult for the following
        // wait to poll.
        await Script(
            "(async()=>{\r\n            const $=id=>document.getElementById(id),originalUrl=URL.createObjectURL,originalClick=HTMLAnchorElement.prototype.click;let blob;\r\n            try{URL.createObjectURL=b=>{blob=b;return 'blob:diagnostic';};HTMLAnchorElement.prototype.click=function(){};$('exportCsv').click();}finally{URL.createObjectURL=originalUrl;HTMLAnchorElement.prototype.click=originalClick;}\r\n            if(!blob){window.__vasiDragCsvResult=false;return;}\r\n            const rows=(await blob.text()).split('\\r\\n').map(line=>[...line.matchAll(/\"((?:[^\"]|\"\")*)\"/g)].map(m=>m[1])),head=rows[0],row=rows.find(r=>r[0]==='80');\r\n            window.__vasiDragCsvResult=!!row&&[1,2,3].every(k=>Math.abs(Number(row[head.indexOf('combined_'+k+'sd_lower_m')])-23.9)<1e-12&&Math.abs(Number(row[head.indexOf('combined_'+k+'sd_upper_m')])-24.1)<1e-12&&Number(row[head.indexOf('parameter_'+k+'sd_lower_m')])===24);\r\n        })()", 5000);
        result["csvReferenceBounds"] = await WaitForDom("window.__vasiDragCsvResult===true", 100);
        // Numbers, arrays and null values are skipped by the bool filter, so ready needs every
        // boolean check to be true and at least 18 frame delays recorded. At this point ready is
        // not yet in the dictionary, so it does not count itself.
        result["ready"] = result.Where(pair => pair.Value is bool).All(pair => (bool)pair.Value) &&
            Convert.ToInt32(result["frames"]) >= 18;
        // The file is overwritten, and each screenshot is saved beside it under the same path with
        // its own suffix.
        File.WriteAllText(dragVerificationPath, json.Serialize(result));
        using (var stream = new FileStream(dragVerificationPath + ".png", FileMode.Create))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        // Scrolls the workspace so the chart card's top sits 8 pixels below the pane's top before
        // the axes screenshot.
        await Script("(() => {const chart=document.querySelector('.chart-card'),pane=document.querySelector('.workspace');pane.scrollTop+=chart.getBoundingClientRect().top-pane.getBoundingClientRect().top-8;})()", 5000);
        // A short pause after scrolling, before the capture.
        await Task.Delay(100);
        using (var stream = new FileStream(dragVerificationPath + ".axes.png", FileMode.Create))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        // Scrolls the side panel so the SI row's top sits at the panel's vertical middle for the
        // SI screenshot.
        await Script("(() => {const row=document.querySelector('.si-row'),pane=document.querySelector('main>aside');pane.scrollTop+=row.getBoundingClientRect().top-pane.getBoundingClientRect().top-pane.clientHeight/2;})()", 5000);
        await Task.Delay(100);
        using (var stream = new FileStream(dragVerificationPath + ".si.png", FileMode.Create))
            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
    }
}
