// J30 and J8: the update dialog opened from the page checks the stand-in update host
// (tests/data/updates.json) and refuses its envelope, which the program's key does not verify;
// Verify accepts an envelope signed with the tests' own key when that key is passed. Behind that
// check, a package staged by UpdateCore goes to UpdaterHelper as InstallUpdateAsync hands it over,
// is applied in a temporary install folder (or rolled back when the new version fails its health
// check), and the result reaches the running window through --update-result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ThreadsWriter.Updates;
using Xunit;

namespace ThreadsWriter.Tests
{
    /// <summary>
    /// The tests share UpdateDownload.JobsRoot and the gate name main, and the hand-off tests also
    /// start real UpdaterHelper and sleep processes and wait on them for up to a minute.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Build is the folder of the built program, and it is the source of every file copied into
        /// the temporary installs and packages.
        /// </summary>
        static readonly string Build = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
        static readonly string[] Program = { "ThreadsWriter.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "UpdaterHelper.exe", "UpdaterHelper.exe.config" };
        /// <summary>
        /// The key pair is created once per test process and never saved, and only its public XML
        /// is passed to Verify.
        /// </summary>
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

        /// <summary>
        /// The signature covers exactly the UTF-8 bytes that are base64-encoded as manifest, using
        /// SHA-256 with PKCS#1 v1.5 padding, so the verified bytes match the signed ones without
        /// any re-serializing.
        /// </summary>
        static string Envelope(UpdateManifest m)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(m));
            return UpdateCore.Json.Serialize(new { manifest = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(Key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }

        /// <summary>
        /// Hash gives 64 lowercase hex digits with the dashes removed, so a BitConverter result
        /// such as AB-CD becomes abcd; it fills the manifest's per-file hashes.
        /// </summary>
        static string Hash(byte[] b) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void CheckFromPageRefusesEnvelopeTheProgramKeyDoesNotVerify() => Ui.Run(() =>
        {
            using (var form = new MainForm())
            {
                // Reading Handle creates the window before the page message is routed.
                var handle = form.Handle;
                // offered starts as true, so the later Assert.False proves the apply button was
                // actually read as disabled; until caps the wait at 60 seconds.
                string shown = null; bool clicked = false, offered = true; var until = DateTime.UtcNow.AddSeconds(60);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    var d = Application.OpenForms.OfType<AppUpdateForm>().FirstOrDefault();
                    if (d == null || shown != null) return;
                    Func<string, Control> named = name => Ui.All(d).First(c => c.Name == name);
                    // The first tick clicks the check button.
                    if (!clicked) { clicked = true; ((Button)named("updateCheck")).PerformClick(); }
                    else if (named("updateCheck").Enabled && named("updateStatus").Text.StartsWith("업데이트를 완료하지 못했어요") || DateTime.UtcNow > until) { shown = named("updateStatus").Text; offered = named("updateApply").Enabled; d.Close(); }
                };
                timer.Start();
                var route = (Task)Ui.Call(form, "OnWebMessage", new Dictionary<string, object> { { "kind", "action" }, { "action", "appUpdate" } });
                // The routed task ends only after the dialog closes, so the pump waits for the
                // task, the recorded status and no open dialog, for up to 70 seconds.
                Ui.Pump(() => route.IsCompleted && shown != null && !Application.OpenForms.OfType<AppUpdateForm>().Any(), 70000);
                timer.Dispose();
                Assert.Equal("업데이트를 완료하지 못했어요.\n업데이트 배포자 서명이 올바르지 않아요.", shown);
                Assert.False(offered);
                Assert.Contains("업데이트 배포자 서명이 올바르지 않아요.", File.ReadAllText(UpdateJob.ClientLogPath));
            }
        });

        [Fact]
        public void VerifyAcceptsEnvelopeSignedWithGivenKeyAndItsRules()
        {
            // The url lies under UpdateTrust.Origin and both hashes are 64 hex digits; the same
            // signed manifest is then checked with the test key, with null, and after moving the
            // url to another host.
            var m = new UpdateManifest { version = "1.77", notes = "노트", url = UpdateTrust.Origin + "/packages/1.77.zip", bytes = 10, sha256 = new string('a', 64), files = new Dictionary<string, string> { { "ThreadsWriter.exe", new string('b', 64) } } };
            string key = Key.ToXmlString(false), envelope = Envelope(m);
            Assert.Equal("1.77", UpdateCore.Verify(envelope, key).version);
            Assert.Equal("업데이트 배포자 서명이 올바르지 않아요.", Assert.ThrowsAny<Exception>(() => UpdateCore.Verify(envelope, null)).Message);
            m.url = "https://elsewhere.example/packages/1.77.zip";
            // The envelope is validly signed with the test key but still refused, so Verify also
            // checks the manifest's content, here the url's origin.
            Assert.Equal("업데이트 정보의 내용이 올바르지 않아요.", Assert.ThrowsAny<Exception>(() => UpdateCore.Verify(Envelope(m), key)).Message);
        }

        /// A temporary install of the built program, a package of it with `exe` as its
        /// ThreadsWriter.exe staged as the update dialog stages one, and the hand-off of
        /// InstallUpdateAsync with a stand-in for the closing program; returns (install, job).
        static string[] HandOff(MainForm form, byte[] exe, Process parent)
        {
            // The zip sits beside the job folder as job + ".zip", not inside it.
            string install = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N")), job = Path.Combine(UpdateDownload.JobsRoot, Guid.NewGuid().ToString("N")), zip = job + ".zip";
            Directory.CreateDirectory(install);
            foreach (string f in Program) File.Copy(Path.Combine(Build, f), Path.Combine(install, f));
            // Every program file comes from the build, except that ThreadsWriter.exe is replaced
            // by exe when exe is given.
            var files = Program.ToDictionary(f => f, f => f == "ThreadsWriter.exe" && exe != null ? exe : File.ReadAllBytes(Path.Combine(Build, f)));
            // web/index.html exists only in the package, so finding it in the install shows the
            // package was applied, and its absence shows a rollback.
            files["web/index.html"] = Encoding.UTF8.GetBytes("<!doctype html><title>글공방</title>");
            Directory.CreateDirectory(job);
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var f in files) using (var s = z.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
            // The manifest's size and sha256 describe the zip as written, and files maps each
            // entry name to the hash of its bytes.
            var m = new UpdateManifest { version = "1.76", url = UpdateTrust.Origin + "/packages/1.76.zip", bytes = new FileInfo(zip).Length, sha256 = UpdateCore.Hash(zip), files = files.ToDictionary(f => f.Key, f => Hash(f.Value)) };
            UpdateCore.Write(Path.Combine(job, "update.json"), Envelope(m));
            // Extraction uses the manifest as verified with the test key, read back from
            // update.json.
            UpdateCore.Extract(zip, Path.Combine(job, "package"), UpdateCore.Verify(File.ReadAllText(Path.Combine(job, "update.json")), Key.ToXmlString(false)));
            // The calling form's draft, such as the product text set in Update, is saved here for
            // the job, and it is expected back after the restart.
            Ui.Call(form, "SaveUpdateRecovery", job);
            Directory.CreateDirectory(Path.Combine(job, "helper"));
            // The helper is started from the copy in job/helper, taken from the extracted package.
            foreach (string f in new[] { "UpdaterHelper.exe", "UpdaterHelper.exe.config" }) File.Copy(Path.Combine(job, "package", f), Path.Combine(job, "helper", f));
            // The request names the install folder, the hash of its current exe, and the parent's
            // pid and start time, the time as round-trip "o" text in UTC.
            UpdateCore.Write(Path.Combine(job, "request.json"), UpdateCore.Json.Serialize(new UpdateRequest { installDir = install, oldExeHash = UpdateCore.Hash(Path.Combine(install, "ThreadsWriter.exe")), parentPid = parent.Id, parentStarted = parent.StartTime.ToUniversalTime().ToString("o") }));
            // Disposing the Process object after WaitReady does not end the helper, which keeps
            // running to finish the job.
            Task.Run(async () => { using (Process helper = await UpdateJob.StartHelper(Path.Combine(job, "helper", "UpdaterHelper.exe"), job, null, 20000)) await UpdateJob.WaitReady(helper, job); }).GetAwaiter().GetResult();
            return new[] { install, job };
        }

        /// Hands a package over while a window with a draft stands for the program, ends the
        /// stand-in program, and shows in a new window what the restarted program forwards.
        static void Update(byte[] exe, Action<string, string, MainForm> check)
        {
            // The gate here receives what the restarted program forwards, and the sleep process is
            // the parent the helper waits on.
            using (var gate = new SingleInstanceGate("main"))
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                string[] received = null;
                gate.Listen(values => received = values);
                string[] paths = null;
                Ui.Run(() => { using (var old = new MainForm()) { Ui.Field<TextBox>(old, "product").Text = "서랍 칸막이 12개"; paths = HandOff(old, exe, parent); } });
                // No result may exist while the parent is still running.
                Assert.False(File.Exists(Path.Combine(paths[1], "result.json")));
                parent.Kill(); parent.WaitForExit();
                // Killing the parent lets the helper go on, and the loop waits up to 600 × 100 ms,
                // which is 60 seconds, for the forwarded arguments.
                for (int i = 0; i < 600 && received == null; i++) Thread.Sleep(100);
                Assert.Equal(new[] { "--update-result", paths[1] }, received);
                // A new form takes the forwarded --update-result, and check receives the install
                // folder, the job folder and that form.
                Ui.Run(() => { using (var form = new MainForm()) { form.ActivateExisting(received); check(paths[0], paths[1], form); } });
            }
        }

