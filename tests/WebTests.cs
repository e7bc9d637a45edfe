// The web studio's jobs of the main window: the page's messages played into the real
// window through the WebView2 stand-in's play mode (StartWebStudio -> OnWebMessage), read back
// from what the form posts to the page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Bundles one page message with an optional until value, empty by default; the tests set
        /// it to the kind of message they then read for that step, such as "aiSettings" or
        /// "candidates".
        /// </summary>
        static object Step(object send, string until = "") => new { send, until };
        /// <summary>
        /// Wraps a "field" message for one editor field and value, with no until value.
        /// </summary>
        static object Field(string field, string value) => Step(new { kind = "field", field, value });

        /// Plays the page's messages (after "ready") in a new window and returns, for each step, what
        /// the form posted; then runs check on the still open window.
        static List<Dictionary<string, object>>[] Play(Action<MainForm> check, params object[] steps)
        {
            // A fresh folder per call, named from a GUID in "N" form, keeps the play and record
            // files of separate runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N")), play = Path.Combine(dir, "play.json"), record = Path.Combine(dir, "record.jsonl");
            Directory.CreateDirectory(dir);
            // The ready step goes first, so the record's step numbers run one past the caller's:
            // as the tests read it, index 0 holds what the form posted before any step, index 1
            // the ready step, and the caller's first step lands at index 2.
            File.WriteAllText(play, Logic.Json.Serialize(new { steps = new[] { Step(new { kind = "ready" }) }.Concat(steps) }));
            // Both variables are set before the window below is created, and the finally block
            // clears them.
            Environment.SetEnvironmentVariable("THREADS_WRITER_WEBVIEW_PLAY", play);
            Environment.SetEnvironmentVariable("THREADS_WRITER_WEBVIEW_RECORD", record);
            try
            {
                Ui.Run(() =>
                {
                    using (var form = new MainForm())
                    {
                        form.EnableWebStudio(false, false, false);
                        form.Show();
                        // The stand-in appends to the record while the test reads it, so the read shares write access.
                        Ui.Pump(() =>
                        {
                            // Until the record file exists the predicate answers false, so Ui.Pump
                            // keeps waiting, with 90000 as its limit, for a line written from the
                            // play side.
                            if (!File.Exists(record)) return false;
                            using (var reader = new StreamReader(new FileStream(record, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                return reader.ReadToEnd().Contains("\"from\":\"play\"");
                        }, 90000);
                        // check runs inside the using, while the window is still shown, so it can
                        // read controls, call form methods or read the clipboard.
                        check(form);
                    }
                });
            }
            finally
            {
                // Clearing both variables even when the run throws keeps later windows in the
                // process out of play mode.
                Environment.SetEnvironmentVariable("THREADS_WRITER_WEBVIEW_PLAY", null);
                Environment.SetEnvironmentVariable("THREADS_WRITER_WEBVIEW_RECORD", null);
            }
            // Each record line is parsed as one JSON object.
            var lines = File.ReadAllLines(record).Select(l => Logic.Json.Deserialize<Dictionary<string, object>>(l)).ToList();
            // The last line must carry end "done", so a script that stopped partway fails here
            // rather than returning short lists.
            Assert.Equal("done", lines.Last()["end"]);
            // With five caller steps this builds seven lists, r[0] to r[6], each holding only the
            // form's posts for that step number.
            return Enumerable.Range(0, steps.Length + 2).Select(i => lines.Where(l => (int)l["step"] == i && (string)l["from"] == "form")
                .Select(l => (Dictionary<string, object>)l["message"]).ToList()).ToArray();
        }

        /// <summary>
        /// A step can post several state messages, so the last one is taken as the state after that
        /// step.
        /// </summary>
        static Dictionary<string, object> State(List<Dictionary<string, object>> posted) => posted.Last(m => (string)m["kind"] == "state");
        static Dictionary<string, object> Draft(List<Dictionary<string, object>> posted) => (Dictionary<string, object>)State(posted)["draft"];
        static string Status(List<Dictionary<string, object>> posted) => (string)State(posted)["status"];
        /// <summary>
        /// Single throws when a step posted none, or more than one, message of that kind.
        /// </summary>
        static Dictionary<string, object> Posted(List<Dictionary<string, object>> posted, string kind) => posted.Single(m => (string)m["kind"] == kind);

        [Fact]
        public void PageFieldsAndSelectionsReachTheEditor()
        {
            var r = Play(_ => { },
                Field("link", "이거 좋아요 https://link.coupang.com/a/web001 ㅎㅎ"),
                Field("body", "하나\n둘 셋"),
                Step(new { kind = "action", action = "bold", start = 3, end = 6 }),
                Field("contentMode", "essay"),
                Field("hashtagLimit", "40"));
            // r[1] is the ready step, where the form reports ack 0.
            Assert.Equal(0, State(r[1])["ack"]);
            Assert.Equal("https://link.coupang.com/a/web001", Draft(r[2])["link"]);
            Assert.Equal("공유 문구에서 상품 링크만 가져왔어요.", Status(r[2]));
            // In "하나\n둘 셋" the offsets 3 to 6 cover "둘 셋", since the newline sits at 2, so the
            // bold action wraps just those three characters in ** and leaves the first line as it
            // was.
            Assert.Equal("하나\n**둘 셋**", Draft(r[4])["body"]);
            Assert.Equal(1, State(r[4])["ack"]);
            // An unknown mode such as "essay" is refused, and the next line shows the draft kept
            // "product".
            Assert.Equal("요청을 처리하지 못했어요: 작성 유형을 확인해 주세요.", Status(r[5]));
            Assert.Equal("product", Draft(r[5])["contentMode"]);
            // The limit 40 is refused with a message that gives 5 to 30 as the allowed range.
            Assert.Equal("요청을 처리하지 못했어요: 해시태그는 5~30개로 설정해 주세요.", Status(r[6]));
        }

        [Fact]
        public void RichBodyFromThePageReplacesBodyAndStyle()
        {
            // Doc builds a centered bold run of the given size above a plain run; size 24 is taken
            // and size 5 is refused.
            string Doc(int size) => Logic.Json.Serialize(new RichDocument { paragraphs = new[] {
                new RichParagraph { align = "center", runs = new[] { new RichRun { text = "굵게", bold = true, size = size } } },
                new RichParagraph { runs = new[] { new RichRun { text = "보통" } } } } });
            var r = Play(_ => { }, Step(new { kind = "richBody", document = Doc(24) }), Step(new { kind = "richBody", document = Doc(5) }));
            var style = (Dictionary<string, object>)Draft(r[2])["bodyStyle"];
            Assert.Equal("굵게\n보통", Draft(r[2])["body"]);
            Assert.Equal("center", ((Dictionary<string, object>)((System.Collections.IList)style["paragraphs"])[0])["align"]);
            Assert.Equal("요청을 처리하지 못했어요: 글자 서식이 올바르지 않아요.", Status(r[3]));
            // The refused document leaves the body from the previous step in place.
            Assert.Equal("굵게\n보통", Draft(r[3])["body"]);
        }

        [Fact]
        public void AiSettingsAreShownAndSavedFromThePage()
        {
            string before = AiRuntime.SettingsFile;
            // Pointing the settings file at a fresh temporary path keeps the saves below away from
            // the settings file in use; the finally block puts the old path back.
            AiRuntime.SettingsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ai-settings.json");
            try
            {
                var r = Play(_ => { },
                    Step(new { kind = "action", action = "aiSettings" }, "aiSettings"),
                    Step(new { kind = "action", action = "saveAiSettings", model = "gpt-6-luna" }),
                    Step(new { kind = "action", action = "saveAiSettings", model = " GPT-6-Luna ", effort = "low" }, "closeAiSettings"));
                Assert.Contains("gpt-6-luna", ((System.Collections.IList)Posted(r[2], "aiSettings")["models"]).Cast<object>());
                Assert.Equal("high", ((Dictionary<string, object>)Posted(r[2], "aiSettings")["settings"])["effort"]);
                // The first save gives no effort, is refused, and the model stays "gpt-6.1-sol" as
                // the next line checks.
                Assert.Equal("요청을 처리하지 못했어요: 추론 수준을 목록에서 선택해 주세요.", Status(r[3]));
                Assert.Equal("gpt-6.1-sol", ((Dictionary<string, object>)State(r[3])["aiSettings"])["model"]);
                // The second save sends " GPT-6-Luna " and is stored as "gpt-6-luna", trimmed and
                // lower-cased, with effort "low".
                Assert.Equal("gpt-6-luna", ((Dictionary<string, object>)State(r[4])["aiSettings"])["model"]);
                Assert.Equal("low", AiRuntime.Current.effort);
            }
            finally { AiRuntime.SettingsFile = before; }
        }

        [Fact]
        public void SiteShortcutsAreEditedAndCheckedFromThePage()
        {
            // kept holds the existing settings text, or null when there is no file; the finally
            // block then deletes the file or writes the text back.
            string file = SiteLinkSettingsStore.SettingsPath, kept = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var r = Play(form => Assert.Equal("https://mine.tistory.com/", Ui.Field<Button[]>(form, "siteLinkButtons")[1].Tag),
                    Step(new { kind = "action", action = "siteSettings" }, "siteSettings"),
                    Step(new { kind = "action", action = "saveSites", naver = "http://blog.naver.com/mine", tistory = "https://mine.tistory.com", threads = "https://www.threads.com/@mine" }),
                    Step(new { kind = "action", action = "saveSites", naver = "https://blog.naver.com/mine", tistory = "https://mine.tistory.com", threads = "https://www.threads.com/@mine" }, "closeSites"),
                    Step(new { kind = "action", action = "site", index = 3 }),
                    Step(new { kind = "action", action = "partnerSite", index = 2 }));
                Assert.StartsWith("https://", (string)((Dictionary<string, object>)Posted(r[2], "siteSettings")["settings"])["NaverUrl"]);
                // The first save is refused because the Naver address uses http rather than https.
                Assert.Equal("요청을 처리하지 못했어요: 네이버 블로그 주소는 사용자 정보가 없는 https:// URL로 입력해 주세요.", Status(r[3]));
                Assert.Equal("바로가기 주소를 저장했어요.", Status(r[4]));
                Assert.Equal("https://blog.naver.com/mine", SiteLinkSettingsStore.Load().NaverUrl);
                // The last two steps ask for site index 3 and partner index 2, and both are
                // refused.
                Assert.Equal("요청을 처리하지 못했어요: 주소를 확인해 주세요.", Status(r[5]));
                Assert.Equal("요청을 처리하지 못했어요: 바로가기를 확인해 주세요.", Status(r[6]));
            }
            finally { if (kept == null) File.Delete(file); else File.WriteAllText(file, kept); }
        }

        [Fact]
        public void DealNoticeAndFooterAreCopiedOnlyForDealPosts()
        {
            string footer = null;
            // The clipboard is read inside the check, while the window is open, and compared with
            // DealFooter.Text for the form's current draft.
            var r = Play(form => { footer = Clipboard.GetText(); Assert.Equal(DealFooter.Text((Draft)Ui.Call(form, "Current")), footer); },
                Field("dealNotice", "품절 전에 확인해 주세요"),
                Step(new { kind = "action", action = "copyDealNotice" }),
                Field("contentMode", "deal"),
                Field("hashtags", "#서랍정리 #수납"),
                Step(new { kind = "action", action = "copyDealNotice" }),
                Step(new { kind = "action", action = "copyDealFooter" }));
            // Before the mode becomes "deal", copyDealNotice leaves the status as it was after the
            // previous field step.
            Assert.Equal(Status(r[2]), Status(r[3]));
            Assert.Equal("클립보드에 복사했어요.", Status(r[6]));
            Assert.Contains("품절 전에 확인해 주세요", footer);
            Assert.Contains("#서랍정리", footer);
        }

        [Fact]
        public void CandidatesAreChosenEditedAndUndoneFromThePage()
        {
            // Play asks for candidates, so a ready login is needed first; .Result blocks until
            // LoginAsync finishes.
            Assert.True(CodexSetup.LoginAsync(CancellationToken.None).Result.Ready);
            var r = Play(_ => { },
                Field("link", "https://link.coupang.com/a/web002"),
                Field("product", "유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트"),
                Step(new { kind = "action", action = "candidates" }, "candidates"),
                Step(new { kind = "action", action = "chooseCandidate", index = 7 }),
                Step(new { kind = "action", action = "chooseCandidate", index = 2 }, "closeCandidates"),
                Step(new { kind = "action", action = "edit", target = "body", start = 0, end = 6, operation = "natural" }),
                Step(new { kind = "action", action = "undo" }),
                Step(new { kind = "action", action = "edit", target = "body", start = 0, end = 6, operation = "sideways" }));
            var choices = (System.Collections.IList)Posted(r[4], "candidates")["choices"];
            var chosen = (Dictionary<string, object>)choices[2];
            // After the candidates step the state reports three candidates, so choosing index 7 in
            // the next step changes nothing and undo stays off.
            Assert.Equal(3, State(r[4])["candidateCount"]);
            Assert.False((bool)State(r[5])["canUndo"]);
            Assert.Equal(chosen["body"], Draft(r[6])["body"]);
            Assert.True((bool)State(r[6])["canUndo"]);
            // The "natural" edit changes the chosen body, the undo step brings it back, and the
            // "sideways" operation after that is refused.
            Assert.NotEqual(chosen["body"], Draft(r[7])["body"]);
            Assert.Equal(chosen["body"], Draft(r[8])["body"]);
            Assert.Equal("요청을 처리하지 못했어요: 지원하지 않는 수정이에요.", Status(r[9]));
        }
    }
}
