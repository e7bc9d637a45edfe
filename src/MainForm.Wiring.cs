/*
 * Builds the main editing window and wires its control events so that user edits mark the draft
 * dirty, discard generated writing state and refresh counters. The loading flag suppresses those
 * side effects while the form is filled programmatically. The constructor stores the injected
 * delegates, then registers handlers in a fixed order, and several controls get more than one
 * handler, so a single change can update layout, mark tags stale and reset writing state together.
 * Current snapshots every field into a Draft and blanks product fields in empathy mode. Copy
 * enforces per-box length limits before writing to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ThreadsWriter;

public partial class MainForm : Form
{
    public MainForm(Func<CancellationToken, Task<AccountStatus>> check, Action<string> imageOpener,
        Func<string, CancellationToken, Task<ProductImage>> downloader, Func<ProductImage, string, string> choosePath,
        IWritingService writingService, Func<WritingCandidate[], bool, WritingCandidate?> picker)
    {
        writing = writingService;
        chooseCandidate = picker;
        checkConnection = check;
        openImage = imageOpener;
        downloadImage = downloader;
        // A null choosePath falls back to ChooseImageDestination; the other delegates are stored
        // without null checks.
        chooseImagePath = choosePath ?? ChooseImageDestination;
        // Runs before any handler is attached, so control setup done here raises none of the
        // events registered below.
        InitializeWorkspace();
        body.TextChanged += (_, _) =>
        {
            // CRLF becomes LF before remapping, so bodyStyle positions match the LF-only body that
            // Current stores; "a\r\nb" is four characters in the box but three after the replace.
            var text = body.Text.Replace("\r\n", "\n");
            bodyStyle = RichBody.Remap(bodyStyle, text);
        };
        category.SelectedIndexChanged += (_, _) =>
        {
            // The ingredients box is enabled only while no work is running and the category text
            // equals the one fixed value compared here.
            ingredients.Enabled = work is null && category.Text == CategoryWriting.FridgeCategory;
            if (!loading) { dirty = true; ClearWritingState(); }
        };
        ingredients.TextChanged += (_, _) => { if (!loading) { dirty = true; ClearWritingState(); } };
        // Title visibility and counters update even while loading, because the body limit switches
        // between 500 and 6000 with the format.
        format.SelectedIndexChanged += (_, _) => { UpdateTitleVisibility(); Counts(); if (!loading) dirty = true; };
        tone.SelectedIndexChanged += (_, _) => { if (!loading) dirty = true; };
        contentMode.SelectedIndexChanged += (_, _) =>
        {
            if (!loading)
            {
                // Index 1 is empathy mode and index 2 is deal mode. Deal mode forces format index
                // 1, which raises the format handlers and lifts the body limit to 6000.
                var empathy = contentMode.SelectedIndex == 1;
                if (contentMode.SelectedIndex == 2) format.SelectedIndex = 1;
                hashtags.Clear();
                // Empathy and deal modes keep no link reply. Otherwise the reply is rebuilt from
                // Current only when Logic.Link returns non-null, and any exception leaves it
                // empty.
                if (empathy || contentMode.SelectedIndex == 2) reply.Clear();
                else
                {
                    try
                    {
                        reply.Text = Logic.Link(link.Text) is null ? "" : Logic.Reply(Current());
                    }
                    catch
                    {
                        reply.Clear();
                    }
                }
                dirty = true;
                ClearWritingState();
            }
            // Runs even while loading, so a restored draft shows the panels for its mode.
            UpdateModeUI();
        };
        empathyTopic.TextChanged += (_, _) => { if (!loading) { dirty = true; ClearWritingState(); } };
        // These four boxes feed Counts, so their labels refresh on every change, programmatic ones
        // included.
        foreach (var box in new[] { body, reply, conversation, hashtags })
            box.TextChanged += (_, _) => { Counts(); if (!loading) dirty = true; };
        foreach (var box in new[] { link, product, facts, recommendedTitle })
            box.TextChanged += (_, _) => { if (!loading) dirty = true; };
        // These extra handlers add the writing-state reset and run after the handlers subscribed
        // earlier to the same events.
        facts.TextChanged += (_, _) => { if (!loading) ClearWritingState(); };
        format.SelectedIndexChanged += (_, _) => { if (!loading) ClearWritingState(); };
        tone.SelectedIndexChanged += (_, _) => { if (!loading) ClearWritingState(); };
        product.TextChanged += (_, _) =>
        {
            // A new product name drops the image address and kind.
            if (!loading) { ClearWritingState(); imageAddress.Clear(); imageKind = ""; }
        };
        link.TextChanged += (_, _) =>
        {
            // If Logic.Link normalises the text into a different URI, the box is rewritten and the
            // handler returns. Setting Text re-enters this handler, which now sees an equal link
            // and falls through to clearing. A null or failing result throws, is swallowed, and
            // clearing proceeds directly.
            if (loading) return;
            try
            {
                var cleaned = Logic.Link(link.Text).AbsoluteUri;
                if (cleaned != link.Text) { link.Text = cleaned; link.SelectionStart = link.Text.Length; status.Text = "공유 문구에서 상품 링크만 가져왔어요."; return; }
            }
            catch { }
            // Any other link change discards everything derived from the previous link: commerce
            // status, source, image, product fields, generated text and deal prices.
            ClearWritingState();
            commerceStatus = "";
            commerceCheckedAt = "";
            source = ""; sourceLink = ""; imageAddress.Clear(); imageKind = "";
            // Each Clear raises that box's own handlers, so dirty, counters and tag staleness
            // update as side effects.
            product.Clear(); facts.Clear(); recommendedTitle.Clear(); body.Clear(); conversation.Clear(); hashtags.Clear(); reply.Text = "";
            foreach (var deal in DealBoxes())
                deal.Clear();
        };
        foreach (var deal in DealBoxes()) deal.TextChanged += (_, _) => { if (!loading) { dirty = true; ClearWritingState(); } };
        imageAddress.TextChanged += (_, _) => imagePreview.SetUrl(imageAddress.Text);
        // The account is checked once the window is shown.
        Shown += async (_, _) => await CheckAccount(true);
        // Closing hides to the tray, or asks about unsaved changes and stops running work first.
        FormClosing += OnMainFormClosing;
        // Inputs that shape the post call MarkTagsStale, while a direct edit of the hashtag box
        // resets tagsNeedRefresh and updates the hint.
        foreach (var box in new[] { body, product, facts, empathyTopic, ingredients })
            box.TextChanged += (_, _) => MarkTagsStale();
        category.SelectedIndexChanged += (_, _) => MarkTagsStale();
        hashtags.TextChanged += (_, _) => { tagsNeedRefresh = false; UpdateHashtagHint(); };
        dealNotice.TextChanged += (_, _) => { if (!loading) dirty = true; };
        SetupUnitPricing();
        // Runs once at the end so the labels show starting lengths before any edit.
        Counts();
    }
    /// <summary>
    /// Factory for flat white 140 by 40 buttons that use their text as the accessible name; callers
    /// may resize the result, as Editor does for its copy button.
    /// </summary>
    Button Button(string text, EventHandler action) => new StudioButton
    {
        Font = new Font("맑은 고딕", 10), Text = text, Width = 140, Height = 40,
        FlatStyle = FlatStyle.Flat, BackColor = Color.White,
        Margin = new Padding(0, 4, 8, 4), Cursor = Cursors.Hand, AccessibleName = text
    }.With(b => { b.FlatAppearance.BorderColor = StudioTheme.Border; b.Click += action; });
    /// <summary>
    /// Returns early while titlePanel is null. Only format index 1 shows the title row, at 48
    /// pixels tall or collapsed to 0. The format tools expand only when the title is visible and
    /// the form is at least 820 pixels tall.
    /// </summary>
    void UpdateTitleVisibility()
    {
        if (titlePanel is null) return;
        var visible = format.SelectedIndex == 1;
        titlePanel.Visible = visible;
        titleRow.Height = visible ? 48 : 0;
        formatExpanded = visible && Height >= 820;
        RefreshFormatTools();
    }
    void UpdateModeUI()
    {
        // Does nothing until the mode list has at least two items.
        if (contentMode is null || contentMode.Items.Count < 2) return;
        var empathy = contentMode.SelectedIndex == 1;
        var deal = contentMode.SelectedIndex == 2;
        if (dealFieldsPanel is not null)
        {
            dealFieldsPanel.Visible = deal;
            // Row 10 holds the deal fields, and its 256 pixels are added to the 804 base, giving
            // 1060 in deal mode.
            productFieldsLayout.RowStyles[10].Height = deal ? 256 : 0;
            productFieldsLayout.Height = 804 + (deal ? 256 : 0);
        }
        if (productTab is not null) productTab.Enabled = !empathy;
        if (inputTabs is not null) inputTabs.SelectedTab = empathy ? settingsTab : productTab;
        if (settingsFields is not null)
        {
            // Empathy mode opens row 2 for the topic field and grows the panel from 372 to 442, a
            // difference that equals the 70-pixel row.
            settingsFields.RowStyles[2].Height = empathy ? 70 : 0;
            settingsFields.Height = empathy ? 442 : 372;
            if (empathyTopicField is not null) empathyTopicField.Visible = empathy;
        }
        if (settingsHint is not null) settingsHint.Text = empathy
            ? "링크 없이 일상 장면과 감정을 담아요.\n소재를 적거나 비워 두면 새 주제를 골라요."
            : "모든 분류에서 제품 종류에 맞는 팁을 써요.\n타이머 → 시간 나누기 / 계란 → 계란 활용";
        if (generate is not null) generate.Text = deal ? "간단 게시글 만들기" : empathy ? "공감글 + 댓글 2개 생성" : "본문 + 댓글 2개 생성";
        // Work-starting controls stay disabled while work is non-null, so switching mode during a
        // run does not re-enable them.
        if (batchButton is not null) { batchButton.Visible = !deal; batchButton.Enabled = !deal && work is null; }
        if (batchButton is not null) batchButton.Text = empathy ? "공감글 후보 3개 생성" : "본문 후보 3개 생성";
        if (editTarget is not null) editTarget.Enabled = !deal && work is null;
        if (editButtons is not null) foreach (var b in editButtons) b.Enabled = !deal && work is null;
        // The fifth edit button is relabelled per mode only when at least five buttons exist.
        if (editButtons is not null && editButtons.Count > 4) editButtons[4].Text = empathy ? "겹치는 말 줄이기" : "상품명 줄이기";
        if (commentsHint is not null) commentsHint.Text = deal ? "간단 게시글은 본문에 링크와 고지를 포함해요. 댓글은 만들지 않아요."
            : empathy
                ? "두 댓글 모두 제품 링크 없이 작성돼요.\n첫 댓글은 공감 한마디, 둘째 댓글은 가볍게 답할 질문이에요."
                : "댓글 1은 링크와 고지, 댓글 2는 독자와 나눌 이야기예요.\n각 댓글의 복사 버튼으로 따로 가져갈 수 있어요.";
        if (replyTitle is not null) replyTitle.Text = empathy ? "댓글 1 · 공감 한마디" : "댓글 1 · 제휴 링크와 수수료 고지";
        if (reply is not null) reply.AccessibleName = empathy ? "댓글 1 · 공감 한마디" : "댓글 1 · 제휴 링크와 수수료 고지";
        if (editTarget is not null && writingToolTip is not null) writingToolTip.SetToolTip(editTarget,
            empathy ? "수정할 칸을 선택하세요. 댓글 1·2 모두 제휴 링크 없이 관리해요." : "수정할 칸을 선택하세요. 그 칸에서 문장을 드래그해 두면 선택한 부분만 바꿔요. 댓글 1의 제휴 고지는 보존해요.");
        if (lookup is not null) lookup.Enabled = !empathy && work is null;
        // Visibility follows the mode at once, but Enabled is left untouched while work is
        // running.
        if (imageSave is not null) { imageSave.Visible = !empathy; if (work is null) imageSave.Enabled = !empathy; }
        if (footer is not null) footer.ColumnStyles[1].Width = empathy ? 0 : 174;
    }
    /// <summary>
    /// Row 0 holds the title, the count label and a copy button; row 1 holds the box spanning all
    /// three columns. Copying the body sends BodyFormatting.Plain output with a limit of 6000 in
    /// format index 1 and 500 otherwise, while every other box copies raw text under 500.
    /// </summary>
    Control Editor(string title, TextBox box, Label count)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 3, Padding = new Padding(0, 0, 0, 10)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        panel.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("맑은 고딕", 10, FontStyle.Bold), Padding = new Padding(0, 4, 0, 0) }, 0, 0);
        count.Dock = DockStyle.Fill; count.TextAlign = ContentAlignment.MiddleRight;
        panel.Controls.Add(count, 1, 0);
        panel.Controls.Add(Button("복사", (_, _) => Copy(box == body ? BodyFormatting.Plain(box.Text) : box.Text, box == body ? format.SelectedIndex == 1 ? 6000 : 500 : 500))
            .With(b => { b.Width = 75; b.Height = 25; b.Margin = new Padding(10, 0, 0, 0); }), 2, 0);
        box.Multiline = true;
        box.ScrollBars = ScrollBars.Vertical; box.AcceptsReturn = true; box.Dock = DockStyle.Fill;
        box.Font = new Font("맑은 고딕", 12); box.AccessibleName = title;
        var surface = InputSurface(box, true);
        panel.Controls.Add(surface, 0, 1);
        panel.SetColumnSpan(surface, 3);
        return panel;
    }
    /// <summary>
    /// Index 0 is the body, limited to 6000 in format index 1; every other case uses 500. The tag
    /// count matches a # not preceded by a non-space, followed by characters that are neither
    /// whitespace nor #, so "#a #b" gives 2 and "x#a" gives 0. Lengths here include CR characters,
    /// so a 501-character box with one line break shows red yet passes Copy at 500.
    /// </summary>
    void Counts()
    {
        var boxes = new[] { body, reply, conversation, hashtags };
        var labels = new[] { bodyCount, replyCount, conversationCount, hashtagCount };
        for (var i = 0; i < boxes.Length; i++)
        {
            var limit = i == 0 && format.SelectedIndex == 1 ? 6000 : 500;
            labels[i].Text = i == 3
                ? Regex.Matches(boxes[i].Text, @"(?<!\S)#[^\s#]+").Count + "개 · " + boxes[i].Text.Length + " / 500"
                : boxes[i].Text.Length + " / " + limit;
            labels[i].ForeColor = boxes[i].Text.Length > limit ? Color.Firebrick : Color.DimGray;
        }
    }
    /// <summary>
    /// Empty text only sets a status message. The limit is checked on LF-normalised text, but the
    /// clipboard receives the original. SetDataObject keeps the data after exit and retries 10
    /// times at 50 ms intervals; an ExternalException after that is reported in the status bar.
    /// </summary>
    void Copy(string text, int limit)
    {
        if (text.Length == 0) { status.Text = "복사할 내용이 없어요."; return; }
        if (text.Replace("\r\n", "\n").Length > limit) { MessageBox.Show(limit + "자 이하로 줄인 뒤 복사해 주세요."); return; }
        try
        {
            Clipboard.SetDataObject(text, true, 10, 50);
            status.Text = "클립보드에 복사했어요.";
        }
        catch (ExternalException)
        {
            status.Text = "클립보드를 사용할 수 없어요. 잠시 후 복사를 다시 눌러 주세요.";
        }
    }
    /// <summary>
    /// Mode index 2 maps to deal, 1 to empathy, anything else to product; format 1 maps to blog,
    /// tone 1 to polite. Empathy mode blanks link, product, facts, category, ingredients, source
    /// and image. Source keeps the fetched value only while the trimmed link still equals
    /// sourceLink. Facts and category are kept untrimmed, multi-line texts are LF-normalised, and
    /// topic is always empty.
    /// </summary>
    Draft Current() => new()
    {
        dealNotice = dealNotice.Text.Replace("\r\n", "\n"),
        commerceStatus = commerceStatus, commerceCheckedAt = commerceCheckedAt,
        bodyStyle = bodyStyle, candidates = candidateChoices,
        regularPrice = regularPrice.Text.Trim(), salePrice = salePrice.Text.Trim(), discountRate = discountRate.Text.Trim(),
        unitPrice = unitPrice.Text.Trim(), unitPriceSource = unitPriceSource,
        shippingInfo = shippingInfo.Text.Trim(), dealNote = dealNote.Text.Trim(),
        contentMode = contentMode.SelectedIndex == 2 ? "deal" : contentMode.SelectedIndex == 1 ? "empathy" : "product",
        empathyTopic = empathyTopic.Text.Trim(),
        hashtags = hashtags.Text.Trim(),
        hashtagsNeedRefresh = tagsNeedRefresh,
        hashtagLimit = (int)hashtagTarget.Value,
        link = contentMode.SelectedIndex == 1 ? "" : link.Text.Trim(),
        product = contentMode.SelectedIndex == 1 ? "" : product.Text.Trim(),
        facts = contentMode.SelectedIndex == 1 ? "" : facts.Text,
        category = contentMode.SelectedIndex == 1 ? "" : category.Text,
        topic = "",
        ingredients = contentMode.SelectedIndex == 1 ? "" : ingredients.Text.Trim(),
        title = recommendedTitle.Text.Trim(),
        body = body.Text.Replace("\r\n", "\n"),
        linkReply = reply.Text.Replace("\r\n", "\n"),
        conversationReply = conversation.Text.Replace("\r\n", "\n"),
        source = contentMode.SelectedIndex == 1 ? "" : (sourceLink == link.Text.Trim() ? source : "직접 입력"),
        format = format.SelectedIndex == 1 ? "blog" : "short",
        tone = tone.SelectedIndex == 1 ? "polite" : "casual",
        imageUrl = contentMode.SelectedIndex == 1 ? "" : imageAddress.Text,
        imageSourceType = contentMode.SelectedIndex == 1 ? "" : imageKind
    };
    /// <summary>
    /// Resets the connection label to its pending text and colour; loginButton is restyled only
    /// when present.
    /// </summary>
    void ConnectionChecking()
    {
        connectionState.Text = "● ChatGPT(Codex CLI) 연동 확인 중…";
        connectionState.ForeColor = Color.DimGray;
        if (loginButton is not null)
        {
            loginButton.Text = "ChatGPT 확인 중";
            loginButton.BackColor = Color.White;
            loginButton.ForeColor = SystemColors.ControlText;
        }
    }
    Label status = new(), bodyCount = new(), replyCount = new(), conversationCount = new(), connectionState = new(), commentsHint = new(), replyTitle = new();
    string source = "", sourceLink = "", imageKind = "";
    /// <summary>
    /// Starts as an empty array, so Current never passes null candidates.
    /// </summary>
    WritingCandidate[] candidateChoices = new WritingCandidate[0];
    string undoAppliedKey = "";
    List<Button> editButtons = new();
    List<Button> formattingButtons = new();
    Color ink = StudioTheme.Ink, accent = StudioTheme.Accent;
    TextBox hashtags = new();
    /// <summary>
    /// Accepts 5 to 30 and starts at 15; Current passes the value to the draft as an int
    /// hashtagLimit.
    /// </summary>
    NumericUpDown hashtagTarget = new NumericUpDown { Minimum = 5, Maximum = 30, Value = 15, Width = 60, AccessibleName = "추천 태그 개수" };
    Label hashtagCount = new();
    string webLastState = "";
    TextBox regularPrice = new(), salePrice = new(), discountRate = new(), unitPrice = new();
    TextBox shippingInfo = new(), dealNote = new();
    /// <summary>
    /// These delegates default to static methods; reassigning a field changes what the form calls
    /// for that operation.
    /// </summary>
    Func<Draft, CancellationToken, Task<string>> dealTagFetch = HashtagSuggestions.GenerateAsync;
    Func<string, CancellationToken, Task<ProductInfo>> plannerFetch = Logic.FetchWithBrowser;
    Func<string, CancellationToken, Task<ProductInfo>> productFetch = Logic.FetchWithBrowser;
    string commerceStatus = "", commerceCheckedAt = "";
    Func<string, CancellationToken, Task<TossPopularPage>> tossPopularFetch = TossShareLinkApi.Popular;
    Func<CancellationToken, Task<TossCategory[]>> tossCategoriesFetch = TossShareLinkApi.Categories;
    Func<string, string, CancellationToken, Task<TossPopularPage>> tossCategoryFetch = TossShareLinkApi.CategoryPopular;
    Func<string, string, CancellationToken, Task<TossPopularItem>> tossVisibleResolve = TossShareLinkApi.ResolveVisibleProduct;
    Func<string, CancellationToken, Task<TossIssuedLink>> tossLinkIssue = TossShareLinkApi.Issue;
    Func<TossIssuedLink, bool> tossOwnLinkCheck = TossShareLinkApi.IsCurrentLink;
    Func<string, CancellationToken, Task<ProductImage>> tossImageDownload = ProductImages.DownloadAsync;
    Dictionary<string, TossPopularItem> tossItems = new();
    Dictionary<string, TossIssuedLink> tossLinks = new();
    string unitPriceSource = "", telegramLastState = "", telegramUiError = "";
    string discordLastState = "", discordUiError = "", discordProfile = "main";
    /// <summary>
    /// Holds the default notice text, capped at 2000 characters, and Current copies it with CRLF
    /// replaced by LF.
    /// </summary>
    TextBox dealNotice = new() { Multiline = true, MaxLength = 2000, Text = "✅ 초특가 인기 핫딜은\n\n빠르게 품절되거나 가격이 올라갈 수 있으니\n\n참고 부탁드려요 🙏" };
    bool trayNotifications = true;
    bool naverPreviewLink = true;
    string naverLastState = "";
    string coupangBrowserAccount = "", coupangBrowserLastLink = "";
    /// <summary>
    /// Builds a new CoupangBrowserGateway for each run, so no gateway instance is reused across
    /// calls.
    /// </summary>
    Func<string, string, bool, CancellationToken, Task<CoupangBrowserResult>> coupangBrowserRun =
        (url, account, ctb, ct) => new CoupangBrowserGateway().Run(url, account, ctb, ct);
    Action<string> coupangBrowserSaveAccount = account => CoupangBrowserStore.Save(account);
    string discoveryBatchAccount = "";
    string discoveryBatchAppliedKey = "";
}
