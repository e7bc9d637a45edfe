/*
 * Builds the main window in one pass. It lays out a header with account buttons, connection status
 * and publishing-site shortcuts, a left card with product and settings tabs and the generate
 * controls, a right card with an editing toolbar and body, comment and hashtag tabs, and a footer
 * with status, progress and save and copy buttons. Many controls used here, such as link, product,
 * status and reply, are created outside this method, so this code only configures them, places
 * them and wires their handlers. The handlers call LookupProduct, Generate, SaveDraft and
 * similar methods. Layout is suspended for the whole build and resumed once at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;

namespace ThreadsWriter {
  public partial class MainForm : Form {
    private void InitializeWorkspace() {
      // Every Controls.Add below would otherwise trigger its own layout pass, so layout is paused
      // until ResumeLayout(true) at the end of the method.
      SuspendLayout();
      Text = "꿀팁 글공방 v1.76 · Threads Writer"; Font = new Font("맑은 고딕", 10);
      AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterScreen;
      MinimumSize = new Size(1080, 720); Size = new Size(1440, 960);
      // The 1440x960 default is clamped to the working area of the screen the form is on. For
      // example, a 1366x728 working area gives 1366x728. WinForms still raises any size below
      // MinimumSize to 1080x720.
      Rectangle area = Screen.FromControl(this).WorkingArea;
      Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
      BackColor = StudioTheme.Canvas; ForeColor = ink;
      // Gives a fixed 84 px header and a fixed 88 px footer, and lets the body row take all
      // remaining height.
      TableLayoutPanel page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 12), ColumnCount = 1, RowCount = 3, AccessibleName = "글공방 작업 화면" };
      page.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
      page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      page.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
      Controls.Add(page);
      TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      // The 462 px right column holds the account button row on top and the status label with the
      // address-settings button below.
      header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 462));
      header.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
      header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      header.Controls.Add(new Label { Text = "글공방  /  Writing Studio", Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 22, FontStyle.Bold), ForeColor = ink }, 0, 0);
      // Both setup buttons call the same ShowAccountSetup method. Only the flag differs: true for
      // login, false for install guidance.
      loginButton = Button("ChatGPT 로그인", delegate { ShowAccountSetup(true); }); loginButton.Width = 166;
      installButton = Button("Codex 설치 안내", delegate { ShowAccountSetup(false); }); installButton.Width = 146;
      accountButton = Button("계정 확인", async delegate { await CheckAccount(); }); accountButton.Width = 114;
      header.Controls.Add(ButtonRow(loginButton, installButton, accountButton), 1, 0);
      connectionState.Dock = DockStyle.Fill; connectionState.AccessibleName = "ChatGPT 연동 상태"; connectionState.AutoEllipsis = true; connectionState.TextAlign = ContentAlignment.MiddleRight; connectionState.Font = new Font("맑은 고딕", 9);
      // The settings must be loaded before the site buttons are built further down, because each
      // button takes its URL from these settings.
      siteLinkSettings = SiteLinkSettingsStore.Load();
      TableLayoutPanel rightArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
      rightArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      rightArea.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
      rightArea.Controls.Add(connectionState, 0, 0);
      Button editSiteLinks = Button("주소 설정", delegate { ConfigureSiteLinks(); }); editSiteLinks.Width = 92; editSiteLinks.Height = 26; editSiteLinks.Margin = new Padding(4, 0, 0, 0); editSiteLinks.AccessibleName = "게시 사이트 주소 설정"; editSiteLinks.AccessibleDescription = "네이버 블로그, 티스토리, Threads 바로가기 주소를 설정합니다.";
      rightArea.Controls.Add(editSiteLinks, 1, 0);
      header.Controls.Add(rightArea, 1, 1);
      // Runs only after connectionState has been styled and placed, so the label it works with is
      // already part of the header.
      ConnectionChecking();
      FlowLayoutPanel siteLinkPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0, 1, 0, 0) };
      siteLinkPanel.Controls.Add(new Label { Text = "게시할 곳", AutoSize = false, Width = 72, Height = 27, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(91, 111, 120), Margin = new Padding(0) });
      // The order of the array is Naver blog, Tistory, then Threads, at 110, 88 and 76 px wide.
      // The same array is added to the panel and kept in a field.
      siteLinkButtons = new Button[] { SiteButton("네이버 블로그", 110, siteLinkSettings.NaverUrl), SiteButton("티스토리", 88, siteLinkSettings.TistoryUrl), SiteButton("Threads", 76, siteLinkSettings.ThreadsUrl) };
      siteLinkPanel.Controls.AddRange(siteLinkButtons);
      header.Controls.Add(siteLinkPanel, 0, 1);
      page.Controls.Add(header, 0, 0);
      TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
      cards.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
      cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      page.Controls.Add(cards, 0, 1);
      StudioPanel inputCard = new StudioPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16), Margin = new Padding(0, 0, 20, 0) };
      cards.Controls.Add(inputCard, 0, 0);
      TableLayoutPanel input = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) }; input.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); input.RowStyles.Add(new RowStyle(SizeType.Absolute, 114));
      inputCard.Controls.Add(input);
      inputTabs = new StudioTabs { Dock = DockStyle.Fill, AccessibleName = "입력 설정 탭", Padding = new Point(14, 8) };
      productTab = new TabPage("상품 정보") { BackColor = Color.White }; settingsTab = new TabPage("글 설정") { BackColor = Color.White };
      inputTabs.TabPages.Add(productTab); inputTabs.TabPages.Add(settingsTab);
      input.Controls.Add(inputTabs, 0, 0);
      Panel productScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0), AccessibleName = "상품 정보 영역" }; productTab.Controls.Add(productScroll);
      // The fixed height equals the sum of the row heights set below:
      // 64+72+50+72+72+72+108+162+72+60+0 = 804. Because the table is docked to the top at that
      // height, productScroll shows a scrollbar whenever the tab is shorter than 804 px.
      TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 804, ColumnCount = 1, RowCount = 11, Padding = new Padding(0, 0, 8, 0), Margin = new Padding(0) }; productScroll.Controls.Add(fields);
      // Stored in a field so the product table can still be reached after this method returns.
      productFieldsLayout = fields;
      // Row indices 0 to 10 here match the row arguments of the Controls.Add calls that follow.
      // The last row starts at height 0 and holds the hidden deal panel.
      int[] rows = { 64, 72, 50, 72, 72, 72, 108, 162, 72, 60, 0 }; for (int i = 0; i < rows.Length; i++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, rows[i]));
      fields.Controls.Add(Section("어떤 상품을 소개할까요?", "링크를 붙여넣으면 정보를 가져와요"), 0, 0);
      link.AccessibleName = "상품 제휴 링크"; fields.Controls.Add(Field("쿠팡파트너스 / 토스쇼핑 링크", link, 60), 0, 1);
      lookup = Button("상품 정보 불러오기", async delegate { await LookupProduct(); }); lookup.Width = 178; lookup.Height = 36; lookup.Margin = new Padding(0, 0, 8, 8);
      Button tossSettingsButton = Button("토스 API 설정", delegate { ConfigureTossApi(); }); tossSettingsButton.Width = 128; tossSettingsButton.Height = 36; tossSettingsButton.Margin = new Padding(0, 0, 0, 8);
      tossSettingsButton.AccessibleName = "토스 쉐어링크 API 설정";
      tossSettingsButton.AccessibleDescription = "승인된 토스 쉐어링크 API 키를 이 Windows 계정에 암호화 저장하고 연결을 테스트합니다.";
      FlowLayoutPanel lookupButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
      lookupButtons.Controls.Add(lookup); lookupButtons.Controls.Add(tossSettingsButton); fields.Controls.Add(lookupButtons, 0, 2);
      product.AccessibleName = "상품명"; fields.Controls.Add(Field("상품명", product, 60), 0, 3);
      // Setting SelectedIndex to 0 requires Logic.Categories to contain at least one item. With an
      // empty list this assignment throws.
      category.AccessibleName = "상품 분류"; category.DropDownStyle = ComboBoxStyle.DropDownList; category.Items.AddRange(Logic.Categories); category.SelectedIndex=0; fields.Controls.Add(Field("상품 분류", category, 60), 0, 4);
      // The optional-ingredients box starts disabled. Its 300-character limit applies once it is
      // enabled.
      ingredients.AccessibleName="남은 재료"; ingredients.MaxLength=300; ingredients.Enabled=false; fields.Controls.Add(Field("추가 재료 · 제외 조건 (선택)", ingredients, 60), 0,5);
      facts.AccessibleName = "확인한 특징"; facts.Multiline = true; facts.ScrollBars = ScrollBars.Vertical; fields.Controls.Add(Field("특징 · 사용 상황 (선택)", facts, 108), 0, 6);
      imagePreview = new ProductPreview(downloadImage); imagePreview.Margin = new Padding(0, 0, 0, 10); fields.Controls.Add(imagePreview, 0, 7);
      imageAddress.AccessibleName = "상품 이미지 URL"; imageAddress.ReadOnly = true; fields.Controls.Add(Field("원본 이미지 주소", imageAddress, 60), 0, 8);
      Button openImageButton = Button("이미지 열기", delegate {
        // Whatever goes wrong while building the start info or opening the address is caught and
        // shown in the status label, so the click handler never throws.
        try { openImage(Logic.ImageStartInfo(imageAddress.Text).FileName); status.Text = "상품 이미지 주소를 브라우저에서 열었어요."; } catch (Exception ex) { status.Text = ex.Message; }
      }); openImageButton.Width = 122;
      // The save button is built here but placed in the footer further down. The hint label beside
      // the open button points the user there.
      imageSave = Button("이미지 PC에 저장", async delegate { await SaveProductImage(); });
      imageSave.AccessibleName = "이미지 저장"; imageSave.AccessibleDescription = "불러온 원본 상품 이미지를 저장하며, 마지막으로 저장한 폴더를 기억합니다."; imageSave.Width = 160; imageSave.BackColor = StudioTheme.Soft; imageSave.ForeColor = accent; imageSave.FlatAppearance.BorderColor = accent; imageSave.Font = new Font("맑은 고딕", 9, FontStyle.Bold);
      TableLayoutPanel imageButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
      imageButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
      imageButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      openImageButton.Dock = DockStyle.Fill; openImageButton.Margin = new Padding(0, 4, 4, 4); imageButtons.Controls.Add(openImageButton, 0, 0);
      imageButtons.Controls.Add(new Label {
        Text = "저장은 창 하단의 ‘이미지 PC에 저장’ 버튼을 눌러 주세요.", Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(91, 111, 120), Font = new Font("맑은 고딕", 8),
        TextAlign = ContentAlignment.MiddleLeft
      }, 1, 0);
      fields.Controls.Add(imageButtons, 0, 9);
      // The deal panel sits in the 0-height row 10 and starts hidden, so it takes no space until
      // something changes that row.
      dealFieldsPanel = CreateDealFields(); fields.Controls.Add(dealFieldsPanel, 0,10); dealFieldsPanel.Visible=false;
      Panel settingsScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; settingsTab.Controls.Add(settingsScroll);
      // Here too the height matches the row sum, 64+76+0+76+76+80 = 372. Row 2 has height 0 and
      // holds the empathy-topic field.
      settingsFields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 372, ColumnCount = 1, RowCount = 6, Padding = new Padding(0, 0, 8, 0) }; settingsScroll.Controls.Add(settingsFields);
      foreach (int h in new int[] { 64, 76, 0, 76, 76, 80 }) settingsFields.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
      settingsFields.Controls.Add(Section("나에게 맞는 글 설정", "작성 유형과 글 길이·말투를 골라 주세요"), 0, 0);
      // Selecting index 0 starts in the affiliate-tip mode, the first of the three item texts.
      contentMode.AccessibleName = "작성 유형"; contentMode.DropDownStyle = ComboBoxStyle.DropDownList; contentMode.Items.AddRange(new object[] { "상품 꿀팁 + 제휴 링크", "링크 없는 공감글", "간단 상품 게시글" }); contentMode.SelectedIndex = 0; settingsFields.Controls.Add(Field("작성 유형", contentMode, 60), 0, 1);
      empathyTopic.AccessibleName = "공감글 소재"; empathyTopic.MaxLength = 500; empathyTopicField = Field("공감글 소재 (선택)", empathyTopic, 70); settingsFields.Controls.Add(empathyTopicField, 0, 2);
      format.AccessibleName = "글 길이"; format.DropDownStyle = ComboBoxStyle.DropDownList; format.Items.AddRange(new object[] { "단문 · Threads", "장문 · 네이버 블로그/티스토리" }); format.SelectedIndex = 0;
      formatField = Field("글 길이", format, 60);
      settingsFields.Controls.Add(formatField, 0, 3);
      tone.AccessibleName = "말투"; tone.DropDownStyle = ComboBoxStyle.DropDownList; tone.Items.AddRange(new object[] { "반말", "존댓말" }); tone.SelectedIndex = 0;
      toneField = Field("말투", tone, 60);
      settingsFields.Controls.Add(toneField, 0, 4);
      settingsHint = new Label { Text = "모든 분류에서 제품 종류에 맞는 팁을 써요.\n타이머 → 시간 나누기 / 계란 → 계란 활용", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(97, 112, 122), Font = new Font("맑은 고딕", 9) };
      settingsFields.Controls.Add(settingsHint,0,5);
      // Cancel forwards to work.Cancel() only when a task object exists. The button starts
      // disabled until generation begins.
      generate = Button("본문 + 댓글 2개 생성", async delegate { await Generate(); }); cancel = Button("중단", delegate { if (work != null) work.Cancel(); }); cancel.Enabled = false;
      // The drafts folder is created first so that Explorer is never given a missing path. The
      // path is passed through Logic.Quote so that spaces in it survive as one argument.
      Button folder = Button("저장 폴더", delegate { Directory.CreateDirectory(Path.Combine(Logic.DataDir, "drafts")); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", Logic.Quote(Path.Combine(Logic.DataDir, "drafts"))) { UseShellExecute=true }); });
      // The cast and GetControlFromPosition(0,1) assume that WithWritingTools returns a
      // TableLayoutPanel whose second row holds the toolbar. A WinForms control has only one
      // parent, so adding generate, cancel, the toolbar and folder to other containers later moves
      // them out of this wrapper. The wrapper is disposed only at the very end, after those moves.
      FlowLayoutPanel actions = ButtonRow(generate, cancel, new Panel(), folder); Control writingTools = WithWritingTools(actions); Control toolbar = ((TableLayoutPanel)writingTools).GetControlFromPosition(0,1);
      TableLayoutPanel buttonPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount=2, RowCount=2, Margin=new Padding(0), Padding=new Padding(0,10,0,0) };
      // The fixed 65 px column holds the cancel button, and generate takes the rest of the width.
      buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); buttonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,65));
      buttonPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); buttonPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
      generate.Dock = DockStyle.Fill; generate.Margin = new Padding(0, 0, 6, 6); Primary(generate);
      cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(0, 0, 0, 6);
      buttonPanel.Controls.Add(generate,0,0);buttonPanel.Controls.Add(cancel,1,0);
      batchButton.Dock = DockStyle.Fill; batchButton.Margin = new Padding(0,0,0,4);
      // The batch button fills row 1 and spans both columns, so it is as wide as generate and
      // cancel together.
      buttonPanel.Controls.Add(batchButton,0,1); buttonPanel.SetColumnSpan(batchButton,2);
      input.Controls.Add(buttonPanel, 0, 1);
      StudioPanel outputCard = new StudioPanel { Dock = DockStyle.Fill, Padding = new Padding(12), Margin = new Padding(0) };
      cards.Controls.Add(outputCard, 1, 0);
      // The output area has three rows: a 44 px heading, an 86 px toolbar row, and the editing
      // tabs filling the rest.
      TableLayoutPanel output = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0), ColumnCount=1, RowCount=3, Margin=new Padding(0) }; output.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); output.RowStyles.Add(new RowStyle(SizeType.Absolute, 86)); output.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      outputCard.Controls.Add(output);
      TableLayoutPanel resultHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
      resultHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      resultHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
      resultHeader.Controls.Add(Section("오늘의 글, 여기서 완성해요", "본문 · 댓글 · 해시태그를 한곳에서"), 0, 0);
      compareButton.Width = 140; resultHeader.Controls.Add(compareButton, 1, 0);
      output.Controls.Add(resultHeader, 0, 0);
      // Buttons are only ever widened, never narrowed. For example, a 100 px button whose text
      // measures 120 px becomes 144 px (text width plus 24).
      foreach (Control control in toolbar.Controls) { control.Margin = new Padding(0, 2, 6, 2); if (control is Button) { control.Height = 34; control.Width = Math.Max(control.Width, TextRenderer.MeasureText(control.Text, control.Font).Width + 24); } }
      ((FlowLayoutPanel)toolbar).WrapContents = true; toolbar.BackColor = StudioTheme.Canvas; toolbar.Padding = new Padding(10, 6, 4, 4);
      toolbar.Margin = new Padding(0, 4, 0, 8);
      output.Controls.Add(toolbar, 0, 1);
      // Receives the toolbar after wrapping is turned on, together with the 86 px row style that
      // holds it.
      FitToolbar((FlowLayoutPanel)toolbar, output.RowStyles[1]);
      writingPages = new StudioTabs{ Dock = DockStyle.Fill, AccessibleName = "글 편집 탭", Padding = new Point(18, 8) }; var textPage = new TabPage("본문 / 제목") { BackColor = Color.White, Padding = new Padding(8) }; var replyPage = new TabPage("댓글 2개") { BackColor = Color.White, Padding = new Padding(8) };
      writingPages.TabPages.Add(textPage); writingPages.TabPages.Add(replyPage);
      writingPages.TabPages.Add(CreateHashtagPage());
      output.Controls.Add(writingPages, 0, 2);
      TableLayoutPanel bodyPanel = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0)};
      // The title row starts at height 0, which hides the recommended-title line. It is kept in a
      // field so its height can be changed later.
      titleRow = new RowStyle(SizeType.Absolute,0);
      bodyPanel.RowStyles.Add(titleRow); bodyPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      textPage.Controls.Add(bodyPanel);
      titlePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = new Padding(0) };
      titlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82)); titlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); titlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
      titlePanel.Controls.Add(new Label { Text = "추천 제목", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
      recommendedTitle.Dock = DockStyle.Fill; recommendedTitle.MaxLength = 100; recommendedTitle.AccessibleName = "추천 제목"; titlePanel.Controls.Add(recommendedTitle, 1, 0);
      // The copy limit of 100 matches the MaxLength of 100 on recommendedTitle.
      Button copyTitle = Button("제목 복사", delegate { Copy(recommendedTitle.Text, 100); }); copyTitle.Width = 90; titlePanel.Controls.Add(copyTitle, 2, 0);
      bodyPanel.Controls.Add(titlePanel, 0, 0);
      // UpdateTitleVisibility runs only after both titlePanel and the body editor are in
      // bodyPanel, so every control it may touch already exists.
      bodyPanel.Controls.Add(BodyEditor(), 0, 1); UpdateTitleVisibility();
      // Below a 44 px hint, the two comment editors split the remaining height 55 to 45.
      TableLayoutPanel comments = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount=1, RowCount=3 }; comments.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); comments.RowStyles.Add(new RowStyle(SizeType.Percent,55)); comments.RowStyles.Add(new RowStyle(SizeType.Percent,45));
      commentsHint = new Label { Text = "댓글 1은 링크와 고지, 댓글 2는 독자와 나눌 이야기예요.\n각 댓글의 복사 버튼으로 따로 가져갈 수 있어요.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(97, 112, 122), Font = new Font("맑은 고딕", 9) };
      comments.Controls.Add(commentsHint, 0, 0);
      comments.Controls.Add(Editor("댓글 1 · 제휴 링크와 수수료 고지", reply, replyCount),0,1); comments.Controls.Add(Editor("댓글 2 · 소통", conversation, conversationCount),0,2);
      // Controls[1] is the first Editor panel because commentsHint was added first as Controls[0].
      // Changing the add order above would make this cast pick the wrong control.
      replyPage.Controls.Add(comments); replyTitle = (Label)((TableLayoutPanel)comments.Controls[1]).GetControlFromPosition(0,0);
      // editTarget index 2 maps to the comments tab (1), and every other index maps to the body
      // tab (0).
      editTarget.SelectedIndexChanged += delegate { writingPages.SelectedIndex = (editTarget.SelectedIndex == 2 ? 1 : 0); };
      // The two handlers keep editTarget and the tabs in step. Choosing the comments tab selects
      // index 2. Returning to the body tab while index 2 is selected resets it to 0. The hashtag
      // tab leaves editTarget unchanged. The echo event from the other handler sets a value that
      // is already current, so the exchange stops after one round. The busy state is then
      // reapplied for the newly shown tab.
      writingPages.SelectedIndexChanged += delegate { if (writingPages.SelectedIndex == 1) editTarget.SelectedIndex = 2; else if (writingPages.SelectedIndex == 0 && editTarget.SelectedIndex == 2) editTarget.SelectedIndex = 0; WritingBusy(work != null); };
      footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount=2, Margin = new Padding(0), Padding = new Padding(0, 10, 0, 0) };
      // The footer has three columns: 270 px for open and folder, 174 px for image save, and the
      // rest for copy-all and save.
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 174)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      footer.RowStyles.Add(new RowStyle(SizeType.Absolute,28)); footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));
      status.Dock = DockStyle.Fill; status.Font = new Font("맑은 고딕", 9); status.AutoEllipsis = true; status.Text = "왼쪽에 상품 링크를 넣어 시작해 보세요.";
      TableLayoutPanel statusRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
      statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
      statusRow.Controls.Add(status, 0, 0);
      activity = new ProgressBar { Dock = DockStyle.Fill, Height = 4, Margin = new Padding(12, 10, 0, 10), Visible = false, MarqueeAnimationSpeed = 25, AccessibleName = "작업 진행 상태" };
      // The status row spans all three footer columns in row 0, giving status text the full width
      // and the 120 px progress bar the right edge.
      statusRow.Controls.Add(activity, 1, 0); footer.Controls.Add(statusRow, 0, 0); footer.SetColumnSpan(statusRow, 3);
      open = Button("저장한 글 열기", delegate { OpenDraft(); });
      open.AccessibleName = "불러오기"; open.Width = 145; folder.Width = 110;
      footer.Controls.Add(ButtonRow(open,folder),0,1);
      // Docking fills the 174 px middle column, so the button's own width set earlier has no
      // effect here.
      imageSave.Dock = DockStyle.Fill; imageSave.Margin = new Padding(0, 2, 8, 2); footer.Controls.Add(imageSave, 1, 1);
      save = Button("글 저장", delegate { SaveDraft(); }); save.AccessibleName="저장"; save.Width = 135; save.AccessibleDescription = "Ctrl+S로 현재 글을 저장합니다.";
      Button copyAll = Button("본문 + 댓글 전체 복사", delegate { CopyAll(); }); copyAll.Width=220; Primary(copyAll); copyAll.AccessibleDescription = "Ctrl+Shift+C로 전체 내용을 복사합니다.";
      footer.Controls.Add(ButtonRow(copyAll, save), 2, 1); page.Controls.Add(footer, 0, 2);
      accountButton.Width = 114;
      // The emptied wrapper is disposed only after its useful children have been moved elsewhere.
      // UpdateModeUI runs once every mode-dependent control exists, and ResumeLayout(true)
      // performs the single deferred layout pass.
      writingTools.Dispose(); UpdateModeUI(); ResumeLayout(true);
    }


  }
}
