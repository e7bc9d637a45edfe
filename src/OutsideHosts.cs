/*
 * The one setting that points the program's outside hosts at a stand-in server. When the
 * environment variable THREADS_WRITER_OUTSIDE holds an origin such as http://127.0.0.1:8790, every
 * request sent through a handler made here goes to that origin instead, with the host and scheme
 * it meant in the X-Outside-Host and X-Outside-Scheme headers; redirects are followed the same
 * way when the wrapped handler would follow them. Unset, the handlers are used as they are.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ThreadsWriter
{
    public static class OutsideHosts
    {
        public static readonly string Origin = (Environment.GetEnvironmentVariable("THREADS_WRITER_OUTSIDE") ?? "").TrimEnd('/');

        public static HttpMessageHandler Wrap(HttpClientHandler inner)
        {
            if (Origin == "") return inner;
            bool follow = inner.AllowAutoRedirect; inner.AllowAutoRedirect = false;
            return new Rewrite(inner, follow);
        }

        /// <summary>The value for the handlerFactory hooks: null (the hook's own default) when unset.</summary>
        public static Func<HttpMessageHandler> Factory()
        {
            if (Origin == "") return null;
            return () => Wrap(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        }

        sealed class Rewrite : DelegatingHandler
        {
            readonly bool follow;
            public Rewrite(HttpMessageHandler inner, bool follow) : base(inner) { this.follow = follow; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                for (int hops = 0; ; hops++)
                {
                    Uri meant = request.RequestUri;
                    request.Headers.Remove("X-Outside-Host"); request.Headers.Remove("X-Outside-Scheme");
                    request.Headers.TryAddWithoutValidation("X-Outside-Host", meant.Authority);
                    request.Headers.TryAddWithoutValidation("X-Outside-Scheme", meant.Scheme);
                    request.RequestUri = new Uri(Origin + meant.PathAndQuery);
                    HttpResponseMessage response;
                    try { response = await base.SendAsync(request, ct).ConfigureAwait(false); }
                    finally { request.RequestUri = meant; }
                    int code = (int)response.StatusCode;
                    if (!follow || code < 300 || code > 399 || response.Headers.Location == null || hops >= 10) return response;
                    Uri next = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(meant, response.Headers.Location);
                    response.Dispose();
                    var again = new HttpRequestMessage(HttpMethod.Get, next);
                    foreach (var header in request.Headers) again.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    request = again;
                }
            }
        }
    }
}
