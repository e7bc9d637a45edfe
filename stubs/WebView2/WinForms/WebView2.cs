// Stand-in for the Microsoft.Web.WebView2.WinForms assembly (a renderer, not rebuilt here).
// Only the members ThreadsWriter calls. By default EnsureCoreWebView2Async fails like a machine
// without the WebView2 runtime, so the program's own fallback is shown.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            var error = new WebView2RuntimeNotFoundException("WebView2 런타임이 이 컴퓨터에 없어요.");
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = false, InitializationException = error });
            throw error;
        }
    }
}
