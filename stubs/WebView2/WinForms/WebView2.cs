// Stand-in for the Microsoft.Web.WebView2.WinForms assembly (a renderer, not rebuilt here).
// Only the members ThreadsWriter calls. By default EnsureCoreWebView2Async fails like a machine
// without the WebView2 runtime, so the program's own fallback is shown. In play mode (see
// Core/Play.cs) it creates the view, which shows the loaded address and the play's progress.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public WebView2() { BackColor = Color.White; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                if (WebViewPlay.File == null)
                {
                    var error = new WebView2RuntimeNotFoundException("WebView2 런타임이 이 컴퓨터에 없어요.");
                    CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = false, InitializationException = error });
                    throw error;
                }
                // Through the control, not SynchronizationContext: Mono's WinForms context posts to
                // the first UI thread of the process, and a test process has one per window.
                CoreWebView2 = new CoreWebView2(action => BeginInvoke(action));
                CoreWebView2.Changed = () => { Invalidate(); ShowLinks(); };
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = true });
            }
            return Task.FromResult(0);
        }

        // Browser windows (play mode, Core/Sites.cs): the visible headings and links of a stand-in
        // site's page, listed under the address; a click on a link follows it as the user's click.
        ListBox links;
        string[][] shown = new string[0][];
        void ShowLinks()
        {
            if (links == null && CoreWebView2.Links.Length == 0) return;
            if (links == null)
            {
                links = new ListBox { Name = "webViewLinks", Bounds = new Rectangle(0, 60, Width, Math.Max(0, Height - 60)), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, IntegralHeight = false };
                links.Click += delegate { int i = links.SelectedIndex; if (i >= 0 && i < shown.Length && shown[i][1] != "") CoreWebView2.Follow(shown[i][1], shown[i][2]); };
                Controls.Add(links);
            }
            if (shown == CoreWebView2.Links) return;
            shown = CoreWebView2.Links;
            links.BeginUpdate(); links.Items.Clear();
            foreach (var l in shown) links.Items.Add(l[1] == "" ? "■ " + l[0] : "      " + l[0]);
            links.EndUpdate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, "WebView2 stand-in\n" + CoreWebView2.Shown, Font, new Rectangle(20, 20, Width - 40, Height - 40), Color.DimGray, TextFormatFlags.WordBreak);
        }
    }
}
