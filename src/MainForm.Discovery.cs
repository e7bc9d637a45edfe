/*
 * Hosts the writing studio's form logic for self-update handoff, the Naver post queue panel,
 * Coupang deal import and batch auto-scheduling of discovered deals, plus the form's change and
 * close handlers. A 2-second timer polls the lazily created Naver dispatcher and pushes a JSON
 * state snapshot to the WebView2 studio only when that snapshot changes. Batch scheduling runs in
 * a fixed order: EnsureDiscoveryBatchAccount checks accounts and snapshots the draft,
 * CompleteDiscoveryBatchItem fills and schedules each item, and EndDiscoveryBatch releases the
 * busy state. Most edit handlers skip work while `loading` is set, so loading a draft in code does not
 * mark it dirty.
 */
using System;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using ThreadsWriter.Updates;

namespace ThreadsWriter {
    public partial class MainForm : Form {
        /// <summary>
        /// The draft is saved inside the validated job folder, so ShowUpdateResult can find it
        /// there after the update and reload it.
        /// </summary>
        void SaveUpdateRecovery(string job) { UpdateJob.Check(job); Logic.Save(Path.Combine(job, "recovery-draft.json"), Current()); }
        /// <summary>
        /// The receipt is read from result.json in the job folder. The saved draft is reloaded only
        /// when Recovery returns a non-empty path. Any failure while reading or loading is reported
        /// in the status bar and is not thrown.
        /// </summary>
        public void ShowUpdateResult(string job) { try { UpdateJob.Check(job); var r = UpdateCore.Json.Deserialize<UpdateReceipt>(File.ReadAllText(Path.Combine(job, "result.json"))); var recovery = UpdateJob.Recovery(job); if (recovery != "") LoadFile(recovery, true); status.Text = r.status == "applied" ? "v" + r.version + " 업데이트 성공 · 작성 중이던 글을 복원했어요." : "업데이트 실패 · " + r.message; PublishWebState(true); } catch (Exception e) { status.Text = "업데이트 결과 확인: " + e.Message; } }
        /// <summary>
        /// Reads the previous instance's process id from parent.pid. That process is closed only if
        /// it is a different process with the same name whose executable folder is this one's, the
        /// install folder the update replaces. It gets 10 seconds to exit before it is killed. An
        /// ArgumentException from GetProcessById, meaning no such process is running, also counts
        /// as exited, and in either case this form then closes itself, past the tray. When parent.pid
        /// names this process, the helper is asking the program that handed the job over to finish
        /// closing, which HandOffUpdate does.
        /// </summary>
        public async void ExitForExternalUpdate(string job) { try { UpdateJob.Check(job); int pid = int.Parse(File.ReadAllText(Path.Combine(job, "parent.pid"))); var self = Process.GetCurrentProcess(); if (pid == self.Id) { HandOffUpdate(job); return; } bool exit = false; try { var old = Process.GetProcessById(pid); if (old.Id != self.Id && old.ProcessName.Equals(self.ProcessName, StringComparison.OrdinalIgnoreCase) && SameUpdateFolder(old, Path.GetDirectoryName(self.MainModule.FileName))) { old.CloseMainWindow(); if (!old.WaitForExit(10000)) { old.Kill(); old.WaitForExit(); } exit = true; } } catch (ArgumentException) { exit = true; } if (exit && !IsDisposed) { trayExitRequested = true; Close(); } } catch (Exception e) { status.Text = "업데이트 종료: " + e.Message; } }
        /// <summary>
        /// Compares the folder of the process's main module with path, ignoring case. If
        /// reading the module throws, this returns true, so that process still counts as a match.
        /// </summary>
        static bool SameUpdateFolder(Process p, string path) { try { return Path.GetDirectoryName(p.MainModule.FileName).Equals(path, StringComparison.OrdinalIgnoreCase); } catch { return true; } }
        void SetupNaver(bool resume) {
            // On resume, the dispatcher is created up front only when a factory exists or a saved
            // naver-queue.json is present, so a queue left from an earlier run resumes without the
            // panel being opened.
            if (resume && (naverFactory != null || File.Exists(Path.Combine(DiscordSettingsStore.Root, "naver-queue.json")))) {
                try { EnsureNaver(); } catch (Exception e) { status.Text = e.Message; }
            }
            naverTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Each tick runs the dispatcher's Tick; nothing is done while no dispatcher exists yet.
            naverTimer.Tick += (s, e) => RunNaverTick();
            naverTimer.Start();
            // Cleanup is attached to both FormClosed and Disposed. Setting the timer field to null
            // means only the first call stops and disposes the timer.
            Action cleanup = () => { if (naverTimer != null) { naverTimer.Stop(); naverTimer.Dispose(); naverTimer = null; } if (naver != null) naver.Dispose(); };
            FormClosed += (s, e) => cleanup(); Disposed += (s, e) => cleanup();
        }
        /// <summary>
        /// Creates the dispatcher lazily, preferring the injected factory. Otherwise the gateway is
        /// built first so its Reserve can be given to the dispatcher, and then the gateway's
        /// Progress is pointed back at the dispatcher's ReportProgress.
        /// </summary>
        NaverDispatcher EnsureNaver() { if (naver == null) { if (naverFactory != null) naver = naverFactory(); else { var g = new NaverGateway(); naver = new NaverDispatcher(g.Reserve, null, null, null); g.Progress = naver.ReportProgress; } } return naver; }
        void PublishNaver(bool force) {
            // Nothing is posted until the panel is open, the web view is ready and the form is
            // visible and not disposed.
            if (!naverPanelOpen || !webReady || IsDisposed || !Visible) return;
            try {
                var n = EnsureNaver(); string id = NaverText.BlogId(siteLinkSettings.NaverUrl);
                string error = ""; NaverPublication preview = null;
                // A preview that fails to compose does not stop the update: its message is sent as
                // previewError and preview stays null.
                try { preview = NaverText.Compose(Current(), naverPreviewLink); }
                catch (Exception e) { error = e.Message; }
                // Reverses the job list and keeps at most 200 entries, projecting only the fields
                // the panel shows.
                var jobs = Enumerable.Reverse(n.Jobs).Take(200).Select(j => new { id = j.id, status = j.status, stage = j.stage, title = j.publication.title, at = j.scheduledFor, error = j.error, visibility = j.visibility, verifiedAt = j.verifiedAt, reservationLabel = j.reservationLabel }).ToArray();
                // When the dispatcher has no FirstAt, a first slot computed by NaverText.First
                // from the current UTC time is shown. nowKst is the current time shifted to UTC+9
                // in the same minute-precision format.
                string json = Logic.Json.Serialize(new { kind = "naverState", blogId = id, armed = n.Armed, sending = n.Sending, safetyStopped = n.SafetyStopped, firstAt = n.FirstAt == "" ? NaverText.First(DateTimeOffset.UtcNow).ToString("yyyy-MM-ddTHH:mm") : n.FirstAt, nowKst = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-ddTHH:mm"), notice = n.Notice, preview = preview, previewError = error, rows = jobs });
                // The serialized state is compared with the last one sent, so repeated timer ticks
                // post nothing unless something changed or force is set.
                if (force || json != naverLastState) { naverLastState = json; webStudio.CoreWebView2.PostWebMessageAsJson(json); }
            } catch (Exception e) { WebPost(new { kind = "naverError", message = e.Message }); }
        }
        void PublishCoupangBrowser(string message = "", CoupangBrowserResult issued = null) {
            // Messages are dropped while the Coupang panel is closed.
            if (!coupangBrowserPanelOpen) return;
            WebPost(new { kind = "coupangBrowserState", account = coupangBrowserAccount, message = message, issued = issued });
        }
        void OpenCoupangBrowser() {
            coupangBrowserPanelOpen = true;
            try {
                // The stored account is read only while the in-memory label is still empty.
                if (coupangBrowserAccount == "") coupangBrowserAccount = CoupangBrowserStore.Load();
                // If the product link is not a valid Coupang product URL, the panel opens with an
                // empty original URL.
                string url = ""; try { url = CoupangBrowserPolicy.ProductUrl(link.Text); } catch { }
                WebPost(new { kind = "coupangBrowserOpen", account = coupangBrowserAccount, originalUrl = url });
            } catch (Exception e) { WebPost(new { kind = "coupangBrowserOpen", account = "", originalUrl = "" }); PublishCoupangBrowser(e.Message); }
        }
        async Task CreateCoupangDeal(string original) {
            await StartCoupangBrowser(original, "클립보드 쿠팡 링크");
        }
        void ConfigureDiscoveryBatch(FallcentBrowserForm dialog) {
            // Passes the three batch stages and a getter for the pre-batch draft to the dialog,
            // which calls them in order for each run.
            dialog.ConfigureBatch(EnsureDiscoveryBatchAccount, (item, original, ct) => CompleteDiscoveryBatchItem(item, original), EndDiscoveryBatch, () => discoveryBatchBefore);
        }
        static async Task<T> DiscoveryReadRetry<T>(Func<Task<T>> read, CancellationToken ct) {
            for (int i = 0; ; i++) {
                // Makes up to four attempts. After a timeout, invalid-operation, Win32 or
                // missing-method error, or a message containing "현재 창 또는", it waits 500, 1000 and
                // then 1500 ms before the next try, and the fourth failure is passed on.
                try { return await read(); }
                catch (Exception e) when (i < 3 && (e is TimeoutException || e is InvalidOperationException || e is System.ComponentModel.Win32Exception || e is MissingMethodException || e.Message.Contains("현재 창 또는"))) { await Task.Delay(500 * (i + 1), ct); ct.ThrowIfCancellationRequested(); }
            }
        }
        void EndDiscoveryBatch(string message) {
            // Setting the field to null makes a second call skip the dispose and Busy(false).
            if (discoveryBatchWork != null) { discoveryBatchWork.Dispose(); discoveryBatchWork = null; if (!IsDisposed) Busy(false); }
            if (!IsDisposed) { status.Text = message; PublishWebState(true); PublishDiscord(true); }
        }
        static Task<CoupangBrowserResult> CoupangBrowserNative(string url, string account, bool check, CancellationToken ct) {
            // A new gateway is created for every call, so no browser state is kept on the form
            // between calls.
            return new CoupangBrowserGateway().Run(url, account, check, ct);
        }
        public void ActivateExisting(string[] args) {
            if (IsDisposed) return; RestoreFromTray();
            // Forwarded command lines take exactly two arguments. The update switches are handled
            // before --open, and each one returns at once.
            if (args.Length == 2 && args[0] == "--update-exit") { ExitForExternalUpdate(args[1]); return; }
            if (args.Length == 2 && args[0] == "--update-result") { ShowUpdateResult(args[1]); return; }
            if (args.Length == 2 && args[0] == "--open") {
                // Opening a document is refused while a job is running or Naver posts are being
                // saved, so an in-flight draft is not replaced.
                if (work != null || (naver != null && naver.Sending)) { status.Text = "진행 중인 작업을 마친 뒤 문서를 열어 주세요."; return; }
                if (dirty && MessageBox.Show(this, "현재 내용을 바꾸고 전달받은 글을 불러올까요?", "불러오기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Files over 1 MB (1,048,576 bytes) are rejected before loading, and any load
                // error is shown in a message box instead of being thrown.
                try { if (new FileInfo(args[1]).Length > 1024 * 1024) throw new Exception("문서가 너무 커요."); LoadFile(args[1], false); } catch (Exception e) { MessageBox.Show(this, e.Message, "불러오기"); }
            }
        }
        /// <summary>
        /// The rich-text styling is remapped onto the body text with "\n" line endings after each
        /// edit.
        /// </summary>
        void RemapBodyStyle(object sender, EventArgs e) { string text = body.Text.Replace("\r\n", "\n"); bodyStyle = RichBody.Remap(bodyStyle, text); }
        /// <summary>
        /// The ingredients box is enabled only when no job is running and the category is "냉장고에 남은
        /// 재료 활용".
        /// </summary>
        void OnCategoryChanged(object sender, EventArgs e) { ingredients.Enabled = work == null && category.Text == CategoryWriting.FridgeCategory; if (!loading) { dirty = true; ClearWritingState(); } }
        void OnDraftSettingChanged(object sender, EventArgs e) { if (!loading) { dirty = true; ClearWritingState(); } }
        void OnBodyTextChanged(object sender, EventArgs e) { UpdateTitleVisibility(); Counts(); if (!loading) dirty = true; }
        void OnTextEdited(object sender, EventArgs e) { if (!loading) dirty = true; }
        /// <summary>
        /// Switching mode marks the draft dirty and rebuilds the reply and hashtags. The UI layout
        /// is updated even while loading.
        /// </summary>
        void OnContentModeChanged(object sender, EventArgs e) {
            if (!loading) {
                bool empathy = contentMode.SelectedIndex == 1;
                // Mode index 2 forces format index 1.
                if (contentMode.SelectedIndex == 2) format.SelectedIndex = 1;
                hashtags.Clear();
                if (empathy || contentMode.SelectedIndex == 2) reply.Clear();
                else { try { reply.Text = Logic.Link(link.Text) == null ? "" : Logic.Reply(Current()); } catch { reply.Clear(); } }
                dirty = true; ClearWritingState();
            }
            UpdateModeUI();
        }
        void OnDraftOptionChanged(object sender, EventArgs e) { if (!loading) { dirty = true; ClearWritingState(); } }
        void OnCountedTextChanged(object sender, EventArgs e) { Counts(); if (!loading) dirty = true; }
        void OnFieldEdited(object sender, EventArgs e) { if (!loading) dirty = true; }
        void OnWritingInputChanged(object sender, EventArgs e) { if (!loading) ClearWritingState(); }
        void OnWritingOptionChanged(object sender, EventArgs e) { if (!loading) ClearWritingState(); }
        void OnWritingSourceChanged(object sender, EventArgs e) { if (!loading) ClearWritingState(); }
        void OnImageSourceChanged(object sender, EventArgs e) { if (!loading) { ClearWritingState(); imageAddress.Clear(); imageKind = ""; } }
        void OnLinkChanged(object sender, EventArgs e) {
            if (loading) return;
            try {
                // If Logic.Link gives a different canonical URL, the box is rewritten and the
                // method returns. That change raises this handler again, and on the second pass
                // the text already matches, so the fields are cleared then. A parse failure skips
                // the rewrite and clears the fields.
                string clean = Logic.Link(link.Text).AbsoluteUri;
                if (clean != link.Text) { link.Text = clean; link.SelectionStart = link.Text.Length; status.Text = "공유 문구에서 상품 링크만 가져왔어요."; return; }
            } catch { }
            ClearWritingState(); commerceStatus = ""; commerceCheckedAt = ""; source = ""; sourceLink = "";
            // A new link wipes every product-specific field, so nothing from the previous product
            // is left in the draft.
            imageAddress.Clear(); imageKind = ""; product.Clear(); facts.Clear(); recommendedTitle.Clear(); body.Clear(); conversation.Clear(); hashtags.Clear(); reply.Text = "";
            foreach (TextBox box in DealBoxes()) box.Clear();
        }
        void OnDraftSourceChanged(object sender, EventArgs e) { if (!loading) { dirty = true; ClearWritingState(); } }
        void OnImageAddressChanged(object sender, EventArgs e) { imagePreview.SetUrl(imageAddress.Text); }
        async void OnCheckAccountClick(object sender, EventArgs e) { await CheckAccount(); }
        async void OnMainFormClosing(object sender, FormClosingEventArgs e) {
            // When the form only hides to the tray, nothing below runs.
            if (HideToTray(e)) return;
            // Closing is refused while Naver posts are being saved, and the tray exit request is
            // reset so a later close does not exit.
            if (naver != null && naver.Sending) { e.Cancel = true; trayExitRequested = false; status.Text = "네이버 예약 저장이 끝난 뒤 완전 종료해 주세요."; return; }
            // The unsaved-changes prompt is skipped when a close is already pending, so the second
            // close after cancelling work does not ask again.
            if (!closePending && dirty && MessageBox.Show("저장하지 않은 내용이 있어요. 닫을까요?", "닫기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; trayExitRequested = false; return; }
            // Background senders are suspended before any pending work is cancelled.
            if (discord != null) discord.Suspend();
            if (discordBlog != null) discordBlog.Suspend();
            if (telegram != null) telegram.Suspend();
            if (naver != null) naver.Suspend();
            // Running work is cancelled and this close attempt is cancelled. closePending marks
            // that a later close should go through without the prompt.
            if (work != null) { closePending = true; e.Cancel = true; work.Cancel(); return; }
            if (!imagePreview.IsLoading) return;
            closePending = true; e.Cancel = true;
            // Waits for the image preview to stop, then closes again. That second close skips the
            // prompt because closePending is now set.
            await imagePreview.StopAsync();
            if (!IsDisposed) Close();
        }
        void OnTagInputChanged(object sender, EventArgs e) { MarkTagsStale(); }
        void OnTagContextChanged(object sender, EventArgs e) { MarkTagsStale(); }
        void OnHashtagsRefreshed(object sender, EventArgs e) { tagsNeedRefresh = false; UpdateHashtagHint(); }
        void OnDetailEdited(object sender, EventArgs e) { if (!loading) dirty = true; }
        /// <summary>
        /// The studio may only navigate to StudioUrl. New windows are swallowed, permission
        /// requests are denied and downloads are cancelled.
        /// </summary>
        static void OnStudioNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) { if (e.Uri != StudioUrl) e.Cancel = true; }
        static void OnStudioNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; }
        static void OnStudioPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; }
        static void OnStudioDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; }
        void OnStudioStateRefresh(object sender, EventArgs e) { PublishWebState(false); }
        static bool HasText(string x) { return !string.IsNullOrWhiteSpace(x); }
        /// <summary>
        /// Product lookups go through the productFetch delegate, and discovery lookups use the same
        /// delegate.
        /// </summary>
        Task<ProductInfo> FetchProduct(string url, CancellationToken ct) { return productFetch(url, ct); }
        static void OpenExternal(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        Task<ProductInfo> FetchDiscoveryProduct(string url, CancellationToken ct) { return productFetch(url, ct); }
        bool ImportHotDealProduct(FallcentSelection item, string url, ProductInfo info) { return ImportDiscoveryProduct(item, url, info, "핫딜집"); }
        static void OpenDiscoveryPage(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        static bool IsFilled(string s) { return !string.IsNullOrWhiteSpace(s); }
    }
}
