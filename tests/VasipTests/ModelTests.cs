/*
 * Checks the growth-curve model by running the application's own JavaScript in Node and asserting
 * on the booleans it prints. Evaluate writes a one-off script into a temp file. The script loads
 * models.js and vasi.js into one shared vm context, picks the built-in model by id, runs the
 * test's function body and prints the returned object as JSON. AllTrue then requires every entry
 * of that object to be true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The model's rules through the page's own scripts (models.js and vasi.js), run by Node.
/// </summary>
public class ModelTests
{
    private static Dictionary<string, object> Evaluate(string body)
    {
        string page = Path.Combine(AppTests.Root, "VASIP2", "www", "app");
        // models.js must run first so that it fills window.VASI_BUILTIN in the shared context.
        // vasi.js is then run with "Vasi" appended so the call returns that binding. The body is
        // wrapped in an immediately invoked arrow function so it can use return.
        string script = "const vm=require('vm'),fs=require('fs'),dir=process.argv[2],ctx=vm.createContext({window:{}});" +
            "vm.runInContext(fs.readFileSync(dir+'/models.js','utf8'),ctx);const Vasi=vm.runInContext(fs.readFileSync(dir+'/vasi.js','utf8')+'\\nVasi',ctx);" +
            "const m=ctx.window.VASI_BUILTIN.models.find(x=>x.id==='ALTAVASI:wS');console.log(JSON.stringify((()=>{" + body + "})()));";
        // A GUID-based name stops parallel tests from sharing a script file, and the finally block
        // removes the file.
        string file = Path.Combine(Path.GetTempPath(), "vasip2-model-" + Guid.NewGuid().ToString("N") + ".js");
        File.WriteAllText(file, script);
        try
        {
            var start = new ProcessStartInfo("node", "\"" + file + "\" \"" + page + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A script error makes node exit non-zero, so the test fails here before any
                // output is parsed.
                Assert.Equal(0, process.ExitCode);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
            }
        }
        finally { File.Delete(file); }
    }

    private static void AllTrue(Dictionary<string, object> checks)
    {
        // The failure message carries every check, serialized, so one false key is shown next to
        // the others.
        foreach (var check in checks) Assert.True(Convert.ToBoolean(check.Value), check.Key + " in " + new JavaScriptSerializer().Serialize(checks));
    }

    [Fact]
    public void SiteCurvePassesThroughTheReferencePointAndRises()
    {
        AllTrue(Evaluate("const c=Vasi.curve(m,50,13.83),low=Vasi.curve(m,50,10),high=Vasi.curve(m,50,18);" +
            "return {through:c.at(50)===13.83&&Math.abs(Vasi.curve(m,70,18).at(70)-18)<1e-12,rises:c.at(20)<c.at(50)&&c.at(50)<c.at(100)&&c.at(100)<c.asymptote," +
            "ordered:low.at(100)<c.at(100)&&c.at(100)<high.at(100)};"));
    }

    [Fact]
    public void BoundsAtTheReferenceAgeKeepOnlyTheMeasurementError()
    {
        // At the reference age 50 with error 0.1, columns 1, 2, 5 and 6 must equal 13.83 ∓ 0.1
        // (13.73, 13.93) for each k from 1 to 3, and columns 3 and 4 must equal 13.83 exactly.
        AllTrue(Evaluate("const a=Vasi.conditionalAnalysis(m,50,13.83,.1),e=1e-10,row=k=>a.at(50,k),far=k=>a.at(100,k);" +
            "return {reference:[1,2,3].every(k=>{const r=row(k);return Math.abs(r[1]-13.73)<e&&Math.abs(r[2]-13.93)<e&&r[3]===13.83&&r[4]===13.83&&Math.abs(r[5]-13.73)<e&&Math.abs(r[6]-13.93)<e;})," +
            "measurementFixed:far(1)[1]===far(3)[1]&&far(1)[2]===far(3)[2],parameterWidens:far(2)[4]-far(2)[3]>far(1)[4]-far(1)[3]&&far(3)[4]-far(3)[3]>far(2)[4]-far(2)[3]," +
            "combinedOutside:far(2)[5]<=Math.min(far(2)[1],far(2)[3])&&far(2)[6]>=Math.max(far(2)[2],far(2)[4])," +
            "extremesMeet:Vasi.conditionalAnalysis(m,50,13.83,.1,1).at(50,2)[3]===13.83};"));
    }

    [Fact]
    public void ThinningAgeIsWhereTheCurveReachesTheTargetHeight()
    {
        // ageAt must invert at in both directions. A target above the asymptote is never reached,
        // so it must give NaN.
        AllTrue(Evaluate("const c=Vasi.curve(m,50,13.83);" +
            "return {inverse:Math.abs(c.ageAt(c.at(73))-73)<1e-9&&Math.abs(c.at(c.ageAt(18.29))-18.29)<1e-9,reference:c.ageAt(13.83)===50,unreachable:isNaN(c.ageAt(c.asymptote+1))};"));
    }
}
