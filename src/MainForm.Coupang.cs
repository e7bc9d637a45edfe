/*
 * Turns one product link into the user's own affiliate link and a short post, either for a single
 * product or item by item for a discovered batch. StartCoupangBrowser handles one product: it
 * normalizes the link, issues the affiliate link, checks the product, composes the post and
 * hashtags, and in automatic mode schedules a chat delivery with the image.
 * EnsureDiscoveryBatchAccount must run before any CompleteDiscoveryBatchItem call, because it sets
 * discoveryBatchWork, discoveryBatchBefore and discoveryBatchAccount, which every item reads. Both
 * paths write the finished post into the editor and record undo keys so the replaced text can be
 * restored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public partial class MainForm
    {
        async Task StartCoupangBrowser(string original, string sourceLabel, bool automatic = false)
        {
            // An unusable link is reported through the exception message, and the method returns
            // before Busy(true), so there is no busy state to reset.
            try { original = CoupangBrowserPolicy.ProductUrl(original); }
            catch (Exception exception) { PublishCoupangBrowser(exception.Message, null); return; }
            if (!CoupangBrowserPolicy.IsAccount(coupangBrowserAccount))
            { PublishCoupangBrowser("먼저 ‘Aside 계정 확인’을 눌러 발급할 계정을 확인해 주세요.", null); return; }
            // The key is built only in automatic mode and stays empty for manual runs. It combines
            // the account and the normalized link, so the same product under another account
            // counts as a separate entry.
            string automaticKey = automatic ? "coupang-discovery:" + coupangBrowserAccount + ":" + original : "";
            if (automatic && EnsureDiscord().HasAutomaticKey(automaticKey))
            { status.Text = "이 상품·옵션은 이미 디스코드 발송 목록에 있어요. 기존 예약을 확인해 주세요."; return; }
            var before = Current();
            // A confirmation is asked only when the editor has unsaved changes and at least one of
            // these fields has non-blank text. A dirty but fully blank form is replaced without
            // asking.
            if (dirty && (new[] { before.product, before.facts, before.empathyTopic, before.title, before.body, before.linkReply,
                before.conversationReply, before.hashtags }).Any(s => !string.IsNullOrWhiteSpace(s)))
            {
                // When coupangBrowserReplaceConfirm is set, it replaces the message box, so the
                // flow can run without a dialog.
                bool replaceConfirmed = coupangBrowserReplaceConfirm != null
                    ? coupangBrowserReplaceConfirm()
                    : MessageBox.Show("현재 입력한 상품 정보와 글을 새 간단 상품 게시글로 바꿀까요?\n보관하려면 취소하고 먼저 저장하세요.",
                        "쿠팡 상품 게시글 만들기", MessageBoxButtons.OKCancel) == DialogResult.OK;
                if (!replaceConfirmed)
                { PublishCoupangBrowser("현재 작성 중인 글을 유지했어요.", null); return; }
            }

            Busy(true);
            EnsureWritingContext();
            // issued is declared outside the try so the catch blocks can still publish whatever
            // link was already issued when a later step fails.
            CoupangBrowserResult issued = null;
            // The account is copied once, so every step and the final message use the same owner
            // even if coupangBrowserAccount changes during the awaits.
            string owner = coupangBrowserAccount;
            try
            {
                status.Text = "공식 화면에서 " + owner + "의 제휴 링크를 발급하는 중…";
                PublishCoupangBrowser(status.Text, null);
                issued = await coupangBrowserRun(original, owner, false, work.Token);
                work.Token.ThrowIfCancellationRequested();
                CoupangBrowserPolicy.Check(issued, owner, original, false);
                coupangBrowserLastLink = issued.shortUrl;
                status.Text = "발급한 링크의 상품·옵션과 상품 정보를 확인하는 중…";
                PublishCoupangBrowser(status.Text, issued);
                var info = await productFetch(issued.shortUrl, work.Token);
                work.Token.ThrowIfCancellationRequested();
                CoupangBrowserPolicy.CheckProduct(original, info);
                var composed = CoupangBrowserPolicy.Compose(before, issued, info);
                string dealTagNote = "";
                // A hashtag failure does not stop the run. The post keeps empty hashtags and is
                // flagged for refresh. Cancellation is rethrown so it still aborts the whole run.
                try
                {
                    status.Text = "간단 게시글과 관련 해시태그를 만드는 중…";
                    PublishCoupangBrowser(status.Text, issued);
                    composed.hashtags = await dealTagFetch(composed, work.Token);
                    work.Token.ThrowIfCancellationRequested();
                    composed.hashtagsNeedRefresh = false;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    composed.hashtags = "";
                    composed.hashtagsNeedRefresh = true;
                    dealTagNote = " 해시태그 생성은 완료하지 못했어요: " + exception.Message;
                }
                ProductImage automaticImage = null;
                string automaticImageReason = "";
                if (automatic)
                {
                    // An image failure is only recorded here. It later blocks the chat schedule
                    // and is passed on to the hashtag deal registration.
                    try
                    {
                        status.Text = "디스코드 예약에 넣을 상품 이미지를 확인하는 중…";
                        automaticImage = await tossImageDownload(info.ImageUrl, work.Token);
                        work.Token.ThrowIfCancellationRequested();
                        if (automaticImage == null) throw new Exception("조회한 상품의 이미지를 확인하지 못했어요.");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) { automaticImageReason = exception.Message; }
                }
                // This is the last cancellation point before the account is saved and the editor
                // is overwritten. Cancelling after it still applies the result.
                work.Token.ThrowIfCancellationRequested();
                coupangBrowserSaveAccount(owner);
                // 작업이 아직 이어지고 있는 동안 사용자가 창을 닫았다면 결과를 반영하지 않는다.
                if (IsDisposed) return;
                // undoWriting holds the pre-run text, and undoAppliedKey identifies the text this
                // run applied.
                undoWriting = before;
                contentMode.SelectedIndex = 2;
                format.SelectedIndex = 1;
                link.Text = issued.shortUrl;
                ApplyProduct(info);
                candidateChoices = new WritingCandidate[0];
                ApplyWriting(composed);
                undoAppliedKey = TextKey(Current());
                WritingBusy(false);
                string discordNote = "";
                if (automatic)
                {
                    // Any scheduling error, including the recorded image failure, becomes part of
                    // the status note, so the finished post stays in the editor.
                    try
                    {
                        if (automaticImageReason != "") throw new Exception("상품 이미지 확인 실패: " + automaticImageReason);
                        var job = EnsureDiscord().AddAutomatic(Current(), automaticImage, automaticKey);
                        DateTimeOffset scheduled = DateTimeOffset.Parse(job.scheduledAt);
                        // The stored time is shown at +9 hours. For example, 03:00 at offset zero
                        // is shown as 12:00 KST.
                        var scheduledLocal = scheduled.ToOffset(TimeSpan.FromHours(9));
                        discordNote = " 디스코드 이미지 포함 예약: " + scheduledLocal.ToString("yyyy-MM-dd HH:mm") + " KST.";
                    }
                    catch (Exception exception)
                    { discordNote = " 디스코드 자동 예약을 추가하지 못했어요: " + exception.Message + " 디스코드 발송 목록에서 확인해 주세요."; }
                    PublishDiscord(true);
                }
                // 쿠팡 딜을 해시태그 딜 예약으로 등록한다.
                HashtagAutoResult hashtagDeal = await RegisterHashtagDealAsync(Current(), automaticImage, automaticKey,
                    automatic ? automaticImageReason : "", work.Token);
                status.Text = (automatic ? sourceLabel + " 선택 상품으로 " : "") +
                    "내 쿠팡 링크와 상품정보로 간단 게시글을 만들었어요. " + (info.CommerceStatus ?? "") + dealTagNote + discordNote + hashtagDeal.Note();
                WebPost(new { kind = "coupangBrowserComplete", account = owner, url = issued.shortUrl, message = status.Text });
            }
            catch (OperationCanceledException)
            {
                status.Text = "작업을 중단했어요. 기존 글은 유지했어요.";
                PublishCoupangBrowser(status.Text, issued);
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                PublishCoupangBrowser("완료하지 못했어요. 기존 글은 유지했어요. " + exception.Message, issued);
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        /// <summary>
        /// Returns false when the user declines either confirmation. It throws outside the official
        /// install and when another job is already running. On success the batch token and account
        /// are ready for the per-item calls.
        /// </summary>
        async Task<bool> EnsureDiscoveryBatchAccount(Form owner, CancellationToken ct)
        {
            // The stored settings source must equal the source computed from the startup folder
            // and the site origin and host; otherwise automatic scheduling is refused.
            var d = DiscordSettingsStore.Load();
            if (d.source != DiscordSettingsStore.SourceFor(System.IO.Path.Combine(Application.StartupPath, Logic.SiteOrigin + "," + Logic.SiteHost), new[] { Application.StartupPath })) throw new InvalidOperationException("정식 설치 앱에서만 자동 예약할 수 있어요.");
            var nstore = new NaverSettingsStore(); var ns = nstore.Load();
            if (!nstore.IsTrustedFallcent(ns)) throw new InvalidOperationException("최신 정식 설치 앱에서만 자동 예약할 수 있어요.");
            if (work != null) throw new Exception("진행 중인 작업을 먼저 마쳐 주세요.");
            // This runs before any batch state is written, so an exception from it leaves the form
            // unchanged.
            EnsureDiscord().AutomaticAt();
            discoveryBatchBefore = Current();
            bool hasReplaceableText = (new[] { discoveryBatchBefore.product, discoveryBatchBefore.body,
                discoveryBatchBefore.title, discoveryBatchBefore.facts, discoveryBatchBefore.hashtags }).Any(s => !string.IsNullOrWhiteSpace(s));
            // If the editor still holds exactly the text the previous batch item applied, the
            // replace question is skipped. A later user edit changes TextKey and brings the
            // question back.
            if (dirty && hasReplaceableText && TextKey(discoveryBatchBefore) != discoveryBatchAppliedKey)
            {
                bool confirmed = coupangBrowserReplaceConfirm != null
                    ? coupangBrowserReplaceConfirm()
                    : MessageBox.Show(owner, "현재 글을 선택 상품의 간단 게시글로 바꿀까요?\n"
                        + "각 상품의 글은 디스코드 예약과 결과 파일에 저장하고,\n마지막으로 예약한 상품의 글을 작성창에 남겨요.\n기존 글을 따로 보관하려면 취소 후 먼저 저장하세요.",
                        "상품 일괄 처리", MessageBoxButtons.OKCancel) == DialogResult.OK;
                if (!confirmed) return false;
            }
            Busy(true);
            EnsureWritingContext();
            // work was null on entry and is read here, so EnsureWritingContext must run first. The
            // linked source cancels when either the caller's token or the form's work token is
            // cancelled.
            discoveryBatchWork = CancellationTokenSource.CreateLinkedTokenSource(ct, work.Token);
            var token = discoveryBatchWork.Token;
            // A stored account is loaded only when none is held in memory.
            if (coupangBrowserAccount == "") coupangBrowserAccount = CoupangBrowserStore.Load();
            if (!CoupangBrowserPolicy.IsAccount(coupangBrowserAccount))
            {
                // The preflight call passes an empty link and owner with the flag set, and Check
                // receives the same values. The account it reports is then shown to the user for
                // confirmation.
                var preflight = await coupangBrowserRun("", "", true, token);
                token.ThrowIfCancellationRequested();
                CoupangBrowserPolicy.Check(preflight, "", "", true);
                bool confirmed = discoveryAccountConfirm != null
                    ? discoveryAccountConfirm(preflight.account)
                    : MessageBox.Show(owner, "Aside에서 확인한 계정: " + preflight.account
                        + "\n\n본인 계정이 맞으면 선택한 상품들의 링크·글·디스코드 예약을 만듭니다.",
                        "쿠팡파트너스 계정 확인", MessageBoxButtons.YesNo) == DialogResult.Yes;
                if (!confirmed) return false;
                coupangBrowserAccount = preflight.account;
            }
            // The account is fixed for the whole batch, so item keys and link checks stay
            // consistent.
            discoveryBatchAccount = coupangBrowserAccount;
            return true;
        }

        /// <summary>
        /// Processes one batch item and records its progress on the item. Already-listed items are
        /// marked duplicate and skipped. A failed link issuance becomes
        /// DiscoveryBatchStopException, except for restricted products and cancellation. A missing
        /// image fails only this item.
        /// </summary>
        async Task CompleteDiscoveryBatchItem(DiscoveryBatchItem item, string original)
        {
            var token = discoveryBatchWork.Token;
            token.ThrowIfCancellationRequested();
            string automaticKey = "coupang-discovery:" + discoveryBatchAccount + ":" + original;
            if (EnsureDiscord().HasAutomaticKey(automaticKey))
            {
                item.status = "duplicate";
                item.message = "같은 계정·상품·옵션이 이미 발송 목록에 있어요.";
                return;
            }
            item.stage = "내 링크 발급";
            CoupangBrowserResult issued;
            try
            {
                // On a repeated attempt the link already stored on the item is reused, so no
                // second link is issued.
                issued = item.issued ?? await coupangBrowserRun(original, discoveryBatchAccount, false, token);
                token.ThrowIfCancellationRequested();
                CoupangBrowserPolicy.Check(issued, discoveryBatchAccount, original, false);
            }
            catch (CoupangProductRestrictedException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                throw new DiscoveryBatchStopException("공식 링크 발급을 확인하지 못해 나머지 항목을 중지했어요. "
                    + exception.Message);
            }
            item.issued = issued;
            item.affiliateUrl = issued.shortUrl;
            coupangBrowserLastLink = issued.shortUrl;
            item.stage = "상품 정보 확인";
            var info = await DiscoveryReadRetry(() => productFetch(issued.shortUrl, token), token);
            token.ThrowIfCancellationRequested();
            CoupangBrowserPolicy.CheckProduct(original, info);
            // This must run before item.draft is overwritten below. Earlier hashtags are reused
            // only when the saved draft was made for the same short link.
            string tagSource = item.draft != null && item.draft.link == issued.shortUrl
                ? item.draft.hashtags : "";
            var composed = CoupangBrowserPolicy.Compose(discoveryBatchBefore, issued, info);
            item.draft = composed;
            item.stage = "게시글·해시태그 생성";
            composed.hashtags = string.IsNullOrWhiteSpace(tagSource)
                ? await dealTagFetch(composed, token) : tagSource;
            token.ThrowIfCancellationRequested();
            composed.hashtagsNeedRefresh = false;
            item.stage = "상품 이미지 확인";
            var image = await DiscoveryReadRetry(() => tossImageDownload(info.ImageUrl, token), token);
            token.ThrowIfCancellationRequested();
            // Unlike the single run, a missing image fails this item before anything is scheduled.
            if (image == null) throw new Exception("상품 이미지를 확인하지 못했어요. 이 항목은 예약하지 않았어요.");
            item.stage = "디스코드 예약 저장";
            coupangBrowserSaveAccount(discoveryBatchAccount);
            var job = EnsureDiscord().AddAutomatic(composed, image, automaticKey);
            item.jobId = job.id; item.scheduledAt = job.scheduledAt; item.status = "queued";
            var hashtagDeal = RegisterHashtagDeal(composed, image, automaticKey, "");
            item.hashtagJobId = hashtagDeal.jobId;
            item.hashtagScheduledAt = hashtagDeal.scheduledAt;
            // Queued takes precedence over duplicate, and anything else counts as failed.
            item.hashtagStatus = hashtagDeal.queued ? "queued" : hashtagDeal.duplicate ? "duplicate" : "failed";
            item.hashtagError = hashtagDeal.error;
            item.message = "상품 이미지와 함께 설정한 간격으로 예약했어요." + hashtagDeal.Note();
            // By this point the chat job and hashtag deal are already stored, so closing the
            // window only skips the editor update.
            if (IsDisposed) return;
            undoWriting = Current();
            contentMode.SelectedIndex = 2; format.SelectedIndex = 1; link.Text = issued.shortUrl;
            ApplyProduct(info); candidateChoices = new WritingCandidate[0]; ApplyWriting(composed);
            undoAppliedKey = TextKey(Current());
            // Recording this key lets the next batch skip the replace question for text the batch
            // itself applied.
            discoveryBatchAppliedKey = undoAppliedKey;
            PublishDiscord(true);
        }
    }
}