        [Fact]
        public void HelperAppliesStagedPackageAndResultIsShown() => Update(null, (install, job, form) =>
        {
            Assert.Equal("<!doctype html><title>글공방</title>", File.ReadAllText(Path.Combine(install, "web", "index.html")));
            // health.txt in the job folder holds READY followed by the package version.
            Assert.Equal("READY 1.76", File.ReadAllText(Path.Combine(job, "health.txt")));
            Assert.Equal("v1.76 업데이트 성공 · 작성 중이던 글을 복원했어요.", Ui.Field<Label>(form, "status").Text);
            Assert.Equal("서랍 칸막이 12개", Ui.Field<TextBox>(form, "product").Text);
        });

        [Fact]
        public void HelperRollsBackWhenNewVersionFailsHealthCheck()
        {
            // The package's exe is the helper's own bytes, which must fail the health check, so
            // after rollback the install exe must hash the same as the built one.
            string before = UpdateCore.Hash(Path.Combine(Build, "ThreadsWriter.exe"));
            Update(File.ReadAllBytes(Path.Combine(Build, "UpdaterHelper.exe")), (install, job, form) =>
            {
                Assert.Equal(before, UpdateCore.Hash(Path.Combine(install, "ThreadsWriter.exe")));
                Assert.False(File.Exists(Path.Combine(install, "web", "index.html")));
                Assert.Equal("업데이트 실패 · 새 버전 1.76이 실행 점검을 통과하지 못했어요. 이전 버전으로 되돌렸어요.", Ui.Field<Label>(form, "status").Text);
            });
        }

