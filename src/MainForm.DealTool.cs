/*
 * Async handlers on MainForm that drive the deal-post tool. Each sets the busy state, awaits a
 * fetch or generator with the shared work.Token, checks for cancellation again, then sends a
 * message to the web view through WebPost and updates the status label. Generate builds the post
 * body, fills hashtags only when they are missing or stale, applies the result with an undo
 * snapshot, and then registers the deal. The popular-product methods page results into the shared
 * tossItems cache by id, and RegisterTossItem refreshes that cache before issuing a link.
 * Cancellation keeps earlier content, while planner validation errors are left for the caller.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        private async Task GenerateDealPost()
        {
            // Set only after DealPost.Build succeeds, so the finally block clears only a busy
            // state this method actually set.
            bool busy = false;
            try
            {
                RefreshUnitPricing();
                Draft t = Current();
                var built = DealPost.Build(t);
                Busy(true);
                busy = true;
                // Changes go to a clone, so the visible draft t stays untouched until ApplyWriting
                // and can be kept as the undo snapshot.
                var x = WritingService.Clone(t);
                x.title = built["title"];
                x.body = built["body"];
                x.unitPrice = built["unitPrice"];
                x.unitPriceSource = built["unitPriceSource"];
                x.linkReply = "";
                x.conversationReply = "";
                // Existing hashtags are kept unless they are empty or flagged for refresh, so the
                // model call for tags happens only when needed.
                if (string.IsNullOrWhiteSpace(x.hashtags) || x.hashtagsNeedRefresh)
                {
                    EnsureWritingContext();
                    status.Text = "상품에 맞는 해시태그를 작성하는 중… (태그만 Codex 사용)";
                    // The check after the await turns a cancel that arrives during the fetch into
                    // the OperationCanceledException branch, so nothing is applied.
                    x.hashtags = await dealTagFetch(x, work.Token); work.Token.ThrowIfCancellationRequested();
                }
                x.body = DealFooter.MainText(x.body);
                x.hashtagsNeedRefresh = false;
                x.bodyStyle = DealPost.Format(x, x.body);
                // undoWriting holds the draft from before generation, and undoAppliedKey records
                // the text key of the draft just applied.
                undoWriting = t;
                ApplyWriting(x);
                undoAppliedKey = TextKey(Current());
                // Only the writing state is released here; the overall Busy flag stays set until
                // the finally block, after registration finishes.
                WritingBusy(false);
                // Current() is read after ApplyWriting, so registration sees the new body and
                // hashtags.
                var reg = await RegisterHashtagDealAsync(Current(), null, "", "", work.Token);
                status.Text = "본문을 만들었어요. 품절 안내와 해시태그는 ‘안내·해시태그’ 탭에서 따로 복사하세요." + reg.Note();
            }
            catch (OperationCanceledException) { status.Text = "생성을 중단했어요. 기존 내용은 유지돼요."; }
            catch (Exception ex) { status.Text = "게시글을 만들지 못했어요: " + ex.Message; }
            finally { if (busy && !IsDisposed) Busy(false); }
        }

        private async Task LoadPlannerProduct(string link)
        {
            // The link is normalized before Busy(true), so a bad link throws without touching the
            // busy state.
            string productUrl = Logic.Link(link).AbsoluteUri;
            Busy(true);
            EnsureWritingContext();
            status.Text = "기획 도구의 공통 상품 정보를 불러오는 중…";
            try
            {
                var detail = await plannerFetch(productUrl, work.Token);
                work.Token.ThrowIfCancellationRequested();
                // This exception is not caught here and reaches the caller; nothing is posted, so
                // earlier planner data stays, and finally still clears busy.
                if (string.IsNullOrWhiteSpace(detail.Name)) throw new ArgumentException("상품명을 확인하지 못했어요. 기존 정보는 유지했어요.");
                // retrievedAt uses the round-trip "o" format, which keeps the local offset.
                WebPost(new {
                    kind = "plannerProduct",
                    product = new {
                        link = productUrl,
                        product = detail.Name,
                        facts = detail.Description,
                        price = ProductCommerce.Summary(detail),
                        productSource = detail.Source,
                        retrievedDescription = detail.Description,
                        retrievedAt = DateTimeOffset.Now.ToString("o"),
                        imageUrl = detail.ImageUrl
                    }
                });
                status.Text = "상품 정보를 7개 기획 도구에 연결했어요. " + detail.CommerceStatus;
            }
            catch (OperationCanceledException)
            {
                status.Text = "상품 조회를 중단했어요. 이전 정보는 유지했어요.";
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        private async Task GeneratePlan(string input)
        {
            // Input is parsed and validated before Busy(true), so invalid input throws without a
            // busy toggle.
            var q = Logic.Json.Deserialize<PlannerInput>(input);
            string error = ThreadsPlanner.InputError(q);
            if (error != "") throw new ArgumentException(error);
            q.link = Logic.Link(q.link).AbsoluteUri;
            Busy(true);
            EnsureWritingContext();
            status.Text = "Threads 기획 도구 작성 중… 현재 모델의 Codex 사용량이 소모돼요.";
            try
            {
                var result = await ThreadsPlanner.Generate(q, work.Token); work.Token.ThrowIfCancellationRequested();
                // plannerDocument is replaced only on success, so a cancel leaves the previous
                // result in place.
                plannerDocument = new PlannerDocument { input = q, result = result, createdAt = DateTimeOffset.Now.ToString("o") };
                WebPost(new { kind = "plannerResult", document = plannerDocument });
                status.Text = "기획 결과를 만들었어요. 기존 본문은 유지했어요. 내용을 확인하고 복사·저장하세요.";
            }
            catch (OperationCanceledException)
            {
                status.Text = "기획 생성을 중단했어요. 이전 결과는 유지했어요.";
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        private async Task FetchTossCategories()
        {
            Busy(true);
            try
            {
                var categories = await tossCategoriesFetch(work.Token);
                work.Token.ThrowIfCancellationRequested();
                WebPost(new { kind = "tossCategories", categories });
                status.Text = "토스 카테고리를 불러왔어요.";
            }
            catch (OperationCanceledException) { status.Text = "카테고리 조회를 중단했어요."; }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                WebPost(new { kind = "tossError", message = ex.Message });
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        private async Task FetchTossPopular(string cursor)
        {
            Busy(true);
            status.Text = "토스 인기상품을 불러오는 중…";
            try
            {
                var page = await tossPopularFetch(cursor, work.Token);
                work.Token.ThrowIfCancellationRequested();
                // An empty cursor marks the first page and clears the cache; a non-empty cursor
                // appends. Items are keyed by id, so a repeated id overwrites the earlier entry.
                // The append flag tells the web view which case applies.
                if (string.IsNullOrEmpty(cursor)) tossItems.Clear();
                foreach (var x in page.items) { x.checkedAt = page.checkedAt; tossItems[x.id] = x; }
                WebPost(new { kind = "tossPopular", page, append = !string.IsNullOrEmpty(cursor) });
                status.Text = "인기상품을 불러왔어요. 순위는 토스 API의 시간 단위 집계 기준이에요.";
            }
            catch (OperationCanceledException) { status.Text = "인기상품 조회를 중단했어요."; }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                WebPost(new { kind = "tossError", message = ex.Message });
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        private async Task FetchCategoryPopular(string category, string cursor)
        {
            Busy(true);
            try
            {
                var page = await tossCategoryFetch(category, cursor, work.Token);
                work.Token.ThrowIfCancellationRequested();
                // Same paging rule as the overall list: the first page resets tossItems and later
                // pages add to it.
                if (string.IsNullOrEmpty(cursor)) tossItems.Clear();
                foreach (var x in page.items) { x.checkedAt = page.checkedAt; tossItems[x.id] = x; }
                WebPost(new { kind = "tossPopular", page, append = !string.IsNullOrEmpty(cursor) });
                status.Text = "카테고리 인기상품을 불러왔어요. 순위는 매일 오전 9시 갱신돼요.";
            }
            catch (OperationCanceledException) { status.Text = "카테고리 상품 조회를 중단했어요."; }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                WebPost(new { kind = "tossError", message = ex.Message });
            }
            finally { if (!IsDisposed) Busy(false); }
        }

        /// <summary>
        /// Busy is released in the finally block before IssueTossLink runs, so the link step runs
        /// outside this busy scope.
        /// </summary>
        private async Task RegisterTossItem(string id, string name)
        {
            Busy(true);
            TossPopularItem item = null;
            try
            {
                status.Text = "선택한 토스 상품과 옵션을 공식 API에서 확인하는 중…";
                item = await tossVisibleResolve(id, name, work.Token); work.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) { status.Text = "상품 확인을 중단했어요."; }
            catch (Exception ex) { status.Text = "선택 상품 확인 실패: " + ex.Message; }
            finally { if (!IsDisposed) Busy(false); }
            // item stays null after a cancel or failure, so no link is issued.
            if (IsDisposed || item == null) return;
            // The cache entry is replaced with the resolved item, so IssueTossLink looks up the
            // checked version by id.
            tossItems[item.id] = item;
            await IssueTossLink(item.id);
        }
    }
}
