// J9, J10, J13-J17 on the classic screen and J3, J5-J7 from the command line, with the stand-in AI
// command-line tool (stubs/codex, THREADS_WRITER_CODEX); then the checks that refuse an answer,
// the account states and the header check these jobs rest on.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    /// <summary>
    /// Tests that drive the main form through its private fields and named buttons, plus direct
    /// calls to the writing, account and header checks; most tests call SignIn first so the AI
    /// command-line tool is logged in before a form is shown.
    /// </summary>
    public class AiTests
    {
        /// <summary>
        /// A product link and its product name, used together as input by several tests; the
        /// generated body is later asserted to contain a word from this name.
        /// </summary>
        const string Drawer = "https://link.coupang.com/a/h2OGbVUEP6", DrawerName = "유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트";
        static string Status(Form f) => Ui.Field<Label>(f, "status").Text;
        static TextBox Box(Form f, string name) => Ui.Field<TextBox>(f, name);
        /// <summary>
        /// A form counts as idle when its private "work" field is null; Click and Shown both wait
        /// on this so that later assertions see the finished result.
        /// </summary>
        static bool Idle(Form f) => Ui.Field<CancellationTokenSource>(f, "work") == null;
        /// <summary>
        /// Presses the button found by its text, then pumps messages until the form is idle or
        /// 60000 ms pass, so the button's asynchronous work has ended before the caller asserts.
        /// </summary>
        static void Click(Form f, string button) { Ui.ButtonNamed(f, button).PerformClick(); Ui.Pump(() => Idle(f), 60000); }
        static void SignIn() => CodexSetup.LoginAsync(CancellationToken.None).GetAwaiter().GetResult();
        /// <summary>
        /// Counts the job folders under the data directory, or 0 when the folder does not exist
        /// yet; a test compares it before and after a click to show that no job was created.
        /// </summary>
        static int Jobs() { string d = Path.Combine(Logic.DataDir, "jobs"); return Directory.Exists(d) ? Directory.GetDirectories(d).Length : 0; }
        /// <summary>
        /// Shows a new main form and waits until its startup work, such as the account check, has
        /// finished.
        /// </summary>
        static MainForm Shown() { var f = new MainForm(); f.Show(); Ui.Pump(() => Idle(f)); return f; }
        static MainForm Written(string link, string product)
        {
            // Fills the link and product boxes and presses the generate button, so each caller
            // starts from a body that has already been written.
            var f = Shown(); Box(f, "link").Text = link; Box(f, "product").Text = product;
            Click(f, "본문 + 댓글 2개 생성"); return f;
        }

        /// Runs act while a timer drives the modal window of type T that act opens.
        static void Drive<T>(Action act, Func<T, bool> step) where T : Form
        {
            // Stays true once step has succeeded, so step is never called on a later tick and the
            // pump below knows it may stop.
            bool done = false;
            // The timer is started before act because act may open a modal window and block; the
            // timer's ticks still run inside that window's message loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Takes the newest open window of type T on each tick; while step returns false the
            // same window is tried again 100 ms later.
            timer.Tick += delegate { var w = Application.OpenForms.OfType<T>().LastOrDefault(); if (w != null && !done) done = step(w); };
            // Waits until step has succeeded and every window of type T has closed, for at most
            // 60000 ms, and only then disposes the timer.
            timer.Start(); act(); Ui.Pump(() => done && !Application.OpenForms.OfType<T>().Any(), 60000); timer.Dispose();
        }

        [Fact]
        public void AccountIsCheckedAtStartAndSignedInThroughTheDialog()
        {
            // Runs the tool named by THREADS_WRITER_CODEX with "logout" and waits for it to exit,
            // so the form below starts with a signed-out account.
            Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("THREADS_WRITER_CODEX"), "logout") { UseShellExecute = false }).WaitForExit();
            Ui.Run(() =>
            {
                using (var form = Shown())
                {
                    Assert.Equal("● ChatGPT(Codex CLI) 로그인이 필요해요", Ui.Field<Label>(form, "connectionState").Text);
                    Drive<AccountSetupForm>(() => Ui.ButtonNamed(form, "ChatGPT 로그인").PerformClick(), w =>
                    {
                        // Returns false while the dialog is still working or has shown no status
                        // yet, so the return button is pressed only after the login has ended.
                        if (w.IsWorking || w.LastStatus == null) return false;
                        Ui.ButtonNamed(w, "3. 글쓰기로 돌아가기").PerformClick(); return true;
                    });
                    // The main form's connection label has to change once the dialog closes,
                    // before the account check button is pressed again.
                    Assert.Equal("● ChatGPT(Codex CLI) 연동 완료", Ui.Field<Label>(form, "connectionState").Text);
                    Click(form, "계정 확인");
                    Assert.Equal("ChatGPT(Codex CLI) 연동 완료 · 글을 생성할 수 있어요", Status(form));
                }
            });
        }

        [Fact]
        public void GenerateWritesThePostAndAnEmptyLinkStopsBeforeTheAi()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Shown())
                {
                    // The job count is taken before the click so that the assertion below can show
                    // that an empty link stops before any job folder is made.
                    int jobs = Jobs();
                    Click(form, "본문 후보 3개 생성");
                    Assert.Equal("쿠팡파트너스 또는 토스쇼핑 상품 링크를 넣어 주세요.", Status(form));
                    Assert.Equal(jobs, Jobs());
                }
                using (var form = Written(Drawer, DrawerName))
                {
                    Assert.StartsWith("완료!", Status(form));
                    Assert.Contains("서랍", Box(form, "body").Text);
                    // The reply must be exactly the disclosure text for the link, a CRLF line
                    // break, and then the link itself.
                    Assert.Equal(Logic.DisclosureFor(Drawer) + "\r\n" + Drawer, Box(form, "reply").Text);
                    Assert.Contains("?", Box(form, "conversation").Text);
                    Assert.StartsWith("#", Box(form, "hashtags").Text);
                }
            });
            // A draft in empathy mode with no link, sent straight to Logic.Generate: the title
            // must carry the topic, and neither the body nor the link reply may contain an
            // address.
            var empathy = new Draft { contentMode = "empathy", empathyTopic = "월요일 아침 출근길", format = "blog", tone = "polite" };
            var post = Logic.Generate(empathy, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Contains("월요일 아침 출근길", post["title"]);
            Assert.DoesNotContain("http", post["body"] + post["linkReply"]);
        }

        [Fact]
        public void DealModeBuildsTheSimpleDealPostWithAiHashtags()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Shown())
                {
                    Box(form, "link").Text = Drawer; Box(form, "product").Text = DrawerName;
                    // Index 2 of the mode list selects the simple deal post that the button below
                    // builds.
                    Ui.Field<ComboBox>(form, "contentMode").SelectedIndex = 2;
                    // One price is given with a comma and one without; the body assertion checks
                    // that 9900 comes out as 9,900.
                    Box(form, "regularPrice").Text = "12,000"; Box(form, "salePrice").Text = "9900";
                    Click(form, "간단 게시글 만들기");
                    Assert.Contains("9,900원", Box(form, "body").Text);
                    Assert.Contains("#칸막이", Box(form, "hashtags").Text);
                    Box(form, "unitPrice").Text = "↳ 오늘만 특가"; Click(form, "간단 게시글 만들기"); // an arrow line without " : "
                    Assert.Contains("↳ 오늘만 특가", Box(form, "body").Text);
                }
            });
        }

        [Fact]
        public void CandidatesAreComparedInTheDialogAndOneIsChosen()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Shown())
                {
                    Box(form, "link").Text = "https://toss.shopping/_m/vaHT0clm"; Box(form, "product").Text = "광천김 고소한 아몬드를 넣은 김자반, 40g, 10봉";
                    WritingCandidate[] shown = null;
                    Drive<CandidateDialog>(() => Ui.ButtonNamed(form, "본문 후보 3개 생성").PerformClick(), w =>
                    {
                        // The shown candidates are read from the dialog's field before one is
                        // applied, so the assertions below can compare all three.
                        shown = Ui.Field<WritingCandidate[]>(w, "choices");
                        // Selecting the third tab makes the apply button take the third candidate,
                        // which is why the body is compared with shown[2].
                        Ui.All(w).OfType<TabControl>().First().SelectedIndex = 2;
                        Ui.ButtonNamed(w, "이 후보 적용").PerformClick(); return true;
                    });
                    Assert.Equal(new[] { "공감형", "질문형", "꿀팁형" }, shown.Select(c => c.label));
                    Assert.Equal(3, shown.Select(c => c.body).Distinct().Count());
                    // CRLF is turned into LF because the text box holds CRLF line breaks, while
                    // the candidate body is compared with LF breaks.
                    Assert.Equal(shown[2].body, Box(form, "body").Text.Replace("\r\n", "\n"));
                    Assert.Equal("꿀팁형 후보를 적용했어요. 직접 수정·복사·저장할 수 있어요.", Status(form));
                }
            });
        }

        [Fact]
        public void ShorterEditReplacesTheSelectionAndUndoRestoresIt()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Written(Drawer, DrawerName))
                {
                    // The second line of the body, without its CR, is the part that gets selected
                    // and shortened.
                    TextBox body = Box(form, "body"); string before = body.Text, line = before.Split('\n')[1].TrimEnd('\r');
                    body.Select(before.IndexOf(line), line.Length);
                    Click(form, "짧게");
                    Assert.Equal("선택한 부분만 수정했어요. 다른 칸은 유지했어요.", Status(form));
                    Assert.True(body.Text.Length < before.Length);
                    // Removing the old second line from the text before the edit and the new
                    // second line from the text after it must leave equal strings, so only the
                    // selected line changed.
                    Assert.Equal(before.Replace(line, ""), body.Text.Replace(body.Text.Split('\n')[1].TrimEnd('\r'), ""));
                    Click(form, "되돌리기");
                    // Undo has to bring back the exact text from before the edit, line breaks
                    // included.
                    Assert.Equal(before, body.Text);
                }
            });
        }

        [Fact]
        public void BoldOnAGeneratedBodyReachesTheHtmlCopy()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Written(Drawer, DrawerName))
                {
                    TextBox body = Box(form, "body"); string line = body.Text.Split('\n')[0].TrimEnd('\r');
                    // The first line is selected, the formatting tools are expanded, the line is
                    // made bold, and then the HTML copy puts the result on the clipboard.
                    body.Select(0, line.Length); Click(form, "서식 도구 펼치기"); Click(form, "굵게"); Click(form, "티스토리 HTML 복사");
                    string html = Clipboard.GetText();
                    // The line is HTML-encoded and then regex-escaped, so it is matched literally
                    // as the content of a span styled with font-weight 700.
                    Assert.Matches("font-weight:700;[^>]*>" + System.Text.RegularExpressions.Regex.Escape(System.Net.WebUtility.HtmlEncode(line)) + "</span>", html);
                    // No asterisk may reach the HTML, so bold markers from the body must not leak
                    // into the copied text.
                    Assert.DoesNotContain("*", html);
                }
            });
        }

        [Fact]
        public void WholeBodyEditOfAMarkedBodyIsAccepted()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Written(Drawer, DrawerName))
                {
                    TextBox body = Box(form, "body"); body.SelectAll(); Click(form, "서식 도구 펼치기"); Click(form, "굵게");
                    // The selection is emptied after the whole body is made bold, so the shorter
                    // edit below applies to the whole marked body.
                    string before = body.Text; body.Select(0, 0);
                    Click(form, "짧게");
                    // The status text is passed as the failure message, so a refused edit shows
                    // why it was refused.
                    Assert.True(body.Text.Length < before.Length, Status(form));
                }
            });
        }

        [Fact]
        public void HashtagButtonAsksTheAiForTags()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Shown())
                {
                    Box(form, "link").Text = Drawer; Box(form, "product").Text = "리빙픽 욕실 청소솔 세트, 3개";
                    // Index 2 of the writing pages is the tab that holds the hashtag button.
                    Ui.Field<TabControl>(form, "writingPages").SelectedIndex = 2;
                    Click(form, "해시태그 생성");
                    Assert.Equal("AI 해시태그를 생성했어요. 수정·복사·저장할 수 있어요.", Status(form));
                    // The tags are split on spaces, so the assertion needs one whole tag and not
                    // just a piece of text.
                    Assert.Contains("#청소솔", Box(form, "hashtags").Text.Split(' '));
                }
            });
        }

        [Fact]
        public void SettingsFileChoosesTheModelTheCliIsRunWith()
        {
            SignIn();
            // The current settings path is saved, and a new one in a fresh temporary folder is
            // used, so Save never writes the normal settings file; the finally block restores the
            // old path.
            string before = AiRuntime.SettingsFile;
            AiRuntime.SettingsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ai-settings.json");
            try
            {
                AiRuntime.Save(new AiSettings { model = "gpt-6-luna", effort = "low" });
                Logic.Generate(new Draft { link = Drawer, product = DrawerName }, CancellationToken.None).GetAwaiter().GetResult();
                var run = AiRuntime.Last;
                Assert.True(run.headerVerified);
                // The model and effort the run asked for must equal the ones reported back, and
                // the run must have ended as completed.
                Assert.Equal(new[] { "gpt-6-luna", "low", "gpt-6-luna", "low", "completed" }, new[] { run.requestedModel, run.requestedEffort, run.reportedModel, run.reportedEffort, run.state });
            }
            finally { AiRuntime.SettingsFile = before; }
        }

        [Fact]
        public void CommandLineModesEndWithTheirResultFiles()
        {
            SignIn();
            // The program's assemblies are copied into a fresh folder, because the result files of
            // each mode are looked for in that folder.
            string dir = Path.Combine(Path.GetTempPath(), "modes-" + Guid.NewGuid().ToString("N")), from = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(from, "*.dll").Concat(Directory.GetFiles(from, "ThreadsWriter.exe*"))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // Each entry is a command-line flag and the result file it must leave, split at the
            // bar.
            foreach (var mode in new[] { "--self-test|self-test-result.txt", "--variant-test|variant-test-result.json", "--quality-test|quality-test-result.json",
                "--integration-test|integration-draft.json", "--ui-test|ui-test-result.txt", "--render-preview|preview-v1.2.png" })
            {
                string[] m = mode.Split('|');
                using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "ThreadsWriter.exe") + "\" " + m[0]) { UseShellExecute = false }))
                {
                    Assert.True(p.WaitForExit(120000), m[0]);
                    // On a non-zero exit code, the failure message joins the text of every file in
                    // the folder whose name contains "error".
                    Assert.True(p.ExitCode == 0, m[0] + ": " + string.Join("\n", Directory.GetFiles(dir, "*error*").Select(File.ReadAllText)));
                }
                Assert.True(File.Exists(Path.Combine(dir, m[1])), m[1]);
            }
            // A leading byte-order mark is trimmed before the file is compared with "PASS".
            Assert.Equal("PASS", File.ReadAllText(Path.Combine(dir, "self-test-result.txt")).Trim('\uFEFF'));
            // The pattern has to match five files in all, because one is taken off before
            // comparing with 4.
            Assert.Equal(4, Directory.GetFiles(dir, "variant-*-*.json").Length - 1);
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(dir, "ui-test-result.txt")));
        }

        // The checks a generated post must pass: each of these answers is refused with its message.
        [Theory]
        [InlineData("short", "서랍 칸막이 덕분에 서랍이 정리되네\n\n유용몰 제품 좋다", "어디에 둬?", "상품 고유 이름을 빼고")]
        [InlineData("short", "서랍 칸막이로 자리 생기네\n\n펜은 앞 칸에 넣어", "어디에 둬?", "독자에게 지시하는 문장을 빼라.")]
        [InlineData("short", "서랍 칸막이 써 보니 좋더라", "어디에 둬?", "근거 없는 1인칭 경험담을 빼라.")]
        [InlineData("short", "서랍 칸막이 생기니 편하네 https://x.example/a", "어디에 둬?", "본문에는 제품 링크나 다른 URL을 넣지 마라.")]
        [InlineData("short", "서랍 칸막이 자리 생기네", "어디에 두는 편", "소통 댓글은 물음표가 있는 질문으로 써라.")]
        [InlineData("short", "타이머처럼 시간 재는 얘기", "어때?", "상품 종류인 서랍 칸막이의 쓰임에 맞는 팁으로")]
        [InlineData("blog", "서랍 칸막이 얘기", "어때?", "장문 글의 추천 제목을 써라.")]
        public void CandidateChecksRefuseAnswersThatBreakTheRules(string format, string body, string talk, string message)
        {
            var d = new Draft { link = Drawer, product = DrawerName, format = format };
            var c = new WritingCandidate { label = "공감형", title = "", body = body, conversationReply = talk, practicalAction = "" };
            // CandidateError returns the refusal message for a candidate; only its start is
            // compared, so any detail after the expected text is allowed.
            Assert.StartsWith(message, WritingService.CandidateError(d, c));
        }

        // The checks an edit must pass before it replaces the selection.
        [Theory]
        [InlineData("body", "shorter", "서랍 칸막이 덕분에 자리가 생기네", "서랍 칸막이 덕분에 자리가 생기네요", "더 짧아진 결과가 아니라")]
        [InlineData("body", "rewrite", "서랍 칸막이 덕분에 자리가 생기네", "서랍 칸막이 덕분에 자리가 생기네", "내용이 바뀌지 않아")]
        [InlineData("body", "rewrite", "서랍 칸막이 덕분에 자리가 생기네", "자리가 생기네 https://x.example/", "원문에 없는 링크가")]
        [InlineData("conversationReply", "natural", "어디에 둬?", "어떻게 정리하세요?", "반말을 유지해 주세요.")]
        [InlineData("conversationReply", "natural", "어디에 둬?", "어디에 둘지 정해 두자", "소통 댓글의 자연스러운 질문을 유지해 주세요.")]
        public void EditChecksRefuseReplacements(string target, string operation, string original, string replacement, string message)
        {
            var d = new Draft { link = Drawer, product = DrawerName, body = original, conversationReply = original };
            // The same original text is put in both the body and the comment reply, so either
            // target can be checked; the replacement is tested against that text.
            Assert.StartsWith(message, WritingService.EditError(new EditRequest { draft = d, target = target, operation = operation }, replacement, ""));
        }

        [Theory]
        [InlineData(0, "Logged in using ChatGPT", AccountKind.ChatGPT)]
        [InlineData(0, "Logged in using an API key - sk-...", AccountKind.ApiKey)]
        [InlineData(1, "Not logged in", AccountKind.SignedOut)]
        [InlineData(1, "Logged in using ChatGPT", AccountKind.Error)]
        public void AccountStatesFollowTheCliReport(int exit, string output, AccountKind kind)
        {
            // The exit code and the output together decide the kind: an exit code of 1 with a
            // logged-in message gives Error and not ChatGPT.
            Assert.Equal(kind, CodexSetup.ParseStatus("codex.exe", new CommandResult { ExitCode = exit, Output = output }).Kind);
        }

        [Fact]
        public void HeaderCheckWithoutTheCliHeaderIsNotVerified()
        {
            // Text without the tool's header must never count as verified, whatever model and
            // effort were asked for.
            Assert.False(AiRuntime.ParseHeader("no header here", new AiSettings { model = "gpt-6-sol", effort = "high" }).headerVerified);
        }
    }
}
