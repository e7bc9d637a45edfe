/*
 * Runs the form's three long operations: rewriting part of a post, generating hashtags, and
 * hosting the local web studio. The two async editors share the same pattern. A non-null work
 * blocks a second call, and Busy(true) starts the run. Before applying a result, each one checks
 * work.Token again and re-reads Current(). Web messages reach OnWebMessage, and state goes
 * back through PublishWebState. That happens after every message and also on a 200 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sends one field and its selection to writing.Edit. It then splices the reply in with
        /// WritingService.Merge and applies it to a copy of the draft taken before the await.
        /// </summary>
        private async Task EditWriting(string operation)
        {
            // A running task leaves work set, so a second click returns here before any state
            // changes.
            if (work != null) return;
            if (DealPost.Applies(Current()))
            {
                status.Text = "간단 상품 게시글은 본문을 직접 수정하거나 정보 수정 후 다시 만들어 주세요.";
                return;
            }
            var original = Current();
            var box = TargetBox();
            // The clone gets the live text of the target box, so that SelectionStart and
            // SelectionLength point into the same text that is sent.
            var edited = WritingService.Clone(original);
            if (box == body) edited.body = body.Text;
            else if (box == conversation) edited.conversationReply = conversation.Text;
            else edited.title = recommendedTitle.Text;
            var request = new EditRequest
            {
                draft = edited,
                target = box == body ? "body" : box == conversation ? "conversationReply" : "title",
                operation = operation,
                start = box.SelectionStart,
                length = box.SelectionLength
            };
            // A failed check returns before Busy(true), so no busy state is left behind.
            try { WritingService.CheckRequest(request); }
            catch (Exception ex) { status.Text = ex.Message; return; }
            Busy(true);
            EnsureWritingContext();
            status.Text = operation == "breaks" ? "내용을 유지하며 줄바꿈을 늘리는 중… (AI 사용 없음)" : "선택한 부분을 수정하는 중… (Codex 사용량이 소모돼요)";
            try
            {
                var result = await writing.Edit(request, work.Token);
                work.Token.ThrowIfCancellationRequested();
                // The draft or its context may have changed during the await. If so, merging would
                // use stale offsets, so the result is dropped.
                if (ContextKey(original) != ContextKey(Current()) || TextKey(original) != TextKey(Current())) throw new Exception("수정 중 원문이 바뀌어 결과를 적용하지 않았어요.");
                var merged = WritingService.Merge(request, result).Replace("\r\n", "\n");
                // The base is the original draft, not the edited copy, so the other two fields
                // keep their stored values.
                var updated = WritingService.Clone(original);
                if (request.target == "body")
                {
                    updated.body = merged;
                    // Adding line breaks keeps the wording, so only other body edits mark the
                    // existing hashtags as needing a refresh.
                    if (operation != "breaks" && !string.IsNullOrWhiteSpace(updated.hashtags)) updated.hashtagsNeedRefresh = true;
                }
                else if (request.target == "title") updated.title = merged;
                else updated.conversationReply = merged;
                // The undo snapshot and the key of the applied text are kept together. The key
                // shows whether the current text is still the one this edit produced.
                undoWriting = original;
                ApplyWriting(updated);
                undoAppliedKey = TextKey(Current());
                status.Text = (request.length > 0 ? "선택한 부분만" : "선택한 칸만") + " 수정했어요. 다른 칸은 유지했어요.";
            }
            catch (OperationCanceledException) { status.Text = "수정을 중단했어요. 기존 글은 유지돼요."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { if (!IsDisposed) Busy(false); }
        }

        /// <summary>
        /// The post type is taken from the snapshot made before the call, and it decides where the
        /// tags go.
        /// </summary>
        private async Task GenerateHashtags()
        {
            if (work != null) return;
            var source = Current();
            Busy(true);
            EnsureWritingContext();
            status.Text = "AI가 본문·상품에 맞는 해시태그를 작성하는 중… (Codex 사용량이 소모돼요)";
            try
            {
                var tags = await HashtagSuggestions.GenerateAsync(source, work.Token);
                work.Token.ThrowIfCancellationRequested();
                if (!IsDisposed)
                {
                    if (DealPost.Applies(source))
                    {
                        // The draft is read again after the await, so edits made while the tags
                        // were being generated are kept.
                        var deal = Current();
                        // The footer is separated before the tags are stored on the deal draft,
                        // because those tags stay apart from the body.
                        DealFooter.Separate(deal);
                        deal.hashtags = tags;
                        deal.hashtagsNeedRefresh = false;
                        ApplyWriting(deal);
                    }
                    else hashtags.Text = tags;
                    tagsNeedRefresh = false;
                    UpdateHashtagHint();
                    status.Text = DealPost.Applies(source) ? "별도 탭의 해시태그를 바꿨어요. 본문에는 추가하지 않아요." : "AI 해시태그를 생성했어요. 수정·복사·저장할 수 있어요.";
                }
            }
            catch (OperationCanceledException) { status.Text = "태그 생성을 중단했어요. 기존 태그는 유지돼요."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { if (!IsDisposed) Busy(false); }
        }

        private async Task StartWebStudio()
        {
            try
            {
                var appRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                // Without web/index.html next to the executable, the fallback view is shown
                // instead of a blank page.
                if (!File.Exists(Path.Combine(appRoot, "index.html"))) throw new IOException("압축파일을 폴더째 풀어 실행해 주세요. web 폴더가 필요해요.");
                webStudio = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = StudioTheme.Canvas };
                Controls.Add(webStudio);
                webStudio.BringToFront();
                // The browser profile lives under the app's data folder, so WebView2 state stays
                // with the app.
                var profile = Path.Combine(Logic.DataDir, "webview-profile");
                var environment = await CoreWebView2Environment.CreateAsync(null, profile);
                if (IsDisposed) return;
                await webStudio.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                var core = webStudio.CoreWebView2;
                // These settings turn off host objects, dev tools, context menus, the status bar,
                // error pages and zoom.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                // With Deny, only documents from the mapped host can load files from the web
                // folder.
                core.SetVirtualHostNameToFolderMapping(Logic.SiteHost, appRoot, CoreWebView2HostResourceAccessKind.Deny);
                // Every navigation except the exact studio address is cancelled, so the view
                // cannot leave the studio page.
                core.NavigationStarting += (_, e) => { if (!string.Equals(e.Uri, StudioUrl, StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
                core.NewWindowRequested += (_, e) => e.Handled = true;
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                core.DownloadStarting += (_, e) => e.Cancel = true;
                core.WebMessageReceived += async (_, e) =>
                {
                    // Messages from any other page are ignored, and messages over 150000
                    // characters fail before JSON parsing.
                    if (e.Source != StudioUrl) return;
                    // Return web state even if a local operation fails; otherwise the UI can wait forever after a bad command.
                    try { if (e.WebMessageAsJson.Length > 150000) throw new ArgumentException("입력이 너무 길어요."); await OnWebMessage(Logic.Json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson)); }
                    catch (Exception ex) { status.Text = "요청을 처리하지 못했어요: " + ex.Message; }
                    finally { PublishWebState(true); }
                };
                core.NavigationCompleted += (_, e) => {
                    if (!e.IsSuccess)
                    {
                        // A cancelled load is not an error when the view is already on the studio
                        // address.
                        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && core.Source == StudioUrl) return;
                        ShowWebFallback("화면을 불러오지 못했어요: " + e.WebErrorStatus);
                        return;
                    }
                    webReady = true; webLoading.Visible = false; PublishWebState(true);
                };
                core.Navigate(StudioUrl);
                // The timer publishes state every 200 ms. It catches changes that don't come from
                // a web message.
                webPulse = new Timer { Interval = 200 }; webPulse.Tick += (_, __) => PublishWebState(false); webPulse.Start();
            }
            catch (Exception ex) { if (!IsDisposed) ShowWebFallback(ex.Message); }
        }
    }
}
