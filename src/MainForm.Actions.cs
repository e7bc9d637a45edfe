/*
 * These MainForm handlers run the form's long actions: saving a product image, fetching product
 * details, generating a post, drafting three candidates and checking the chat account. Each calls
 * Busy(true) before its first await and reads work.Token only after that call, so the token comes
 * from the busy state. Each calls Busy(false) in finally unless the form was disposed meanwhile.
 * Errors and cancellations end as a message in status, or a message box in Generate, and are not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        async Task SaveProductImage()
        {
            // A non-null work means another action is running, so this returns at once and only
            // one action runs at a time.
            if (work != null) return;
            string url;
            // The address is checked before Busy(true), so a bad address only shows the error and
            // never toggles the busy state.
            try { url = ProductImages.CheckedUrl(imageAddress.Text); }
            catch (Exception error) { status.Text = error.Message; return; }
            Busy(true);
            status.Text = "상품 이미지를 내려받는 중…";
            try
            {
                // An image already held by the preview is reused; the download runs only when
                // Cached returns null.
                ProductImage image = imagePreview.Cached(url) ?? await downloadImage(url, work.Token);
                // Stops here if cancelled during the download, before the save dialog opens.
                work.Token.ThrowIfCancellationRequested();
                string file = chooseImagePath(image, product.Text);
                // An empty path means the user closed the dialog; finally still clears the busy
                // state.
                if (string.IsNullOrEmpty(file)) { status.Text = "이미지 저장을 취소했어요."; return; }
                await ProductImages.SaveAsync(image, file, work.Token);
                // The file is already written here; if the location is not remembered, the save
                // still counts as done and only a note is added.
                bool remembered = ImageSaveLocation.RememberSuccessfulSave(file);
                status.Text = "이미지 저장 완료: " + Path.GetFileName(file) + (remembered ? "" : " · 최근 저장 위치를 기억하지 못했어요.");
            }
            catch (OperationCanceledException) { status.Text = "이미지 저장을 중단했어요."; }
            catch (Exception error) { status.Text = error.Message; }
            finally { if (!IsDisposed) Busy(false); }
        }
        async Task LookupProduct()
        {
            if (contentMode.SelectedIndex == 1) { status.Text = "공감글 모드에서는 상품 정보를 조회하지 않아요."; return; }
            Busy(true);
            status.Text = "상품 정보를 확인하는 중…";
            try
            {
                ProductInfo info = await productFetch(link.Text, work.Token);
                // The form may have closed during the await, so its controls are left alone.
                if (IsDisposed) return;
                ApplyProduct(info);
                status.Text = "상품 정보를 불러왔어요. " + info.CommerceStatus;
            }
            catch (OperationCanceledException) { status.Text = "조회 중단"; }
            catch (Exception error) { status.Text = error.Message; }
            finally { if (!IsDisposed) Busy(false); }
        }
        async Task Generate()
        {
            if (work != null) return;
            RefreshUnitPricing();
            // Posts that DealPost accepts skip the AI path and its overwrite prompt entirely.
            if (DealPost.Applies(Current())) { await GenerateDealPost(); return; }
            if (dirty)
            {
                if (body.Text.Length > 0 && MessageBox.Show("현재 글을 새로 생성한 글로 바꿀까요? 먼저 저장할 수 있어요.", "다시 생성", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            }
            // Set only by the account error; the setup screen opens after finally has cleared the
            // busy state.
            bool connectionShown = false;
            Busy(true);
            try
            {
                bool empathy = contentMode.SelectedIndex == 1;
                // For product posts the link is passed to Logic.Link first, and details are
                // fetched only when the product name is blank.
                if (!empathy) { Logic.Link(link.Text); if (product.Text.Trim() == "") { status.Text = "상품 정보를 확인하는 중…"; ProductInfo info = await productFetch(link.Text, work.Token); ApplyProduct(info); } }
                status.Text = "ChatGPT 연결을 확인하는 중…";
                // A not-ready account throws AccountRequiredException, so no text is requested
                // without a signed-in account.
                ConnectionChecking(); AccountStatus account = await checkConnection(work.Token); ShowConnection(account); if (!account.Ready) throw new AccountRequiredException(account.Message);
                Draft d = Current();
                status.Text = "현재 ChatGPT 계정으로 글을 작성하는 중…";
                Dictionary<string, string> r = await Logic.Generate(d, work.Token);
                if (IsDisposed) return;
                recommendedTitle.Text = r["title"].Trim(); bodyStyle = null;
                body.Text = r["body"].Trim().Replace("\n", "\r\n");
                bodyStyle = AutoBodyFormatting.FromAnswer(body.Text.Replace("\r\n", "\n"), r, Logic.IsBlog(d));
                conversation.Text = r["conversationReply"].Trim();
                // Empathy posts use the reply from the answer; product posts build the reply
                // locally from the draft.
                reply.Text = (empathy ? r["linkReply"] : Logic.Reply(d)).Replace("\n", "\r\n");
                hashtags.Text = r["hashtags"];
                tagsNeedRefresh = false;
                UpdateHashtagHint();
                dirty = true; status.Text = "완료! 본문과 AI 강조를 확인해 주세요. 서식은 직접 수정할 수 있어요.";
            }
            catch (AccountRequiredException error)
            {
                connectionShown = true;
                ShowConnection(new AccountStatus { Kind = AccountKind.Error });
                status.Text = error.Message;
            }
            catch (OperationCanceledException) { status.Text = "생성을 중단했어요. 기존 내용은 유지돼요."; if (connectionState.Text.Contains("확인 중")) ShowConnection(new AccountStatus { Kind = AccountKind.Error }); }
            catch (Exception error) { status.Text = "생성하지 못했어요."; MessageBox.Show(error.Message, "생성 확인", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { if (!IsDisposed) Busy(false); }
            if (connectionShown && !IsDisposed) ShowAccountSetup(false);
        }
        async Task GenerateCandidates()
        {
            if (work != null) return;
            if (DealPost.Applies(Current())) { status.Text = "간단 상품 게시글은 후보 없이 입력한 정보로 만들어요."; return; }
            // Snapshot of the inputs taken before the await, so later edits can be detected.
            Draft candidateContext = Current();
            Busy(true);
            EnsureWritingContext();
            status.Text = (Logic.IsEmpathy(candidateContext) ? "관찰형·감정형·질문형" : "공감형·질문형·꿀팁형") + " 후보 3개를 작성하는 중… (Codex 사용량이 소모돼요)";
            bool generated = false;
            try
            {
                if (!Logic.IsEmpathy(candidateContext)) { Logic.Link(candidateContext.link); if (string.IsNullOrWhiteSpace(candidateContext.product)) throw new Exception("상품 정보부터 불러오거나 상품명을 입력해 주세요."); }
                WritingCandidate[] values = await writing.Candidates(candidateContext, work.Token);
                work.Token.ThrowIfCancellationRequested();
                // If the context or text changed while waiting, the candidates are dropped instead
                // of overwriting the user's edits.
                if (ContextKey(candidateContext) != ContextKey(Current()) || TextKey(candidateContext) != TextKey(Current())) throw new Exception("작성 중 내용이 바뀌어 자동 적용하지 않았어요. 다시 요청해 주세요.");
                // Exactly three candidates are required; null or any other count is reported and
                // nothing is stored.
                if (values == null || values.Length != 3) throw new Exception("후보 3개를 확인하지 못했어요.");
                candidateChoices = values;
                dirty = true;
                generated = true;
            }
            catch (OperationCanceledException) { status.Text = "후보 생성을 중단했어요. 기존 글과 후보는 유지돼요."; }
            catch (Exception error) { status.Text = error.Message; }
            finally { if (!IsDisposed) Busy(false); }
            // The picker opens only after the busy state is cleared, and not while the form is
            // waiting to close.
            if (generated && !IsDisposed && !closePending) PickCandidate();
        }
        async Task CheckAccount(bool startup = false)
        {
            if (work != null) return;
            // The connection display switches to checking before the await, and every failure path
            // below resets it to the error state. The start-up check keeps a status line written
            // while it ran (the --update-result line).
            string shown = status.Text; Action<string> say = text => { if (!startup || status.Text == shown) status.Text = text; };
            Busy(true); ConnectionChecking();
            try { AccountStatus account = await checkConnection(work.Token); if (IsDisposed) return; ShowConnection(account); say(account.Message); }
            catch (OperationCanceledException) { ShowConnection(new AccountStatus { Kind = AccountKind.Error }); say("계정 확인을 중단했어요."); }
            catch (Exception error) { ShowConnection(new AccountStatus { Kind = AccountKind.Error }); say(error.Message); }
            finally { if (!IsDisposed) Busy(false); }
        }
    }
}
