// Stands in for the WebView2 SDK (Microsoft.Web.WebView2.Core) on Linux: the options, settings,
// event arguments and enums of the SDK that the app uses; the work itself goes to Chromium.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ScrollbarStyle { Default, FluentOverlay }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2ContextMenuItemKind { Command, CheckBox, Radio, Separator, Submenu }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed, UserCanceled }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) => AdditionalBrowserArguments = additionalBrowserArguments;
        /// <summary>Passed to Chromium's command line.</summary>
        public string AdditionalBrowserArguments { get; set; }
        /// <summary>Kept only: headless Chromium draws its own scrollbars.</summary>
        public CoreWebView2ScrollbarStyle ScrollBarStyle { get; set; }
    }

    /// <summary>Kept settings: headless Chromium has no dev tools window, status bar, menus or autofill to switch.</summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status) { IsSuccess = success; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        /// <summary>No other window opens either way: there is only the one headless page.</summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2Deferral
    {
        private Action completed;
        internal CoreWebView2Deferral(Action completed) => this.completed = completed;
        public void Complete()
        {
            Action once = completed;
            completed = null;
            once?.Invoke();
        }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string guid) => Guid = guid;
        internal string Guid { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public event EventHandler<object> StateChanged;

        internal void Change(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason)
        {
            State = state;
            InterruptReason = reason;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal Action Decided;
        internal bool Deferred, Finished;
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string path) { DownloadOperation = operation; ResultFilePath = path; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        /// <summary>Kept only: headless Chromium shows no download UI.</summary>
        public bool Handled { get; set; }

        /// <summary>The file stays in the temporary download folder until the deferral completes.</summary>
        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new CoreWebView2Deferral(() => Decided?.Invoke());
        }
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem(string label, CoreWebView2ContextMenuItemKind kind) { Label = label; Kind = kind; }
        public string Label { get; }
        public CoreWebView2ContextMenuItemKind Kind { get; }
#pragma warning disable CS0067 // Headless Chromium shows no context menu, so no item is ever selected.
        public event EventHandler<object> CustomItemSelected;
#pragma warning restore CS0067
    }

    public class CoreWebView2ContextMenuTarget
    {
        /// <summary>
        /// IsEditable, HasSelection and LinkUri always keep their defaults (false, false and null)
        /// in this stub, whereas WebView2 fills them from the element the context menu was opened
        /// on.
        /// </summary>
        public bool IsEditable { get; }
        public bool HasSelection { get; }
        public string LinkUri { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new CoreWebView2ContextMenuTarget();
        /// <summary>
        /// MenuItems starts empty here, whereas in WebView2 it holds the default context menu's
        /// items, which a handler can remove, reorder or add to.
        /// </summary>
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public bool Handled { get; set; }
    }
}