        [Fact]
        public void HelperWaitsWhileItsParentRunsAndGoesOnWhenItExits()
        {
            using (var gate = new SingleInstanceGate("main"))
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "90") { UseShellExecute = false }))
            {
                // A queue keeps every forwarded message in order, because this test expects two
                // messages, one while the parent lives and one after it exits.
                var received = new System.Collections.Concurrent.ConcurrentQueue<string[]>();
                gate.Listen(received.Enqueue);
                string job = null;
                Ui.Run(() => { using (var old = new MainForm()) job = HandOff(old, null, parent)[1]; });
                // The first message, --update-exit, must arrive within 45 seconds while the parent
                // still runs, and no result may exist yet.
                for (int i = 0; i < 450 && received.IsEmpty; i++) Thread.Sleep(100);
                Assert.Equal(new[] { "--update-exit", job }, received.Single());
                Assert.False(File.Exists(Path.Combine(job, "result.json")));
                parent.Kill(); parent.WaitForExit();
                // After the parent is killed, the second message is awaited for up to 60 seconds.
                for (int i = 0; i < 600 && received.Count < 2; i++) Thread.Sleep(100);
                Assert.Equal(new[] { "--update-result", job }, received.Last());
            }
        }

        [Fact]
        public void UpdateResultStaysOnStatusAfterStartUpAccountCheck() => Ui.Run(() =>
        {
            string job = Path.Combine(UpdateDownload.JobsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            // The job already holds a failed receipt, so the form has only a result to show and no
            // helper to wait for.
            UpdateCore.Write(Path.Combine(job, "result.json"), UpdateCore.Json.Serialize(new UpdateReceipt { status = "failed", message = "점검 실패." }));
            using (var form = new MainForm())
            {
                // The result is shown from the Shown event, before the start-up account check has
                // finished.
                form.Shown += delegate { form.ShowUpdateResult(job); };
                Func<string> connection = () => Ui.Field<Label>(form, "connectionState").Text;
                // The pump waits until the connection label starts with ● and no longer contains
                // the checking text, and work is null, so the status assert runs after that check
                // has had its chance to change the status.
                form.Show(); Ui.Pump(() => connection().StartsWith("●") && !connection().Contains("확인 중") && Ui.Field<CancellationTokenSource>(form, "work") == null);
                Assert.Equal("업데이트 실패 · 점검 실패.", Ui.Field<Label>(form, "status").Text);
            }
        });

        [Fact]
        public void UpdateExitReachingTheHandingOffWindowSavesDraftAndCloses() => Ui.Run(() =>
        {
            // The install is this test's own base folder without its trailing backslash, and both
            // parent.pid and the request name this test process as the parent.
            string job = Path.Combine(UpdateDownload.JobsRoot, Guid.NewGuid().ToString("N")), install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            int self = Process.GetCurrentProcess().Id;
            Directory.CreateDirectory(job);
            UpdateCore.Write(Path.Combine(job, "parent.pid"), self.ToString());
            UpdateCore.Write(Path.Combine(job, "request.json"), UpdateCore.Json.Serialize(new UpdateRequest { installDir = install, oldExeHash = UpdateCore.Hash(Path.Combine(install, "ThreadsWriter.exe")), parentPid = self }));
            using (var form = new MainForm())
            {
                form.Show(); Ui.Pump(() => Ui.Field<CancellationTokenSource>(form, "work") == null);
                bool closed = false; form.FormClosed += delegate { closed = true; };
                Ui.Field<TextBox>(form, "product").Text = "서랍 칸막이 12개";
                // --update-exit for a job whose parent is this process must save the typed draft
                // to the job's recovery file and close the form.
                form.ActivateExisting(new[] { "--update-exit", job });
                Ui.Pump(() => closed);
            }
            Assert.Contains("서랍 칸막이 12개", File.ReadAllText(UpdateJob.Recovery(job)));
            // No cancel-handoff.json may be written when the window agrees to close.
            Assert.False(File.Exists(Path.Combine(job, "cancel-handoff.json")));
        });

        [Fact]
        public void HealthCheckAnswersOnlyForHealthFileUnderJobsFolder()
        {
            string job = Path.Combine(UpdateDownload.JobsRoot, Guid.NewGuid().ToString("N")), outside = Path.Combine(Path.GetTempPath(), "health.txt");
            Directory.CreateDirectory(job);
            Func<string, int> run = path => { using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Build, "ThreadsWriter.exe") + "\" --update-health-check \"" + path + "\"") { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; } };
            // Inside a job folder under JobsRoot, only a file named health.txt gets an answer:
            // exit code 0 and the written READY line.
            Assert.Equal(0, run(Path.Combine(job, "health.txt")));
            Assert.Equal("READY 1.76", File.ReadAllText(Path.Combine(job, "health.txt")));
            // A health.txt outside JobsRoot, or another file name inside the job folder, gives
            // exit code 1, and neither file may be created.
            Assert.Equal(1, run(outside));
            Assert.Equal(1, run(Path.Combine(job, "other.txt")));
            Assert.False(File.Exists(outside) || File.Exists(Path.Combine(job, "other.txt")));
        }
    }
}
