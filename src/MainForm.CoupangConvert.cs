/*
 * Installs a verified update by handing off to a helper process, drives the scheduled blog-post
 * queue from messages sent by the embedded page, and confirms the affiliate account before deal
 * links are made. InstallUpdateAsync checks the job folder, manifest and package, copies the
 * helper out and writes a request describing this process. It then waits for the helper and closes
 * the form. HandOffUpdate checks an existing request against this process and then closes. The
 * queue handlers share naverPanelOpen and naverPreviewLink and republish state after every message
 * or tick. The two account flows share coupangBrowserAccount and cancel through work.Token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ThreadsWriter.Updates;

namespace ThreadsWriter {
    public partial class MainForm : Form {
        /// <summary>
        /// UpdateBlockReason is checked three times: before verifying, after saving recovery data
        /// and after the helper is ready. An empty string means go on; any other text aborts with
        /// that text as the error.
        /// </summary>
        private async Task InstallUpdateAsync(string job) {
            UpdateJob.Check(job);
            string reason = UpdateBlockReason();
            if (reason != "") throw new Exception(reason);
            string install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // Any ThreadsWriter process whose executable sits in this same install folder blocks
            // the update. IsOtherInstanceIn skips this process and any process it cannot inspect.
            if (Process.GetProcessesByName("ThreadsWriter").Any(p => IsOtherInstanceIn(p, install)))
                throw new Exception("같은 폴더의 다른 글공방 창을 완전히 종료해 주세요.");
            string manifestText = File.ReadAllText(Path.Combine(job, "update.json"));
            UpdateManifest manifest = UpdateCore.Verify(manifestText, null);
            // The test is less-or-equal, so a manifest whose version equals 1.76 is rejected as
            // well as an older one.
            if (UpdateCore.VersionOf(manifest.version) <= UpdateCore.VersionOf(UpdateDownload.CurrentVersion))
                throw new Exception("현재 버전보다 새로운 업데이트가 아니에요.");
            // Package files are checked against the verified manifest before anything is written
            // or copied.
            UpdateCore.VerifyFiles(Path.Combine(job, "package"), manifest);
            SaveUpdateRecovery(job);
            reason = UpdateBlockReason();
            if (reason != "") throw new Exception(reason);
            string helper = Path.Combine(job, "helper");
            Directory.CreateDirectory(helper);
            // Overwrite is false, so if the helper folder already holds these files the copy
            // throws and the install stops here.
            File.Copy(Path.Combine(job, "package", "UpdaterHelper.exe"), Path.Combine(helper, "UpdaterHelper.exe"), false);
            File.Copy(Path.Combine(job, "package", "UpdaterHelper.exe.config"), Path.Combine(helper, "UpdaterHelper.exe.config"), false);
            Process current = Process.GetCurrentProcess();
            string requestPath = Path.Combine(job, "request.json");
            UpdateRequest request = new UpdateRequest();
            request.installDir = install;
            // The request holds the install folder, the hash of the running executable, this
            // process id and its start time in UTC round-trip format. HandOffUpdate later compares
            // installDir, parentPid and oldExeHash against the running process. The executable is
            // named by its install path, which both HandOffUpdate and the helper hash (under Mono
            // MainModule is the runtime).
            request.oldExeHash = UpdateCore.Hash(Path.Combine(install, "ThreadsWriter.exe"));
            request.parentPid = current.Id;
            request.parentStarted = current.StartTime.ToUniversalTime().ToString("o");
            UpdateCore.Write(requestPath, UpdateCore.Json.Serialize(request));
            // The value 20000 is passed to StartHelper as its time limit. The using block only
            // releases the Process handle after WaitReady returns; it does not end the helper.
            using (Process process = await UpdateJob.StartHelper(Path.Combine(helper, "UpdaterHelper.exe"), job, null, 20000)) {
                await UpdateJob.WaitReady(process, job);
            }
            reason = UpdateBlockReason();
            if (reason != "") {
                // A block that appears after the helper is ready writes cancel-handoff.json into
                // the job folder before failing, so the job records that no hand-off happened.
                UpdateCore.Write(Path.Combine(job, "cancel-handoff.json"), "{}");
                throw new Exception(reason);
            }
            dirty = false;
            trayExitRequested = true;
            // Close is posted to the message loop with BeginInvoke instead of being called inside
            // this async method, so it runs after this method has returned.
            BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Reading MainModule can throw for processes that exited or cannot be opened. Any
        /// exception counts as "not another instance", so such processes never block an update.
        /// </summary>
        private static bool IsOtherInstanceIn(Process process, string install) {
            try {
                if (process.Id == Process.GetCurrentProcess().Id) return false;
                string dir = Path.GetDirectoryName(process.MainModule.FileName) ?? "";
                return dir.TrimEnd('\\').Equals(install, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Runs as async void, so every failure must be caught here and shown in a message box. The
        /// app closes only when the request names this install folder and this process id, and when
        /// the stored hash matches ThreadsWriter.exe in that folder.
        /// </summary>
        private async void HandOffUpdate(string job) {
            try {
                UpdateJob.Check(job);
                UpdateRequest request = UpdateCore.Json.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(job, "request.json")));
                string install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                if (!request.installDir.Equals(install, StringComparison.OrdinalIgnoreCase)
                    || request.parentPid != Process.GetCurrentProcess().Id
                    || request.oldExeHash != UpdateCore.Hash(Path.Combine(install, "ThreadsWriter.exe")))
                    throw new Exception("설치 대상이 달라 앱을 종료하지 않았어요.");
                string reason = UpdateBlockReason();
                if (reason != "") throw new Exception(reason);
                SaveUpdateRecovery(job);
                dirty = false;
                trayExitRequested = true;
                await Task.Delay(50);
                Close();
            } catch (Exception ex) {
                // UpdateJob.Check is called again inside its own try, so a bad job path or a
                // failed write cannot stop the message box from showing.
                try { UpdateCore.Write(Path.Combine(UpdateJob.Check(job), "cancel-handoff.json"), "{}"); } catch { }
                MessageBox.Show(this, ex.Message, "업데이트를 시작하지 못했어요");
            }
        }

        /// <summary>
        /// A failed tick pauses the dispatcher and puts the error in the status bar. The state is
        /// still republished, with false where the message handler passes true. The IsDisposed
        /// check keeps it from touching a form that closed during the await.
        /// </summary>
        private async void RunNaverTick() {
            if (naver == null) return;
            try {
                try {
                    await naver.Tick();
                } catch (Exception ex) {
                    try { naver.Pause(); } catch { }
                    status.Text = ex.Message;
                }
            } finally {
                if (!IsDisposed) PublishNaver(false);
            }
        }

        /// <summary>
        /// Errors go back to the page as a naverError message rather than to the status bar. The
        /// finally block republishes state for every action, including names that match no case.
        /// </summary>
        private async Task HandleNaverMessage(string action, Dictionary<string, object> m) {
            try {
                try {
                    switch (action) {
                        case "naverAbsent": {
                            // When the confirmNaverAbsent hook is set it replaces the dialog.
                            // ConfirmNotStored runs only on a yes; a no changes nothing.
                            bool confirmed = confirmNaverAbsent != null ? confirmNaverAbsent()
                                : MessageBox.Show("네이버 예약 목록에서 해당 글이 저장되지 않았음을 직접 확인했나요?\n로컬 확인 필요 기록만 취소하며 네이버 글은 삭제하지 않습니다.", "미저장 직접 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                            if (confirmed) EnsureNaver().ConfirmNotStored(WebText(m, "id"));
                            break;
                        }
                        case "naverSelect": {
                            NaverJob job = EnsureNaver().Snapshot(WebText(m, "id"));
                            WebPost(new { kind = "naverPreview", title = job.publication.title, body = job.publication.body });
                            break;
                        }
                        case "naverOpen":
                            EnsureNaver();
                            naverPreviewLink = true;
                            naverPanelOpen = true;
                            PublishNaver(true);
                            break;
                        case "naverPreviewDraft":
                            // Any includeLink value other than the exact string "false" counts as
                            // true; the same rule applies in naverAdd.
                            naverPreviewLink = WebText(m, "includeLink") != "false";
                            break;
                        case "naverClose":
                            naverPanelOpen = false;
                            break;
                        case "naverConnect":
                            NaverGateway.OpenLogin(NaverText.BlogId(siteLinkSettings.NaverUrl));
                            break;
                        case "naverPlan":
                            EnsureNaver().SetFirst(WebText(m, "at"));
                            break;
                        case "naverAdd":
                            EnsureNaver().Add(Current(), WebText(m, "at"), WebText(m, "includeLink") != "false", WebText(m, "visibility"));
                            status.Text = "네이버 예약 목록에 추가했어요. 60분 간격으로 네이버 자체 예약에 저장해요.";
                            break;
                        case "naverStart":
                            EnsureNaver().Start();
                            break;
                        case "naverPause":
                            EnsureNaver().Pause();
                            break;
                        case "naverDiagnostics": {
                            NaverDispatcher dispatcher = EnsureNaver();
                            // The report takes the Jobs sequence reversed and keeps its first 20.
                            // For example, with 30 jobs it lists jobs 30 down to 11 and carries
                            // only status fields, not post text.
                            var report = new {
                                appVersion = UpdateDownload.CurrentVersion,
                                asideInstalled = File.Exists(NaverGateway.AsidePath),
                                blogId = NaverText.BlogId(siteLinkSettings.NaverUrl),
                                armed = dispatcher.Armed,
                                sending = dispatcher.Sending,
                                notice = dispatcher.Notice,
                                jobs = Enumerable.Reverse<NaverJob>(dispatcher.Jobs).Take(20)
                                    .Select(x => new { x.id, x.status, x.stage, x.scheduledFor, x.error, x.commitAttempted, x.verifiedAt })
                                    .ToArray()
                            };
                            Clipboard.SetText(Logic.Json.Serialize(report));
                            status.Text = "네이버 진단 정보를 복사했어요. 오류 확인용으로 붙여넣을 수 있어요.";
                            break;
                        }
                        case "naverCancel":
                            EnsureNaver().Cancel(WebText(m, "id"));
                            break;
                        case "naverReschedule":
                            EnsureNaver().Reschedule(WebText(m, "id"), WebText(m, "at"));
                            break;
                        case "naverVerify":
                            await EnsureNaver().Recheck(WebText(m, "id"));
                            break;
                    }
                } catch (Exception ex) {
                    WebPost(new { kind = "naverError", message = ex.Message });
                }
            } finally {
                PublishNaver(true);
            }
        }

        /// <summary>
        /// A null selection throws before any work. MatchVendor is called with the normalized URL
        /// and the selected vendorItemId before any account step. A stored account is loaded only
        /// when the field is empty. If the result fails IsAccount, a browser check runs and the
        /// user must confirm. A cancel, a failure or a no returns without creating a deal.
        /// </summary>
        private async Task BeginDiscoveryApiDealFlowAsync(string original, FallcentSelection selection, string sourceLabel) {
            if (selection == null) throw new Exception("선택한 상품을 확인하지 못했어요.");
            original = CoupangBrowserPolicy.ProductUrl(original);
            CoupangPartnersApi.MatchVendor(original, selection.vendorItemId);
            if (coupangBrowserAccount == "") coupangBrowserAccount = CoupangBrowserStore.Load();
            if (!CoupangBrowserPolicy.IsAccount(coupangBrowserAccount)) {
                Busy(true); EnsureWritingContext(); status.Text = "첫 사용: Aside의 쿠팡파트너스 계정을 확인하는 중…";
                try {
                    // The token is checked again after the await, so a cancel during the run stops
                    // the flow even if the run itself finished.
                    CoupangBrowserResult account = await coupangBrowserRun("", "", true, work.Token); work.Token.ThrowIfCancellationRequested();
                    CoupangBrowserPolicy.Check(account, "", "", true);
                    bool confirmed = discoveryAccountConfirm != null ? discoveryAccountConfirm(account.account)
                        : MessageBox.Show(this, "Aside에서 확인한 계정: " + account.account + "\n\n본인 계정이 맞으면 이 계정으로 링크를 발급하고,\n간단 게시글과 이미지 포함 디스코드 예약을 만들어요.\n이후 상품 선택은 같은 계정으로 자동 처리돼요.", "쿠팡파트너스 계정 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    if (!confirmed) { status.Text = "계정 확인을 취소했어요. 링크·예약을 만들지 않았어요."; return; }
                    // The confirmed account is kept in the field, so later selections pass
                    // IsAccount and skip this check and dialog.
                    coupangBrowserAccount = account.account;
                } catch (OperationCanceledException) { status.Text = "계정 확인을 중단했어요."; return;
                } catch (Exception ex) { status.Text = ex.Message; return;
                } finally { if (!IsDisposed) Busy(false); }
            }
            // The awaits above may outlast the form, so the deal is created only while it is still
            // open.
            if (!IsDisposed) await StartCoupangBrowser(original, sourceLabel, true);
        }

        /// <summary>
        /// This is the same account check without a confirmation dialog. It stores the account on
        /// success, in memory and in the account file. On success, cancel or failure it sends the
        /// status text to PublishCoupangBrowser, and Busy is cleared in every case.
        /// </summary>
        private async Task BeginCoupangBrowserFlowAsync() {
            Busy(true); EnsureWritingContext(); status.Text = "Aside의 쿠팡파트너스 계정을 확인하는 중…";
            try {
                CoupangBrowserResult account = await coupangBrowserRun("", "", true, work.Token);
                work.Token.ThrowIfCancellationRequested();
                CoupangBrowserPolicy.Check(account, "", "", true);
                coupangBrowserAccount = account.account; coupangBrowserSaveAccount(account.account);
                status.Text = "Aside 파트너스 계정 확인: " + account.account;
                PublishCoupangBrowser(status.Text, null);
            } catch (OperationCanceledException) {
                status.Text = "계정 확인을 중단했어요.";
                PublishCoupangBrowser(status.Text, null);
            } catch (Exception exception) {
                status.Text = exception.Message;
                PublishCoupangBrowser(exception.Message, null);
            } finally {
                if (!IsDisposed) Busy(false);
            }
        }

    }
}
