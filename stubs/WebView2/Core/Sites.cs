// Play mode of the WebView2 stand-in (not the product), the browser windows' part (Fallcent, hotdeal,
// Toss ranking): an address of a host that is not mapped to a folder is loaded from the stand-in
// server (THREADS_WRITER_OUTSIDE, with the meant host in X-Outside-Host), one hop at a time, and
// every redirect raises NavigationStarting again with the same navigation id, as the runtime does,
// so a handler may cancel it there. ExecuteScriptAsync runs the script against the loaded page with
// node (dom.js: a document built from the page's markup) and answers its result as JSON. The view
// lists the page's visible headings and links; Follow is a user's click on one of them.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public partial class CoreWebView2
    {
        static readonly string Origin = (Environment.GetEnvironmentVariable("THREADS_WRITER_OUTSIDE") ?? "").TrimEnd('/');
        static readonly Lazy<string> Dom = new Lazy<string>(() =>
        {
            string file = Path.Combine(Path.GetTempPath(), "webview2-dom-" + Guid.NewGuid().ToString("N") + ".js");
            using (var from = typeof(CoreWebView2).Assembly.GetManifestResourceStream("dom.js")) using (var to = File.Create(file)) from.CopyTo(to);
            return file;
        });
        const string LinksScript = "[...document.querySelectorAll('h1,h2,a[href]')].filter(e=>e.getClientRects().length&&(e.tagName==='A'||!e.closest('a')))"
            + ".map(e=>[(e.innerText||e.querySelector('img[alt]')?.alt||'').trim().split('\\n')[0],e.tagName==='A'?e.href:'',e.getAttribute('target')||''])";

        /// <summary>The visible headings and links of the loaded outside page: [text, address ("" for a heading), target].</summary>
        internal string[][] Links { get; private set; } = new string[0][];

        string Outside(CoreWebView2NavigationStartingEventArgs start, CoreWebView2NavigationCompletedEventArgs done, ref string uri)
        {
            done.WebErrorStatus = CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (Origin == "") return null;
            for (int hops = 0; hops <= 20; hops++)
            {
                var address = new Uri(uri);
                var request = new HttpRequestMessage(HttpMethod.Get, Origin + address.PathAndQuery);
                request.Headers.TryAddWithoutValidation("X-Outside-Host", address.Authority);
                request.Headers.TryAddWithoutValidation("X-Outside-Scheme", address.Scheme);
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
                using (var response = Task.Run(() => client.SendAsync(request)).Result)
                {
                    int code = (int)response.StatusCode;
                    if (code == 502) return null;
                    if (code >= 300 && code < 400 && response.Headers.Location != null)
                    {
                        uri = new Uri(address, response.Headers.Location).AbsoluteUri;
                        var next = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = start.NavigationId, IsUserInitiated = start.IsUserInitiated };
                        NavigationStarting?.Invoke(this, next);
                        if (next.Cancel) { done.WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled; return null; }
                        continue;
                    }
                    string page = Task.Run(() => response.Content.ReadAsStringAsync()).Result;
                    done.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                    if (code >= 400) return null;
                    Links = new JavaScriptSerializer().Deserialize<string[][]>(Run(page, uri, LinksScript)) ?? new string[0][];
                    return page;
                }
            }
            return null;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            string page = Document, url = Source;
            return Task.Run(() => Run(page, url, script));
        }

        static string Run(string page, string url, string script)
        {
            var info = new ProcessStartInfo("node", "\"" + Dom.Value + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var node = Process.Start(info))
            {
                var input = new StreamWriter(node.StandardInput.BaseStream, new UTF8Encoding(false));
                input.Write(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { html = page, url, script }));
                input.Close();
                var error = node.StandardError.ReadToEndAsync();
                string result = node.StandardOutput.ReadToEnd().Trim();
                node.WaitForExit();
                return result == "" ? "null" : result;
            }
        }

        /// <summary>A user's click on a link of the page: a new-window link asks NewWindowRequested first.</summary>
        internal void Follow(string href, string target)
        {
            if (target == "_blank")
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = href, IsUserInitiated = true };
                NewWindowRequested?.Invoke(this, e);
                if (e.Handled) return;
            }
            post(() => Load(href, true));
        }
    }
}
