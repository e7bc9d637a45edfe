// J22: the Threads planner's tools through the form's router (the page's planner* actions) with
// the stand-in AI command-line tool, then the checks of ThreadsPlanner.ResultError they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    public class PlannerTests
    {
        const string Drawer = "https://link.coupang.com/a/h2OGbVUEP6";
        static PlannerInput Input(string tool) => new PlannerInput { tool = tool, link = Drawer, product = "유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트", target = "자취생", usedFor = "2주 동안 매일",
            usage = "책상 서랍에 펜을 나눠 담았다.", pros = "작은 물건이 섞이지 않는다.", cons = "서랍이 얕으면 높이가 남는다.", source = "서랍 열 때마다 한숨 나와\n\n칸막이 하나로 정리 끝 " + Drawer,
            accountTopic = "자취 살림", priceRange = "1~3만원", startDate = "2025-03-01", days = 3, infoRatio = 1, empathyRatio = 1, recommendRatio = 1, commentCount = 1 };

        /// Sends one page message to the form's router and waits for it; a refusal comes back as its exception.
        static void Send(Form form, string action, object fields)
        {
            var m = Logic.Json.Deserialize<Dictionary<string, object>>(Logic.Json.Serialize(fields)); m["kind"] = "action"; m["action"] = action;
            var t = (Task)Ui.Call(form, "OnWebMessage", m);
            Ui.Pump(() => t.IsCompleted, 60000);
            if (t.IsFaulted) throw t.Exception.InnerException;
        }

        /// Answers Mono's save/open dialog with the file name.
        static void FileDialog(Action act, string file)
        {
            bool done = false;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var w = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "DialogForm");
                if (w == null || done) return;
                Ui.All(w).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Items.Cast<object>().Any(i => i.ToString().Contains("(*."))).Text = file;
                Ui.All(w).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick(); done = true;
            };
            timer.Start(); act(); timer.Dispose();
            Assert.True(done);
        }

        [Fact]
        public void PlanIsGeneratedFromThePageThenCopiedSavedAndOpened()
        {
            CodexSetup.LoginAsync(CancellationToken.None).GetAwaiter().GetResult();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            Ui.Run(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show(); Ui.Pump(() => Ui.Field<CancellationTokenSource>(form, "work") == null);
                    var refused = Assert.Throws<ArgumentException>(() => Send(form, "plannerGenerate", new { input = Logic.Json.Serialize(new PlannerInput { tool = "hooks", link = Drawer, product = "칸막이" }) }));
                    Assert.Equal("주요 독자를 입력해 주세요.", refused.Message);
                    Send(form, "plannerLookup", new { link = Drawer });
                    Assert.StartsWith("상품 정보를 7개 기획 도구에 연결했어요.", Ui.Field<Label>(form, "status").Text);
                    Send(form, "plannerGenerate", new { input = Logic.Json.Serialize(Input("flow")) });
                    var doc = Ui.Field<PlannerDocument>(form, "plannerDocument");
                    Assert.Equal(new[] { "본글", "댓글" }, doc.result.items.Select(i => i.type));
                    Assert.EndsWith("\n" + Logic.DisclosureFor(Drawer) + "\n" + Drawer, doc.result.items[1].text);
                    string json = Logic.Json.Serialize(doc);
                    Send(form, "plannerCopy", new { document = json, index = -1 });
                    Assert.Equal(ThreadsPlanner.Export(doc), Clipboard.GetText().Replace("\r\n", "\n"));
                    FileDialog(() => Send(form, "plannerSave", new { document = json }), file);
                    Ui.Field<PlannerDocument>(form, "plannerDocument").result = null;
                    FileDialog(() => Send(form, "plannerOpen", new { }), file);
                    Assert.Equal("기획 결과를 불러왔어요.", Ui.Field<Label>(form, "status").Text);
                    Assert.Equal(json, Logic.Json.Serialize(Ui.Field<PlannerDocument>(form, "plannerDocument")));
                }
            });
        }

        static PlannerResult Items(params string[] rows) => new PlannerResult { items = rows.Select(r => r.Split('|')).Select(c => new PlannerItem { type = c[0], text = c[1].Replace("~", "\n"), note = c.Length > 2 ? c[2] : "", date = c.Length > 3 ? c[3] : "" }).ToArray() };
        static string[] Hooks(string first) => new[] { first }.Concat(Enumerable.Range(1, 9).Select(i => "반전형|서랍 얘기 " + i + "|이유")).ToArray();

        [Fact]
        public void ResultErrorRefusesAnswersThatBreakEachToolsRules()
        {
            var cases = new (string tool, PlannerResult result, string message)[] {
                ("hooks", Items(Hooks("반전형|서랍 얘기 0|이유").Skip(1).ToArray()), "첫 줄 후보는 서로 다른 10개여야 해요."),
                ("hooks", Items(Hooks("질문형|서랍 얘기 0|이유")), "첫 줄의 유형·질문표·금지어·한 줄 형식을 다시 확인해야 해요."),
                ("hooks", Items(Hooks("반전형|서랍 https://x.example|이유")), "요청하지 않은 링크가 있어요."),
                ("hooks", Items(Hooks("반전형|**서랍** 얘기|이유")), "본문에 Markdown 별표가 있어요. 다시 생성해 주세요."),
                ("scenes", new PlannerResult { productMention = "칸막이", items = Items("장면|아침~칸막이 찾기~늦음", "장면|저녁~책상~좁음", "장면|주말~거실~어수선", "해결|이럴 때 칸막이~자리 생김").items },
                    "상품을 가리키는 짧은 표현은 마지막 문단에 한 번만 나와야 해요."),
                ("review", Items("고민|기준|2주 동안 매일", "사용|씀|없는 메모", "아쉬움|얕음|서랍이 얕으면", "맞는사람|맞음|작은 물건"), "후기 흐름과 사용 메모 발췌 근거를 확인하지 못했어요."),
                ("review", Items("고민|기준|2주 동안 매일", "사용|씀|펜을 나눠", "아쉬움|얕음|작은 물건", "맞는사람|맞음|작은 물건"), "아쉬운 점의 근거는 아쉬운 점 메모에서 가져와야 해요."),
                ("flow", Items("본글|서랍 열 때마다 한숨", "댓글|칸막이로 정리"), "마지막 댓글 끝에 [링크]를 한 번 넣어야 해요."),
                ("flow", Items("본글|9,900원 정리", "댓글|칸막이로 정리 [링크]"), "본글에는 가격과 숫자 스펙을 넣지 말아 주세요."),
                ("categories", Items(Enumerable.Range(1, 6).Select(i => "검증대기|후보 " + i + "개|확인 필요").ToArray()), "카테고리 6개는 실제 리뷰·가격 검증 전 후보로 표시해야 해요."),
                ("series", Items("시리즈명|가", "시리즈명|나", "시리즈명|다", "정보글|첫 편|예고|2025-03-01", "공감글|둘째 편|예고|2025-03-03", "추천글|셋째 편|예고|2025-03-03"), "연재 날짜·글 유형·예고가 지정 일정과 다르게 나왔어요."),
                ("audit", Items("수정본|서랍 열 때마다 한숨 나와", "평가|궁금함", "제안|특징 먼저"), "수정본에서 원문 링크를 유지해야 해요."),
                ("audit", Items("수정본|서랍 정리 " + Drawer, "제안|특징 먼저"), "수정본·평가 1개·제안 1~2개의 구성을 확인해 주세요."),
            };
            foreach (var c in cases)
                Assert.Equal(c.tool + ": " + c.message, c.tool + ": " + ThreadsPlanner.ResultError(Input(c.tool), c.result, false));
            // A last comment near the cap still takes the disclosure and the link after it.
            Assert.EndsWith(Drawer, ThreadsPlanner.FinalizeResult(Input("flow"), Items("본글|서랍 열 때마다 한숨", "댓글|" + new string('가', 450) + " [링크]")).items[1].text);
        }
    }
}
