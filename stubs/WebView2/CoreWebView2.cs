// Stands in for the WebView2 SDK (Microsoft.Web.WebView2.Core) on Linux: CoreWebView2 hands every
// call to Chromium's page through the DevTools protocol and raises the SDK's events from Chromium's.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Microsoft.Web.WebView2.Core.DevTools;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // Runs before any page script: window.chrome.webview, and window.open or target links turned
        // into NewWindowRequested, since the headless browser has no other window to show.
        private const string Bridge = @"(function(){var post=window.__webviewPost,open=window.__webviewOpen,events=new EventTarget();
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(message){post(JSON.stringify(message));},addEventListener:events.addEventListener.bind(events),removeEventListener:events.removeEventListener.bind(events),
deliver:function(data){events.dispatchEvent(new MessageEvent('message',{data:data}));}};
window.open=function(url){open(JSON.stringify({uri:new URL(url||'about:blank',location.href).href,user:navigator.userActivation.isActive}));return null;};
document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a[target]');
if(a&&a.href&&!a.hasAttribute('download')&&!/^(_self|_top|_parent)?$/i.test(a.target)){e.preventDefault();open(JSON.stringify({uri:a.href,user:e.isTrusted}));}},true);})();";
        private readonly string session, downloadFolder;
        private readonly Dictionary<string, KeyValuePair<string, CoreWebView2HostResourceAccessKind>> hosts = new Dictionary<string, KeyValuePair<string, CoreWebView2HostResourceAccessKind>>();
        private readonly Dictionary<string, CoreWebView2DownloadStartingEventArgs> downloads = new Dictionary<string, CoreWebView2DownloadStartingEventArgs>();
        // Documents the app itself asked for, so their requests are not reported again as page-initiated.
        private readonly HashSet<string> own = new HashSet<string>();
        private string missing, error;
        private bool failed;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning disable CS0067 // Headless Chromium shows no context menu to request.
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
#pragma warning restore CS0067
        /// <summary>Page events the WinForms control paints from.</summary>
        internal event Action<string, Dictionary<string, object>> PageEvent;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        private CoreWebView2(CoreWebView2Environment environment, string session)
        {
            Environment = environment;
            this.session = session;
            downloadFolder = Path.Combine(environment.UserDataFolder, "Downloading");
            environment.DevTools.Received += Received;
            environment.Exited += () => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited));
        }

        internal static async Task<CoreWebView2> AttachAsync(CoreWebView2Environment environment)
        {
            var attached = await environment.DevTools.Call("Target.attachToTarget", new { targetId = environment.PageTarget, flatten = true });
            var view = new CoreWebView2(environment, (string)attached["sessionId"]);
            Directory.CreateDirectory(view.downloadFolder);
            await Task.WhenAll(view.Call("Page.enable"), view.Call("Runtime.enable"), view.Call("Inspector.enable"),
                view.Call("Runtime.addBinding", new { name = "__webviewPost" }), view.Call("Runtime.addBinding", new { name = "__webviewOpen" }),
                view.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }), view.Call("Emulation.setFocusEmulationEnabled", new { enabled = true }),
                view.Intercept(), environment.DevTools.Call("Target.setDiscoverTargets", new { discover = true }),
                environment.DevTools.Call("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = view.downloadFolder, eventsEnabled = true }));
            return view;
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters = null) => Environment.DevTools.Call(method, parameters, session);

        public void Navigate(string uri) => Go(uri, () => Call("Page.navigate", new { url = uri }));

        public void NavigateToString(string htmlContent)
        {
            string uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
            Go(uri, () => Call("Page.navigate", new { url = uri }));
        }

        public void Reload() => Go(Source, () => Call("Page.reload"));

        /// <summary>The app's own navigations start after NavigationStarting, which may cancel them.</summary>
        private void Go(string uri, Func<Task<Dictionary<string, object>>> navigate)
        {
            string document = uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Document(uri) : null;
            Environment.DevTools.Post(async () =>
            {
                var e = new CoreWebView2NavigationStartingEventArgs(uri, false);
                NavigationStarting?.Invoke(this, e);
                if (e.Cancel) return;
                if (document != null) own.Add(document);
                try { error = (await navigate()).TryGetValue("errorText", out object text) ? (string)text : null; }
                catch (InvalidOperationException) { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.Unknown)); }
            });
        }

        /// <summary>The result as JSON text, like JSON.stringify of the value; a promise is not awaited.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = Checked(await Call("Runtime.evaluate", new { expression = javaScript, objectGroup = "script" }));
            if (result.TryGetValue("objectId", out object id))
            {
                var text = Checked(await Call("Runtime.callFunctionOn", new { objectId = id, functionDeclaration = "function(){'use strict';return JSON.stringify(this);}", returnByValue = true }));
                Call("Runtime.releaseObjectGroup", new { objectGroup = "script" });
                return text.TryGetValue("value", out object json) ? (string)json : "null";
            }
            if (result.TryGetValue("unserializableValue", out object special)) return (string)special == "-0" ? "0" : "null";
            if (!result.TryGetValue("value", out object value)) return "null";
            return value is string s ? Quote(s) : Json.Serialize(value);
        }

        private static Dictionary<string, object> Checked(Dictionary<string, object> reply)
        {
            if (!reply.TryGetValue("exceptionDetails", out object details)) return (Dictionary<string, object>)reply["result"];
            var exception = ((Dictionary<string, object>)details).TryGetValue("exception", out object thrown) ? (Dictionary<string, object>)thrown : new Dictionary<string, object>();
            string message = exception.TryGetValue("description", out object text) ? (string)text : exception.TryGetValue("value", out object value) ? Convert.ToString(value) : (string)((Dictionary<string, object>)details)["text"];
            throw new InvalidOperationException("The script failed: " + message.Split('\n')[0]);
        }

        private static string Quote(string text)
        {
            var json = new StringBuilder("\"");
            foreach (char c in text)
                json.Append(c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c == '\n' ? "\\n" : c == '\r' ? "\\r" : c == '\t' ? "\\t" : c == '\b' ? "\\b" : c == '\f' ? "\\f" : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
            return json.Append('"').ToString();
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => (string)(await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];

        public void PostWebMessageAsJson(string webMessageAsJson) => Call("Runtime.evaluate", new { expression = "window.chrome&&window.chrome.webview&&window.chrome.webview.deliver(" + webMessageAsJson + ")" });

        /// <summary>Serves https://hostName/… from folderPath: requests to the host are answered by the stand-in.</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName.ToLowerInvariant()] = new KeyValuePair<string, CoreWebView2HostResourceAccessKind>(Path.GetFullPath(folderPath), accessKind);
            Intercept();
        }

        /// <summary>Every document request pauses, for NavigationStarting; so does every request to a mapped host.</summary>
        private Task Intercept() => Call("Fetch.enable", new { patterns = hosts.Keys.Select(host => (object)new { urlPattern = "https://" + host + "/*" }).Concat(new[] { new { urlPattern = "*", resourceType = "Document" } }).ToArray() });

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] image = Convert.FromBase64String((string)(await Call("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }))["data"]);
            await imageStream.WriteAsync(image, 0, image.Length);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Json.Serialize(await Call(methodName, Json.DeserializeObject(parametersAsJson)));

        public async Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            try
            {
                File.WriteAllBytes(ResultFilePath, await Pdf(printSettings));
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>There is no printer here: the job is written as a PDF into the profile's spool folder.</summary>
        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            // Unlike the SDK's PrintAsync, which sends the job to a printer and reports its
            // outcome, this stub ignores any printer named in printSettings. It writes a PDF into
            // a spool folder under the user data folder and returns Succeeded whenever the write
            // does not throw.
            string spool = Path.Combine(Environment.UserDataFolder, "spool"), file = Path.Combine(spool, "print-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".pdf");
            Directory.CreateDirectory(spool);
            File.WriteAllBytes(file, await Pdf(printSettings));
            Trace.WriteLine("No printer here: the print job was written to " + file);
            Console.Error.WriteLine("No printer here: the print job was written to " + file);
            return CoreWebView2PrintStatus.Succeeded;
        }

        /// <summary>
        /// The SDK opens a print dialog here; this stub shows none and at once starts a print to
        /// the spool folder, without awaiting it.
        /// </summary>
        public void ShowPrintUI() => PrintAsync(null);

        /// <summary>Headless Chromium has no download dialog; there is nothing to show.</summary>
        public void OpenDefaultDownloadDialog() => Trace.WriteLine("Headless Chromium has no download dialog to open.");

        private async Task<byte[]> Pdf(CoreWebView2PrintSettings settings)
        {
            settings = settings ?? new CoreWebView2PrintSettings();
            // Only the background and header/footer flags reach Chromium. Orientation, scale, page
            // size, margins, page ranges and the other print settings, which the SDK applies, are
            // ignored here.
            var pdf = await Call("Page.printToPDF", new { printBackground = settings.ShouldPrintBackgrounds, displayHeaderFooter = settings.ShouldPrintHeaderAndFooter });
            return Convert.FromBase64String((string)pdf["data"]);
        }

        private static string Document(string uri) => new Uri(uri).GetLeftPart(UriPartial.Query);

        private void Received(string method, Dictionary<string, object> e, string from)
        {
            if (from == null)
            {
                if (method == "Browser.downloadWillBegin") DownloadBegins(e);
                else if (method == "Browser.downloadProgress") DownloadProgress(e);
                // A window the page opened anyway (a form with a target, say) is closed again.
                else if (method == "Target.targetCreated" && Value(e, "targetInfo", "openerId") as string == Environment.PageTarget)
                    Environment.DevTools.Call("Target.closeTarget", new { targetId = Value(e, "targetInfo", "targetId") });
                return;
            }
            if (from != session) return;
            switch (method)
            {
                case "Fetch.requestPaused": Paused(e); break;
                case "Page.frameNavigated":
                    if (Value(e, "frame", "parentId") != null) break;
                    // An error page keeps the address that failed as the source.
                    Source = (string)Value(e, "frame", "unreachableUrl") ?? (string)Value(e, "frame", "url") + Value(e, "frame", "urlFragment");
                    failed = Value(e, "frame", "unreachableUrl") != null || (string)Value(e, "frame", "url") == missing;
                    break;
                case "Page.navigatedWithinDocument":
                    if ((string)e["frameId"] == Environment.PageTarget) Source = (string)e["url"];
                    break;
                case "Page.loadEventFired":
                    // The SDK reports many distinct web error statuses. This stub recognises only
                    // name-not-resolved, timed-out and aborted error texts and reports any other
                    // failed navigation as CannotConnect, or as Unknown when no error text came
                    // back.
                    var status = error == null ? CoreWebView2WebErrorStatus.Unknown : error.Contains("NAME_NOT_RESOLVED") ? CoreWebView2WebErrorStatus.HostNameNotResolved : error.Contains("TIMED_OUT") ? CoreWebView2WebErrorStatus.Timeout : error.Contains("ABORTED") ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.CannotConnect;
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!failed, failed ? status : CoreWebView2WebErrorStatus.Unknown));
                    error = null;
                    break;
                case "Runtime.bindingCalled":
                    if ((string)e["name"] == "__webviewPost") WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, (string)e["payload"]));
                    else if ((string)e["name"] == "__webviewOpen")
                    {
                        var request = Json.Deserialize<Dictionary<string, object>>((string)e["payload"]);
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs((string)request["uri"], (bool)request["user"]));
                    }
                    break;
                case "Inspector.targetCrashed": ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited)); break;
                default: PageEvent?.Invoke(method, e); break;
            }
        }

        private static object Value(Dictionary<string, object> e, string key, string inner) => e.TryGetValue(key, out object outer) && ((Dictionary<string, object>)outer).TryGetValue(inner, out object value) ? value : null;

        /// <summary>
        /// A paused document request of the page's main frame that the app did not start is a page-initiated
        /// navigation; requests to a mapped host are answered from its folder, the rest go on to the network.
        /// </summary>
        private void Paused(Dictionary<string, object> e)
        {
            string url = (string)Value(e, "request", "url");
            bool main = (string)e["resourceType"] == "Document" && (string)e["frameId"] == Environment.PageTarget;
            if (main && !own.Remove(Document(url)))
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(url, true);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    Call("Fetch.failRequest", new { requestId = e["requestId"], errorReason = "Aborted" });
                    return;
                }
            }
            var uri = new Uri(url);
            if (uri.Scheme != "https" || !hosts.TryGetValue(uri.Host, out var mapping))
            {
                Call("Fetch.continueRequest", new { requestId = e["requestId"] });
                return;
            }
            string root = mapping.Key.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            bool found = file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file);
            if (main) missing = found ? null : url;
            var headers = new List<object> { new { name = "Content-Type", value = found ? ContentType(file) : "text/plain" } };
            // In the SDK, Deny blocks the folder from other origins entirely and DenyCors refuses
            // only CORS requests. Here both merely withhold the Access-Control-Allow-Origin
            // header, while Allow adds it for every origin.
            if (mapping.Value == CoreWebView2HostResourceAccessKind.Allow) headers.Add(new { name = "Access-Control-Allow-Origin", value = "*" });
            byte[] body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Not found: " + uri.AbsolutePath);
            Call("Fetch.fulfillRequest", new { requestId = e["requestId"], responseCode = found ? 200 : 404, responseHeaders = headers, body = Convert.ToBase64String(body) });
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": case ".mjs": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": case ".map": return "application/json";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".ico": return "image/x-icon";
                case ".woff": return "font/woff";
                case ".woff2": return "font/woff2";
                case ".ttf": return "font/ttf";
                case ".pdf": return "application/pdf";
                case ".xml": return "application/xml";
                case ".csv": return "text/csv; charset=utf-8";
                case ".txt": case ".md": return "text/plain; charset=utf-8";
                case ".wasm": return "application/wasm";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Chromium saves the download as its guid in a temporary folder; once both the app has decided
        /// (after any deferral) and Chromium has finished, the file moves to ResultFilePath.
        /// </summary>
        private void DownloadBegins(Dictionary<string, object> e)
        {
            var operation = new CoreWebView2DownloadOperation((string)e["guid"]);
            var starting = downloads[operation.Guid] = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", (string)e["suggestedFilename"]));
            starting.Decided = () =>
            {
                starting.Decided = null;
                if (starting.Cancel && !starting.Finished) Environment.DevTools.Call("Browser.cancelDownload", new { guid = operation.Guid });
                Finish(starting);
            };
            DownloadStarting?.Invoke(this, starting);
            if (!starting.Deferred) starting.Decided();
        }

        private void DownloadProgress(Dictionary<string, object> e)
        {
            if (!downloads.TryGetValue((string)e["guid"], out var starting)) return;
            if ((string)e["state"] == "completed")
            {
                starting.Finished = true;
                Finish(starting);
            }
            else if ((string)e["state"] == "canceled")
            {
                downloads.Remove(starting.DownloadOperation.Guid);
                starting.DownloadOperation.Change(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.UserCanceled);
            }
        }

        private void Finish(CoreWebView2DownloadStartingEventArgs starting)
        {
            if (starting.Decided != null || !starting.Finished) return;
            var operation = starting.DownloadOperation;
            string temporary = Path.Combine(downloadFolder, operation.Guid);
            downloads.Remove(operation.Guid);
            if (starting.Cancel)
            {
                File.Delete(temporary);
                operation.Change(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.UserCanceled);
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(starting.ResultFilePath)));
                File.Delete(starting.ResultFilePath);
                File.Move(temporary, starting.ResultFilePath);
                operation.Change(CoreWebView2DownloadState.Completed, CoreWebView2DownloadInterruptReason.None);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                operation.Change(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.FileFailed);
            }
        }
    }
}
