/*
 * Connects the writing form to product imports, automatic unit pricing, the tray icon, update
 * gating and the Telegram and Discord send queues. Browser windows call back into the import
 * methods. Those ask before overwriting unsaved text, clear the generated fields, put the user's
 * own link in the link box and fill the form through ApplyProduct. Each dispatcher is created
 * lazily by an Ensure method and ticked by a one-second WinForms timer. Its state goes to the
 * WebView2 page as JSON, which is posted only when it changes unless forced. Settings dialogs
 * pause the dispatcher they affect first, and UpdateBlockReason holds back updates while work runs
 * or a queued send is due.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Logic = ThreadsWriter.Logic;

namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Takes the cached item and the link issued for the same id. With copy true, only the link
        /// goes to the clipboard and the draft is left untouched. Every failure is thrown as an
        /// exception carrying the message to show, so the caller decides how to display it.
        /// </summary>
        void UseTossItem(string id, bool copy) {
            TossPopularItem item;
            TossIssuedLink issued;
            // Both lookups must succeed, so an item that was browsed but never had a link issued
            // is rejected before anything changes.
            if (!tossItems.TryGetValue(id, out item) || !tossLinks.TryGetValue(id, out issued)) throw new Exception("먼저 이 상품의 내 쉐어링크를 발급해 주세요.");
            // A failed ownership check drops every cached link, not only this one, and tells the
            // page to reset its list before throwing.
            if (!tossOwnLinkCheck(issued)) { tossLinks.Clear(); WebPost(new { kind = "tossResetLinks" }); throw new Exception("토스 API 계정이 바뀌었어요. 현재 계정으로 내 링크를 다시 발급해 주세요."); }
            if (copy) { Clipboard.SetText(issued.url); status.Text = "내 쉐어링크를 복사했어요."; return; }
            // The prompt appears only when there is unsaved text. Cancel returns with the draft
            // unchanged, while a clean or empty body is replaced without asking.
            if (dirty && body.TextLength > 0 && MessageBox.Show("현재 글을 새 상품 정보로 바꿀까요? 기존 글을 보관하려면 취소하고 먼저 저장하세요.", "상품 가져오기", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Mode index 1 is moved back to index 0 before filling, so the product fields land in
            // the default mode.
            if (contentMode.SelectedIndex == 1) contentMode.SelectedIndex = 0;
            // Clearing bodyStyle, every generated field, the candidates and the undo state here
            // keeps text written for the previous product out of the new draft.
            link.Text = issued.url; bodyStyle = null; body.Clear(); recommendedTitle.Clear(); reply.Clear(); conversation.Clear(); hashtags.Clear(); ClearWritingState();
            // The item id serves as SelectedOption and is also written into PriceConditions.
            // Description stays empty because the list data has none.
            ApplyProduct(new ProductInfo { Name = item.name, Source = item.productUrl, ImageUrl = item.image, ImageSourceType = "토스 인기상품 API 제공 썸네일", Description = "", RegularPrice = item.regularPrice, SalePrice = item.salePrice, DiscountRate = item.discount, UnitPrice = item.unitPrice, UnitPriceSource = item.unitPriceSource, SelectedOption = item.id, CheckedAt = item.checkedAt, CommerceSource = "토스 인기상품 API", PriceConditions = "목록 표시 가격 · 옵션 ID " + item.id, CommerceStatus = "선택한 옵션의 상품 정보와 본인 발급 링크를 가져왔어요. 가격은 게시 전 다시 확인해 주세요." });
            status.Text = "글 작성창으로 가져왔어요. 상품의 특징을 확인한 뒤 글을 생성하세요."; WebPost(new { kind = "tossImported" });
        }

        /// <summary>
        /// A direct edit of unitPrice marks the value as user-owned (not automatic, with no
        /// source). Edits to the product name or sale price trigger a recalculation. The loading
        /// and unitPriceUpdating guards stop the code's own writes from counting as user edits.
        /// </summary>
        void SetupUnitPricing() {
            unitPrice.TextChanged += delegate { if (!loading && !unitPriceUpdating) { unitPriceAuto = false; unitPriceSource = ""; } };
            product.TextChanged += delegate { RefreshUnitPricingInput(); };
            salePrice.TextChanged += delegate { RefreshUnitPricingInput(); };
        }
        void RefreshUnitPricingInput() {
            // A value that is not automatic but carries a source was set together with other data,
            // so it is stale once the inputs change and is cleared. A hand-typed price has an
            // empty source and is kept.
            if (!loading && !unitPriceUpdating && !unitPriceAuto && unitPriceSource != "") {
                // The flag is raised around Clear so that the unitPrice TextChanged handler
                // ignores it. The finally block lowers the flag even if Clear throws.
                unitPriceUpdating = true;
                try { unitPrice.Clear(); unitPriceSource = ""; }
                finally { unitPriceUpdating = false; }
            }
            RefreshUnitPricing();
        }
        /// <summary>
        /// Recalculates only when the box is empty or still holds an automatic value. For example,
        /// a hand-typed "3000" sets unitPriceAuto to false and fills the box, so later edits to the
        /// sale price return here without touching it.
        /// </summary>
        void RefreshUnitPricing() {
            if (loading || unitPriceUpdating || (!unitPriceAuto && unitPrice.Text.Trim() != "")) return;
            string source;
            string calculated = UnitPricing.Calculate(product.Text, salePrice.Text, out source);
            unitPriceUpdating = true;
            // When Calculate returns "", the box is emptied and unitPriceAuto becomes false.
            // Because the box is then blank, the next input change will try the calculation again.
            try { unitPrice.Text = calculated; unitPriceSource = source; unitPriceAuto = calculated != ""; }
            finally { unitPriceUpdating = false; }
        }



        /// <summary>
        /// Fixes the label used in the prompt title and status text; the hotdeal window passes
        /// ImportHotDealProduct, whose imports carry its own label.
        /// </summary>
        bool ImportFallcentProduct(FallcentSelection selection, string ownLink, ProductInfo info) {
            return ImportDiscoveryProduct(selection, ownLink, info, "폴센트");
        }
        /// <summary>
        /// Returns false only when the user cancels the overwrite prompt; missing product info
        /// throws. FallcentPolicy.OwnLink runs before any check, so a link it rejects stops the
        /// import before the form changes.
        /// </summary>
        bool ImportDiscoveryProduct(FallcentSelection selection, string ownLink, ProductInfo info, string sourceLabel) {
            ownLink = FallcentPolicy.OwnLink(ownLink);
            if (info == null || string.IsNullOrWhiteSpace(info.Name)) throw new Exception("본인 링크의 상품 정보를 먼저 확인해 주세요.");
            if (dirty && body.TextLength > 0 && MessageBox.Show("현재 글을 본인 링크의 상품 정보로 바꿀까요? 기존 글을 보관하려면 취소하고 먼저 저장하세요.", sourceLabel + " 상품 가져오기", MessageBoxButtons.OKCancel) != DialogResult.OK) return false;
            if (contentMode.SelectedIndex == 1) contentMode.SelectedIndex = 0;
            link.Text = ownLink;
            bodyStyle = null;
            // Resetting candidateChoices and undoWriting keeps undo from bringing back text
            // written for the previous product.
            body.Clear(); recommendedTitle.Clear(); reply.Clear(); conversation.Clear(); hashtags.Clear(); candidateChoices = new WritingCandidate[0]; undoWriting = null;
            ApplyProduct(info);
            // Marking the draft dirty after the import means a later import will ask before
            // replacing it.
            dirty = true;
            status.Text = sourceLabel + "에서 선택한 상품을 본인 링크 조회값으로 가져왔어요. 글을 생성해 주세요.";
            return true;
        }


        /// <summary>
        /// Does nothing while work runs, while the dialog is already open or after disposal. The
        /// finally block clears the flag and republishes the page state even if the dialog throws.
        /// </summary>
        void ConfigureCoupangApi() {
            if (work != null || coupangSettingsOpen || IsDisposed) return;
            coupangSettingsOpen = true;
            try {
                using (CoupangApiSettingsForm form = new CoupangApiSettingsForm()) {
                    form.ShowDialog(this);
                    if (form.WasSaved) status.Text = "쿠팡파트너스 API 설정을 저장했어요. 상품 탐색 창에서 내 링크를 발급하세요.";
                }
            }
            finally {
                coupangSettingsOpen = false;
                if (!IsDisposed) PublishWebState(true);
            }
        }
        /// <summary>
        /// On resume, the dispatcher is built at start only when a factory is set or a saved queue
        /// file exists. A build error is kept in telegramUiError, which the panel shows in place of
        /// the engine notice.
        /// </summary>
        void SetupTelegram(bool resume) {
            if (resume && (telegramFactory != null || File.Exists(Path.Combine(DiscordSettingsStore.Root, "telegram-queue.json"))))
                try { EnsureTelegram(); }
                catch (Exception ex) { telegramUiError = ex.Message; status.Text = ex.Message; }
            telegramTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The tick never creates a dispatcher; until one exists it does nothing.
            telegramTimer.Tick += delegate { TickTelegramSafelyAsync(); };
            telegramTimer.Start();
            // Cleanup is hooked to both FormClosed and Disposed, so it can run twice. The null
            // check on the timer makes the timer teardown happen only once, and clearing
            // telegramPanelOpen stops any further publishing.
            Action cleanup = delegate {
                telegramPanelOpen = false;
                if (telegramTimer != null) {
                    telegramTimer.Stop();
                    telegramTimer.Dispose();
                    telegramTimer = null;
                }
                if (telegram != null) telegram.Dispose();
            };
            FormClosed += delegate { cleanup(); };
            Disposed += delegate { cleanup(); };
        }
        /// <summary>
        /// Created on first use. The factory, when set, takes precedence over the default
        /// constructor.
        /// </summary>
        TelegramDispatcher EnsureTelegram() { if (telegram == null) telegram = telegramFactory != null ? telegramFactory() : new TelegramDispatcher(null, null, null, null, null); return telegram; }
        /// <summary>
        /// Refuses to open while a message is being sent, rather than pausing in the middle of a
        /// send. Otherwise it pauses the dispatcher, and nothing here re-arms it afterwards, so the
        /// user has to start sending again.
        /// </summary>
        void OpenTelegramSettings() {
            if (telegramSettingsOpen || work != null || IsDisposed) return;
            if (telegram != null && telegram.Sending) { status.Text = "현재 전송이 끝난 뒤 연결 설정을 바꾸세요."; return; }
            if (telegram != null) telegram.Pause();
            telegramSettingsOpen = true;
            try {
                using (TelegramSettingsForm form = telegramSettingsFactory != null ? telegramSettingsFactory() : new TelegramSettingsForm()) {
                    form.ShowDialog(this);
                    if (form.WasSaved) status.Text = "텔레그램 연결을 저장했어요. 테스트 발송으로 확인하세요.";
                }
            }
            finally {
                telegramSettingsOpen = false;
                if (!IsDisposed) { PublishWebState(true); PublishTelegram(true); }
            }
        }
        /// <summary>
        /// Skipped unless the panel is open, the page is ready and the window is visible. A failed
        /// preview is reported in previewError instead of failing the whole state, and any other
        /// exception is sent to the page as telegramError.
        /// </summary>
        void PublishTelegram(bool force) {
            if (!telegramPanelOpen || !webReady || IsDisposed || !Visible) return;
            try {
                TelegramDispatcher engine = EnsureTelegram();
                TelegramSettings cfg = TelegramSettingsStore.Load();
                string[] payload = new string[0]; string previewError = "";
                try { payload = DiscordText.FromDraft(Current()); } catch (Exception exception) { previewError = exception.Message; }
                // Recent is reversed so the newest job comes first, and totalParts is the length
                // of each job's parts array.
                var recent = Enumerable.Reverse(engine.Recent).Select(j => new { id = j.id, label = j.label, status = j.status, scheduledAt = j.scheduledAt, sentAt = j.sentAt, error = j.error, nextPart = j.nextPart, totalParts = j.parts.Length, retryAt = j.retryAt, chatId = j.chatId, botId = j.botId }).ToArray();
                // nowKst is UTC shifted by nine hours at minute precision. For example, 00:30 UTC
                // becomes 09:30 on the same date.
                string json = Logic.Json.Serialize(new {
                    kind = "telegramState",
                    configured = cfg.botId != "" && cfg.token != "",
                    botName = cfg.botName, botId = cfg.botId, chatId = cfg.chatId, chatName = cfg.chatName, chatType = cfg.chatType,
                    armed = engine.Armed, sending = engine.Sending, notice = telegramUiError != "" ? telegramUiError : engine.Notice,
                    rows = recent, currentPreview = payload, previewError = previewError,
                    nowKst = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-ddTHH:mm"),
                    lastQueuedAt = engine.LastQueuedAt(cfg), total = engine.Count
                });
                // Comparing the serialized string with the last one sent keeps the one-second
                // timer from re-posting an unchanged state.
                if (force || json != telegramLastState) { telegramLastState = json; webStudio.CoreWebView2.PostWebMessageAsJson(json); }
            } catch (Exception exception) { WebPost(new { kind = "telegramError", message = exception.Message }); }
        }

        /// <summary>
        /// Reloads on every call, so a saved change takes effect. The hashtag channel has its own
        /// checked settings, saved from the panel's blog profile; until then it has the shared bot
        /// and no channel, which Validate refuses.
        /// </summary>
        public static DiscordBotSettings BlogDiscordSettings() {
            if (File.Exists(BlogDiscordFile)) return DiscordSettingsStore.Load(BlogDiscordFile);
            DiscordBotSettings settings = DiscordSettingsStore.Load();
            settings.guildId = ""; settings.channelId = ""; settings.channelName = "해시태그 채널";
            return settings;
        }
        static string BlogDiscordFile { get { return Path.Combine(DiscordSettingsStore.Root, "discord-blog-bot.bin"); } }
        /// <summary>
        /// The hashtag queue keeps its own file and gets settings through the BlogDiscordSettings
        /// delegate. Its text is formatted with DiscordText.WithHashtags.
        /// </summary>
        DiscordDispatcher EnsureBlogDiscord() {
            if (discordBlog == null) discordBlog = discordBlogFactory != null
                ? discordBlogFactory()
                : new DiscordDispatcher(Path.Combine(DiscordSettingsStore.Root, "discord-blog-queue.json"), BlogDiscordSettings, null, null, null, null, DiscordText.WithHashtags);
            return discordBlog;
        }
        /// <summary>
        /// Validation runs in order: the draft must be a simple deal post, pass DealPost.Validate
        /// and have current hashtags. WithHashtags is called so that any exception it throws stops
        /// registration, and its result is not used.
        /// </summary>
        static string HashtagAutoKey(Draft draft, string key) {
            if (!DealPost.Applies(draft)) throw new Exception("간단 상품 게시글만 자동 등록할 수 있어요.");
            string problem = DealPost.Validate(draft);
            if (problem != "") throw new Exception(problem);
            if (draft.hashtagsNeedRefresh) throw new Exception("상품에 맞는 해시태그를 다시 생성해 주세요.");
            DiscordText.WithHashtags(draft);
            // With no key given, the key comes from the normalized absolute link, so two drafts
            // with the same product link share a key and the second one is treated as a duplicate.
            return key != "" ? key : "hashtag-deal:" + Logic.Link(draft.link).AbsoluteUri;
        }
        /// <summary>
        /// Never throws; errors go into result.error. When a job with the same key already exists,
        /// the method returns duplicate with that job's id and time and adds nothing. The finally
        /// block republishes even on that early return.
        /// </summary>
        HashtagAutoResult RegisterHashtagDeal(Draft draft, ProductImage image = null, string key = "", string imageWarning = "") {
            HashtagAutoResult result = new HashtagAutoResult { imageWarning = imageWarning };
            try {
                string isolationKey = HashtagAutoKey(draft, key);
                DiscordDispatcher engine = EnsureBlogDiscord();
                DiscordJob existing = engine.FindAutomatic(draft, isolationKey);
                if (existing != null) { result.duplicate = true; result.jobId = existing.id; result.scheduledAt = existing.scheduledAt; return result; }
                DiscordJob job = engine.AddAutomatic(draft, image, isolationKey);
                result.queued = true; result.jobId = job.id; result.scheduledAt = job.scheduledAt;
            } catch (Exception exception) { result.error = exception.Message; }
            finally { if (!IsDisposed) PublishDiscord(true); }
            return result;
        }

        /// <summary>
        /// The profile "blog" selects the hashtag queue and any other value selects the main queue.
        /// The panel and the action handlers both go through these two methods.
        /// </summary>
        DiscordDispatcher ActiveDiscord() { return discordProfile == "blog" ? EnsureBlogDiscord() : EnsureDiscord(); }
        DiscordBotSettings ActiveDiscordSettings() { return discordProfile == "blog" ? BlogDiscordSettings() : DiscordSettingsStore.Load(); }

        /// <summary>
        /// The two queues resume independently. An error from the hashtag queue is recorded for the
        /// panel but not shown in the status bar.
        /// </summary>
        void SetupDiscord(bool resume) {
            if (resume && (discordFactory != null || File.Exists(Path.Combine(DiscordSettingsStore.Root, "discord-queue.json")))) try { EnsureDiscord(); } catch (Exception ex) { discordUiError = ex.Message; status.Text = ex.Message; }
            if (resume && File.Exists(Path.Combine(DiscordSettingsStore.Root, "discord-blog-queue.json"))) try { EnsureBlogDiscord(); } catch (Exception ex) { discordUiError = ex.Message; }
            discordTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The main queue is ticked to completion before the hashtag queue.
            discordTimer.Tick += delegate { TickDiscordForegroundSafely(); };
            discordTimer.Start();
            Action cleanup = delegate {
                discordPanelOpen = false;
                if (discordTimer != null) { discordTimer.Stop(); discordTimer.Dispose(); discordTimer = null; }
                if (discord != null) discord.Dispose();
                if (discordBlog != null) discordBlog.Dispose();
            };
            FormClosed += delegate { cleanup(); };
            Disposed += delegate { cleanup(); };
        }
        DiscordDispatcher EnsureDiscord() { if (discord == null) discord = discordFactory != null ? discordFactory() : new DiscordDispatcher(null, null, null, null, null, null, null); return discord; }
        /// <summary>
        /// Works like the Telegram settings dialog, but it checks and pauses only the queue of the
        /// active profile; the blog profile edits the hashtag channel's own settings.
        /// </summary>
        void OpenDiscordSettings() {
            if (discordSettingsOpen || work != null || IsDisposed) return;
            DiscordDispatcher engine = discordProfile == "blog" ? discordBlog : discord;
            if (engine != null && engine.Sending) { status.Text = "현재 글의 전송이 끝난 뒤 연결 설정을 변경하세요."; return; }
            if (engine != null) engine.Pause();
            discordSettingsOpen = true;
            try {
                using (DiscordBotSettingsForm form = discordSettingsFactory != null ? discordSettingsFactory() : discordProfile == "blog" ? new DiscordBotSettingsForm(BlogDiscordSettings(), null, s => DiscordSettingsStore.Save(s, BlogDiscordFile)) : new DiscordBotSettingsForm()) {
                    form.ShowDialog(this);
                    if (form.WasSaved) status.Text = "디스코드 봇·채널 연결을 저장했어요. 테스트 발송으로 확인하세요.";
                }
            }
            finally {
                discordSettingsOpen = false;
                if (!IsDisposed) { PublishWebState(true); PublishDiscord(true); }
            }
        }
        /// <summary>
        /// Follows the same rules as PublishTelegram for the active profile and adds the interval
        /// and first send time. discordLastState is shared by both profiles, so switching profile
        /// changes the JSON and forces a post.
        /// </summary>
        void PublishDiscord(bool force) {
            if (!discordPanelOpen || !webReady || IsDisposed || !Visible) return;
            try {
                DiscordDispatcher engine = ActiveDiscord();
                DiscordBotSettings cfg = ActiveDiscordSettings();
                string[] payload = new string[0]; string previewError = "";
                try { payload = discordProfile == "blog" ? DiscordText.WithHashtags(Current()) : DiscordText.FromDraft(Current()); } catch (Exception exception) { previewError = exception.Message; }
                var recent = Enumerable.Reverse(engine.Recent).Select(j => new { id=j.id, label=j.label, status=j.status, scheduledAt=j.scheduledAt, createdAt=j.createdAt, sentAt=j.sentAt, error=j.error, nextPart=j.nextPart, totalParts=j.parts.Length, hasImage=!string.IsNullOrEmpty(j.imageFile), hasMessage=j.messageIds.Count > 0, retryAt=j.retryAt, guildId=j.guildId, channelId=j.channelId, botId=j.botId }).ToArray();
                string json = Logic.Json.Serialize(new {
                    kind="discordState", profile=discordProfile, configured=cfg.botId!="" && cfg.token!="", botName=cfg.botName, botId=cfg.botId,
                    guildId=cfg.guildId, channelId=cfg.channelId, channelName=cfg.channelName, armed=engine.Armed, sending=engine.Sending,
                    notice=discordUiError != "" ? discordUiError : engine.Notice, rows=recent, currentPreview=payload, previewError=previewError,
                    nowKst=DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-ddTHH:mm"), lastQueuedAt=engine.LastQueuedAt(cfg),
                    intervalMinutes=engine.IntervalMinutes, firstAt=engine.FirstAt, total=engine.Count
                });
                if (force || json != discordLastState) { discordLastState=json; webStudio.CoreWebView2.PostWebMessageAsJson(json); }
            } catch (Exception ex) { WebPost(new { kind = "discordError", message = ex.Message }); }
        }
        /// <summary>
        /// Does nothing unless the current draft is a deal post. With tags, it copies DealFooter
        /// text with 3000; otherwise it copies the dealNotice box with 2000.
        /// </summary>
        void CopyDealNotice(bool withTags) { if (!DealPost.Applies(Current())) return; Copy(withTags ? DealFooter.Text(Current()) : dealNotice.Text, withTags ? 3000 : 2000); }

        /// <summary>
        /// Runs only once per form. Each pause item stops only its own dispatcher and republishes
        /// only when the window is visible, because publishing skips a hidden window anyway.
        /// </summary>
        void SetupTray() {
            if (trayIcon != null) return;
            trayMenu = new ContextMenuStrip();
            var open = new ToolStripMenuItem("글공방 열기") { Name = "trayOpen" };
            open.Click += delegate { RestoreFromTray(); };
            trayPause = new ToolStripMenuItem("디스코드 자동 발송 중지") { Name = "trayPause" };
            trayPause.Click += delegate { if (discord != null) {
                    discord.Pause();
                    status.Text = "디스코드 자동 발송을 중지했어요.";
                    if (Visible) { PublishWebState(true); PublishDiscord(true); }
                } };
            telegramTrayPause = new ToolStripMenuItem("텔레그램 자동 발송 중지") { Name = "telegramTrayPause" };
            telegramTrayPause.Click += delegate { if (telegram != null) {
                    telegram.Pause();
                    status.Text = "텔레그램 자동 발송을 중지했어요.";
                    if (Visible) { PublishWebState(true); PublishTelegram(true); PublishNaver(true); }
                } };
            var exit = new ToolStripMenuItem("완전 종료") { Name = "trayExit" };
            // The window is restored and trayExitRequested is set before Close, so HideToTray lets
            // this close go through.
            exit.Click += delegate { RestoreFromTray(); trayExitRequested = true; Close(); };
            naverTrayPause = new ToolStripMenuItem("해시태그 채널 발송 중지") { Name = "naverTrayPause" };
            naverTrayPause.Click += delegate { if (discordBlog != null) {
                    discordBlog.Pause(); status.Text = "해시태그 채널 자동 발송을 중지했어요.";
                    if (Visible) PublishDiscord(true);
                } };
            trayMenu.Items.Add(open); trayMenu.Items.Add(trayPause); trayMenu.Items.Add(telegramTrayPause); trayMenu.Items.Add(naverTrayPause); trayMenu.Items.Add(new ToolStripSeparator()); trayMenu.Items.Add(exit);
            // Each pause item is enabled only while its dispatcher exists and is armed or sending.
            trayMenu.Opening += delegate { naverTrayPause.Enabled = discordBlog != null && (discordBlog.Armed || discordBlog.Sending); trayPause.Enabled = discord != null && (discord.Armed || discord.Sending); telegramTrayPause.Enabled = telegram != null && (telegram.Armed || telegram.Sending); };
            trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "글공방 v1.76 · X는 트레이로 이동", Visible = true, ContextMenuStrip = trayMenu, };
            trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            FormClosed += delegate { CleanupTray(); };
            Disposed += delegate { CleanupTray(); };
        }
        /// <summary>
        /// Returns true when it cancelled the close. Only user-initiated closes are caught while
        /// the tray icon exists; system shutdowns and tray exits close normally.
        /// </summary>
        bool HideToTray(FormClosingEventArgs e) {
            if (trayIcon == null || trayExitRequested || e.CloseReason != CloseReason.UserClosing) return false;
            e.Cancel = true; Hide();
            // The balloon appears at most once per run, and its text depends on whether any of the
            // three queues is armed.
            if (!trayNoticeShown && trayNotifications) { trayNoticeShown = true; trayIcon.BalloonTipTitle = "글공방이 트레이에서 실행 중입니다"; trayIcon.BalloonTipText = (discord != null && discord.Armed) || (telegram != null && telegram.Armed) || (discordBlog != null && discordBlog.Armed) ? "설정된 자동 발송을 계속합니다. 완전 종료는 트레이 아이콘 메뉴에서 선택하세요." : "자동 발송은 중지 상태예요. 예약 추가 또는 ‘자동 발송 시작’으로 켤 수 있어요."; trayIcon.ShowBalloonTip(2500); }
            return true;
        }
        void RestoreFromTray() {
            if (IsDisposed) return; Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Every panel is republished with force, because publishing was skipped while the
            // window was hidden.
            Activate(); if (webReady) { PublishWebState(true); PublishDiscord(true); PublishTelegram(true); PublishNaver(true); }
        }
        /// <summary>
        /// The trayCleaned flag turns the second call, from FormClosed or Disposed, into a no-op.
        /// </summary>
        void CleanupTray() { if (trayCleaned) return; trayCleaned = true; if (trayIcon != null) { trayIcon.Visible = false; trayIcon.Dispose(); } if (trayMenu != null) trayMenu.Dispose(); }

        void OpenAppUpdate() {
            if (updateDialogOpen || work != null || IsDisposed) return;
            updateDialogOpen = true;
            try {
                // UpdateBlockReason is passed so the dialog can check it before applying an
                // update.
                using (AppUpdateForm form = updateDialogFactory != null ? updateDialogFactory() : new AppUpdateForm(InstallUpdateAsync, null, null, UpdateBlockReason, null, null))
                    form.ShowDialog(this);
            }
            finally { updateDialogOpen = false; }
        }
        /// <summary>
        /// An empty string means the update may proceed. Running work, a loading preview or any
        /// sending dispatcher blocks it first.
        /// </summary>
        public string UpdateBlockReason() {
            if (work != null || imagePreview != null && imagePreview.IsLoading || (discord != null && discord.Sending) || (discordBlog != null && discordBlog.Sending) || (telegram != null && telegram.Sending) || (naver != null && naver.Sending)) return "현재 생성·다운로드·발송·네이버 예약 저장 작업이 끝난 뒤 업데이트를 적용해 주세요.";
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Only armed queues count, and a queued job at or before now plus five minutes blocks,
            // including overdue ones. For example, at 10:00 UTC a job at 10:04 blocks and one at
            // 10:06 does not.
            bool soon = (discord != null && discord.Armed && discord.Recent.Any(j => j.status == "queued" && DateTimeOffset.Parse(j.scheduledAt) <= now.AddMinutes(5))) ||
                        (discordBlog != null && discordBlog.Armed && discordBlog.Recent.Any(j => j.status == "queued" && DateTimeOffset.Parse(j.scheduledAt) <= now.AddMinutes(5))) ||
                        (telegram != null && telegram.Armed && telegram.Recent.Any(j => j.status == "queued" && DateTimeOffset.Parse(j.scheduledAt) <= now.AddMinutes(5)));
            return soon ? "5분 이내 발송할 예약이 있어요. 발송 완료 후 업데이트를 적용해 주세요." : "";
        }
}
}
