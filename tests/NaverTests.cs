// J28: Naver blog reservations through the Aside browser (stand-ins: stubs/aside and the stand-in
// blog of stubs/server), then the rules the queue and NaverText rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    public class NaverTests
    {
        static void Browser(string code)
        {
            using (var p = Process.Start(new ProcessStartInfo(NaverGateway.AsidePath, "repl " + Logic.Quote(code)) { UseShellExecute = false }))
            { Assert.True(p.WaitForExit(30000)); Assert.Equal(0, p.ExitCode); }
        }

        static void SignIn(bool on) => Browser(on
            ? "var t=await openTab('https://nid.naver.com/nidlogin.login');await t.fill('#id','sample_writer');await t.fill('#pw','test-pass');await t.click('#loginButton');await closeTab(t);"
            : "await closeTab(await openTab('https://nid.naver.com/nidlogin.logout'));");

        static string First() => NaverText.First(DateTimeOffset.UtcNow).ToString("yyyy-MM-ddTHH:mm");
        static Draft Draft(string title) => new Draft { title = title, body = title + " 써 보니\n좋았어요." };
        static string Queue() { string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return Path.Combine(d, "naver-queue.json"); }

        static void Act(MainForm form, string action, params string[] pairs)
        {
            var m = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) m[pairs[i]] = pairs[i + 1];
            var t = (Task)Ui.Call(form, "HandleNaverMessage", action, m);
            Ui.Pump(() => t.IsCompleted);
        }

        [Fact]
        public void PanelQueueReservesDraftOnTheBlogOnceSignedIn()
        {
            SignIn(false);
            string title = "서랍 칸막이 후기 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Ui.Run(() =>
            {
                using (var form = new MainForm())
                {
                    Ui.Call(form, "SetupNaver", false);
                    Ui.Field<TextBox>(form, "link").Text = "https://link.coupang.com/a/abc123";
                    Ui.Field<TextBox>(form, "recommendedTitle").Text = title;
                    Ui.Field<TextBox>(form, "body").Text = "칸막이를 넣으니\r\n서랍이 반듯해졌어요.";
                    Act(form, "naverAdd", "at", First(), "includeLink", "true", "visibility", "private");
                    var naver = Ui.Field<NaverDispatcher>(form, "naver");
                    Ui.Pump(() => naver.Jobs.Single().status == "login_required", 60000);
                    Assert.Equal(naver.Jobs.Single().error, naver.Notice);

                    SignIn(true);
                    Act(form, "naverStart");
                    Ui.Pump(() => naver.Jobs.Single().status == "scheduled", 60000);
                    var job = naver.Jobs.Single();
                    Assert.Equal(title, job.evidence.title);
                    Assert.Contains("https://link.coupang.com/a/abc123", job.evidence.body);
                    Assert.Equal("private", job.evidence.visibility);
                    Assert.StartsWith("https://blog.naver.com/sample_writer/reserved/", job.evidence.sourceUrl);
                    Assert.Equal(job.reservationLabel, job.evidence.reservationLabel);
                }
            });
        }

        [Fact]
        public async Task InterruptedCommitStopsTheQueueUntilVerifyRereadsTheReservation()
        {
            SignIn(true);
            string file = Queue(), crash = file + ".crash.json"; var gateway = new NaverGateway(); NaverJob job;
            // The real reservation is stored, but the run breaks after the commit; the queue file is
            // copied while it says committing, as a process stopped there would leave it.
            using (var queue = new NaverDispatcher(async (j, before, ct) => { await gateway.Reserve(j, () => { before(); File.Copy(file, crash); }, ct); throw new IOException("연결이 끊겼어요."); },
                file, () => "sample_writer"))
            {
                job = queue.Add(Draft("끊긴 예약 " + Guid.NewGuid().ToString("N")), First(), false, "public");
                await queue.Tick();
                Assert.Equal("unknown", queue.Snapshot(job.id).status);
                Assert.True(queue.SafetyStopped);
                Assert.ThrowsAny<Exception>(() => queue.Start());
                Assert.ThrowsAny<Exception>(() => queue.Add(Draft("다음 글"), First(), false));
            }
            using (var reloaded = new NaverDispatcher(gateway.Reserve, crash, () => "sample_writer"))
            {
                Assert.Equal("unknown", reloaded.Snapshot(job.id).status);
                Assert.True(reloaded.SafetyStopped);
                await reloaded.Recheck(job.id);
                var read = reloaded.Snapshot(job.id);
                Assert.Equal("scheduled", read.status);
                Assert.False(reloaded.SafetyStopped);
                Assert.Equal(job.publication.body, read.evidence.body);
            }
        }

        [Fact]
        public async Task AfterTheCommitSignInLossAndOtherEvidenceAreUnknown()
        {
            var gateways = new Func<NaverJob, Action, CancellationToken, Task<NaverReservationResult>>[] {
                (j, before, ct) => { before(); throw new NaverLoginRequiredException("네이버 로그인이 필요해요."); },
                (j, before, ct) => { before(); return Task.FromResult(new NaverReservationResult { listVerified = true, contentVerified = true, blogId = j.blogId,
                    visibility = j.visibility, title = j.publication.title, body = "다른 본문", scheduledFor = j.scheduledFor, reservationLabel = "예약 #9",
                    sourceUrl = "https://blog.naver.com/sample_writer/reserved/9" }); } };
            foreach (var gateway in gateways)
                using (var queue = new NaverDispatcher(gateway, Queue(), () => "sample_writer"))
                {
                    var job = queue.Add(Draft("확인할 글"), First(), false);
                    await queue.Tick();
                    Assert.Equal("unknown", queue.Snapshot(job.id).status);
                    Assert.True(queue.SafetyStopped);
                }
        }

        [Fact]
        public void EvidenceThatDiffersFromTheJobIsRefused()
        {
            var job = new NaverJob { blogId = "sample_writer", visibility = "private", scheduledFor = "2030-01-02T14:00:00.0000000+09:00", publication = NaverText.Compose(Draft("제목"), false) };
            Func<NaverReservationResult> read = () => new NaverReservationResult { listVerified = true, contentVerified = true, blogId = "sample_writer", visibility = "private",
                title = job.publication.title, body = job.publication.body.Replace("\n", "\r\n") + "\u200B ", scheduledFor = "2030-01-02T05:00:00Z",
                reservationLabel = "예약 #1", sourceUrl = "https://blog.naver.com/sample_writer/reserved/1" };
            NaverText.ValidateEvidence(job, read());
            foreach (var change in new Action<NaverReservationResult>[] { r => r.body += " 더", r => r.title = "다른 제목", r => r.visibility = "public",
                r => r.scheduledFor = "2030-01-02T14:10:00+09:00", r => r.blogId = "other_writer", r => r.listVerified = false, r => r.reservationLabel = " ",
                r => r.sourceUrl = "https://m.blog.naver.com/sample_writer/1" })
            {
                var r = read(); change(r);
                Assert.ThrowsAny<Exception>(() => NaverText.ValidateEvidence(job, r));
            }
        }
    }
}
