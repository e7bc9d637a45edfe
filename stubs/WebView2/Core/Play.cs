// Play mode of the WebView2 stand-in (not the product): it plays the web page's part for the page
// of a mapped folder (the studio page), so the form's web-only jobs run without a browser engine.
// Setting: THREADS_WRITER_WEBVIEW_PLAY = path of a play file (JSON):
//   {"exit": true, "steps": [{"send": {message}, "until": "kind", "idle": true, "delay": ms, "timeout": s}, ...]}
// For each step it waits "delay" ms, posts "send" to the form as the page posts it
// (chrome.webview.postMessage; an action without seq gets the page's next seq), then waits until the
// form answered: a state posted after the message with ack >= its seq and busy false ("idle": false
// skips this) and, with "until", a message of that kind. Every message both ways goes to the record
// file (THREADS_WRITER_WEBVIEW_RECORD, default <temp>/threads-writer-play.jsonl), one JSON line each:
//   {"step":N,"from":"page"|"form","message":{...}}   and at the end {"step":N,"from":"play","end":...}
// "exit": true ends the process after the play (exit code 1 when a step did not finish in time).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    sealed class WebViewPlay
    {
        public static string File => Setting("THREADS_WRITER_WEBVIEW_PLAY");
        static string Setting(string name) { string v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? null : v; }

        readonly CoreWebView2 core;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        readonly List<Dictionary<string, object>> posted = new List<Dictionary<string, object>>();
        readonly string record = Path.GetFullPath(Setting("THREADS_WRITER_WEBVIEW_RECORD") ?? Path.Combine(Path.GetTempPath(), "threads-writer-play.jsonl"));
        int step, delivered;
        long seq;
        public string Progress { get; private set; } = "";

        public WebViewPlay(CoreWebView2 core) { this.core = core; System.IO.File.WriteAllText(record, ""); }

        /// <summary>The play runs beside the UI thread; each message is delivered on the UI thread.</summary>
        public void Start() { Task.Run(Run); }

        async Task Run()
        {
            string end = "done";
            bool exit = false;
            try
            {
                var play = json.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(File));
                exit = play.ContainsKey("exit") && true.Equals(play["exit"]);
                var steps = ((IEnumerable)play["steps"]).Cast<Dictionary<string, object>>().ToList();
                foreach (var s in steps)
                {
                    step++;
                    Show("재생 " + step + "/" + steps.Count);
                    if (s.ContainsKey("delay")) await Task.Delay(Convert.ToInt32(s["delay"]));
                    var message = (Dictionary<string, object>)s["send"];
                    if (Text(message, "kind") == "action" && !message.ContainsKey("seq")) message["seq"] = seq + 1;
                    long sent; long.TryParse(Text(message, "seq"), out sent); seq = Math.Max(seq, sent);
                    string until = Text(s, "until");
                    bool idle = !s.ContainsKey("idle") || true.Equals(s["idle"]);
                    var limit = DateTime.UtcNow.AddSeconds(s.ContainsKey("timeout") ? Convert.ToDouble(s["timeout"]) : 180);
                    string text = json.Serialize(message);
                    Write("page", text);
                    // Only what the form posts once the message is delivered counts as its answer.
                    int now = step;
                    core.OnUi(() => { lock (posted) { posted.Clear(); delivered = now; } core.Receive(text); });
                    while (!Answered(until, idle, sent))
                    {
                        if (DateTime.UtcNow > limit) throw new TimeoutException("step " + step + ": no answer" + (until == "" ? "" : " of kind " + until) + " in time");
                        await Task.Delay(50);
                    }
                }
            }
            catch (Exception e) { end = e.Message; }
            Write("play", json.Serialize(end));
            Show(end == "done" ? "재생 끝" : "재생 실패: " + end);
            if (exit) Environment.Exit(end == "done" ? 0 : 1);
        }

        bool Answered(string until, bool idle, long sent)
        {
            lock (posted)
                return delivered == step && (until == "" || posted.Any(m => Text(m, "kind") == until))
                    && (!idle || posted.Any(m => Text(m, "kind") == "state" && !true.Equals(m["busy"]) && Convert.ToInt64(m["ack"]) >= sent));
        }

        /// <summary>A message the form posts to the page (PostWebMessageAsJson).</summary>
        public void Posted(string text)
        {
            Write("form", text);
            var message = json.Deserialize<Dictionary<string, object>>(text);
            lock (posted) posted.Add(message);
            if (Text(message, "kind") == "state") Show(Progress.Split('\n')[0] + "\n" + Text(message, "status"));
        }

        void Write(string from, string text)
        {
            lock (posted) System.IO.File.AppendAllText(record, "{\"step\":" + step + ",\"from\":\"" + from + "\"," + (from == "play" ? "\"end\":" : "\"message\":") + text + "}\n");
        }

        void Show(string progress) { Progress = progress; core.OnUi(core.Changed); }

        static string Text(Dictionary<string, object> m, string key) { object v; return m.TryGetValue(key, out v) ? Convert.ToString(v) ?? "" : ""; }
    }
}
