// Stand-in for the Microsoft.Web.WebView2.Core assembly (a renderer, not rebuilt here).
// Only the members ThreadsWriter calls. By default it answers like a machine without the
// WebView2 runtime: CoreWebView2Environment.CreateAsync throws WebView2RuntimeNotFoundException.
// In play mode (THREADS_WRITER_WEBVIEW_PLAY names a play file, see Play.cs) the environment and
// the view are created, a navigation to a host mapped with SetVirtualHostNameToFolderMapping
// loads that file from the folder, and the page's part is played from the play file. Other
// hosts (the browser windows' sites) and ExecuteScriptAsync are played in Sites.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        public CoreWebView2EnvironmentOptions Options { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (WebViewPlay.File == null) throw new WebView2RuntimeNotFoundException("WebView2 런타임이 이 컴퓨터에 없어요.");
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder, Options = options });
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled, ConnectionAborted, HostNameNotResolved }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public ulong NavigationId { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; set; }
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
        public string TryGetWebMessageAsString() { return WebMessageAsJson; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public Exception InitializationException { get; set; }
    }

    public partial class CoreWebView2
    {
        readonly Action<Action> post;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ulong navigations;
        WebViewPlay play;
        /// <summary>Called when what the view shows changed (the WinForms control repaints).</summary>
        internal Action Changed = delegate { };

        /// <param name="post">Runs an action later on the view's UI thread.</param>
        internal CoreWebView2(Action<Action> post) { this.post = post; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        /// <summary>The text of the loaded document.</summary>
        internal string Document { get; private set; } = "";
        internal string Shown => play == null ? Source : Source + "\n" + play.Progress;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Like the runtime, the navigation runs after the call returns, on the UI thread.</summary>
        public void Navigate(string uri) { post(() => Load(uri)); }

        void Load(string uri, bool user = false)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++navigations, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, start);
            var done = new CoreWebView2NavigationCompletedEventArgs { NavigationId = start.NavigationId, WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            Uri address; string folder = null, page = null;
            if (!start.Cancel && Uri.TryCreate(uri, UriKind.Absolute, out address))
            {
                page = folders.TryGetValue(address.Host, out folder) ? Mapped(folder, address) : Outside(start, done, ref uri);
                if (folder != null) done.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
            }
            if (page != null) { Source = uri; Document = page; done.IsSuccess = true; }
            // The page of a mapped folder is the one the play file stands for; it is played once,
            // and what the form posts from its NavigationCompleted handler on is recorded.
            bool first = page != null && folder != null && play == null;
            if (first) play = new WebViewPlay(this);
            NavigationCompleted?.Invoke(this, done);
            if (first) play.Start();
            Changed();
        }

        /// <summary>From any thread: runs the action on the UI thread (nothing once the view is gone).</summary>
        internal void OnUi(Action action)
        {
            try { post(action); } catch (InvalidOperationException) { }
        }

        /// <summary>A file of a mapped folder (the path of the address below the folder), or null.</summary>
        static string Mapped(string folder, Uri address)
        {
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/')));
            if (!file.StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal) || !File.Exists(file)) return null;
            return File.ReadAllText(file);
        }

        /// <summary>Delivers one message as the page posts it (chrome.webview.postMessage).</summary>
        internal void Receive(string json)
        {
            if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });
        }

        public void PostWebMessageAsJson(string json) { if (play != null) play.Posted(json); }
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }
    }
}
