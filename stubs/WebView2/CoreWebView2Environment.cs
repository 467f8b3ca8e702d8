// Stands in for the WebView2 SDK (Microsoft.Web.WebView2.Core) on Linux: the environment starts
// Debian's headless Chromium and hands it all the work through the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        internal readonly DevTools DevTools = new DevTools();
        internal string UserDataFolder, PageTarget;
        internal event Action Exited;
        private Process browser;
        private bool closing;

        private CoreWebView2Environment() { }

        /// <summary>
        /// Starts Chromium from browserExecutableFolder (else "chromium" from PATH) on the user data folder
        /// and connects to its DevTools endpoint, which Chromium prints on stderr.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var environment = new CoreWebView2Environment { UserDataFolder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".WebView2")) };
            environment.DevTools.Ui = SynchronizationContext.Current;
            Directory.CreateDirectory(environment.UserDataFolder);
            string executable = browserExecutableFolder != null && File.Exists(Path.Combine(browserExecutableFolder, "chromium")) ? Path.Combine(browserExecutableFolder, "chromium") : "chromium";
            string arguments = "--headless --no-sandbox --remote-debugging-port=0 --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-gpu --user-data-dir=\"" + environment.UserDataFolder + "\" " + options?.AdditionalBrowserArguments + " about:blank";
            var address = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var log = new StringBuilder();
            // Like the WebView2 runtime, the browser ends with the app: setpriv has it killed when this thread's process dies.
            var browser = environment.browser = new Process { StartInfo = new ProcessStartInfo("setpriv", "--pdeathsig KILL \"" + executable + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true }, EnableRaisingEvents = true };
            // stderr is read to its end, so Chromium never blocks on a full pipe.
            browser.ErrorDataReceived += (sender, e) =>
            {
                Match match = Regex.Match(e.Data ?? "", @"DevTools listening on (ws://\S+)");
                if (match.Success) address.TrySetResult(match.Groups[1].Value);
                else if (e.Data == null) address.TrySetException(new InvalidOperationException("Chromium stopped before it offered DevTools: " + log));
                else if (!address.Task.IsCompleted) log.AppendLine(e.Data);
            };
            browser.Exited += (sender, e) => environment.DevTools.Post(() => { if (!environment.closing) environment.Exited?.Invoke(); });
            browser.Start();
            browser.BeginErrorReadLine();
            if (await Task.WhenAny(address.Task, Task.Delay(30000)) != address.Task)
            {
                environment.Close();
                throw new TimeoutException("Chromium did not offer DevTools within 30 seconds.");
            }
            await environment.DevTools.ConnectAsync(await address.Task);
            for (int attempt = 0; environment.PageTarget == null; attempt++)
            {
                var targets = ((System.Collections.IEnumerable)(await environment.DevTools.Call("Target.getTargets"))["targetInfos"]).Cast<Dictionary<string, object>>();
                environment.PageTarget = targets.Where(target => (string)target["type"] == "page").Select(target => (string)target["targetId"]).FirstOrDefault();
                if (environment.PageTarget == null && attempt == 50) throw new InvalidOperationException("Chromium opened no page.");
                if (environment.PageTarget == null) await Task.Delay(100);
            }
            return environment;
        }

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();

        /// <summary>
        /// The icon stream is ignored, so the item gets no icon here, whereas WebView2 shows that
        /// stream as the item's icon.
        /// </summary>
        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream iconStream, CoreWebView2ContextMenuItemKind kind) => new CoreWebView2ContextMenuItem(label, kind);

        /// <summary>Ends Chromium; the user data folder stays.</summary>
        internal void Close()
        {
            closing = true;
            if (browser.HasExited) return;
            browser.Kill();
            browser.WaitForExit(5000);
        }
    }

    /// <summary>
    /// One DevTools websocket to the browser. Commands for the page carry its session id; replies and
    /// events are handed to the UI thread in the order Chromium sent them.
    /// </summary>
    internal sealed class DevTools
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        internal SynchronizationContext Ui;
        /// <summary>Method, parameters and session id (null for browser events).</summary>
        internal event Action<string, Dictionary<string, object>, string> Received;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly object gate = new object();
        private Task sending = Task.CompletedTask;
        private int lastId;

        internal async Task ConnectAsync(string address)
        {
            await socket.ConnectAsync(new Uri(address), CancellationToken.None);
            Task.Run(ReadAsync);
        }

        internal void Post(Action action)
        {
            if (Ui == null) action();
            else Ui.Post(state => action(), null);
        }

        /// <summary>Sends one command; the task ends with its result, or fails with Chromium's error message.</summary>
        internal Task<Dictionary<string, object>> Call(string method, object parameters = null, string session = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = pending[id] = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } };
            if (session != null) message["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(message));
            // A websocket takes one send at a time, so sends are chained in call order.
            lock (gate) sending = sending.ContinueWith(async previous =>
            {
                try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception exception) { if (pending.TryRemove(id, out var failed)) failed.TrySetException(exception); }
            }).Unwrap();
            return reply.Task;
        }

        private async Task ReadAsync()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var data = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    Post(() => Dispatch(data));
                }
            }
            catch (WebSocketException) { }
            Post(() =>
            {
                foreach (int id in pending.Keys)
                    if (pending.TryRemove(id, out var reply)) reply.TrySetException(new InvalidOperationException("Chromium closed the DevTools connection."));
            });
        }

        private void Dispatch(Dictionary<string, object> data)
        {
            if (!data.TryGetValue("id", out object id))
            {
                Received?.Invoke((string)data["method"], data.TryGetValue("params", out object parameters) ? (Dictionary<string, object>)parameters : new Dictionary<string, object>(), data.TryGetValue("sessionId", out object session) ? (string)session : null);
                return;
            }
            if (!pending.TryRemove((int)id, out var reply)) return;
            if (data.TryGetValue("error", out object error)) reply.SetException(new InvalidOperationException((string)((Dictionary<string, object>)error)["message"]));
            else reply.SetResult(data.TryGetValue("result", out object result) ? (Dictionary<string, object>)result : new Dictionary<string, object>());
        }
    }
}
