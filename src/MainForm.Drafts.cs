/*
 * The main window's shared work state and its document flows: the connection display and account
 * setup, the busy state, saving, loading and copying drafts, the image save dialog, the writing
 * tools with three-candidate choice and undo, and the body editor's format tools. The field `work`
 * holds the CancellationTokenSource of the running operation and doubles as the "something is
 * running" flag that every entry point checks. ContextKey and TextKey are keys of the document that
 * async flows compare after awaiting, so a result is dropped if the user changed the inputs
 * meanwhile. `loading` is raised around code-driven field updates, and `dirty` marks unsaved changes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ThreadsWriter {
  public partial class MainForm : Form {
    /// <summary>
    /// Maps an AccountStatus to the status label text, its colour and the login button's look.
    /// Ready takes priority over Kind. Otherwise Missing, SignedOut and ApiKey each get their own
    /// message, and any other kind gets the generic failure text. Only Error is shown in red; the
    /// other not-ready kinds use the brown warning colour.
    /// </summary>
    void ShowConnection(AccountStatus account) {
      string text = account.Ready ? "ChatGPT(Codex CLI) 연동 완료" : (account.Kind == AccountKind.Missing ? "Codex CLI 미설치 · 설치 안내를 눌러 주세요" : account.Kind == AccountKind.SignedOut ? "ChatGPT(Codex CLI) 로그인이 필요해요" : account.Kind == AccountKind.ApiKey ? "API 키 연결 상태 · ChatGPT 로그인이 필요해요" : "ChatGPT(Codex CLI) 연동 확인 실패 · 계정 확인을 눌러 주세요");
      connectionState.Text = "● " + text;
      connectionState.ForeColor = account.Ready ? Color.DarkGreen : (account.Kind == AccountKind.Error ? Color.Firebrick : Color.FromArgb(130, 70, 10));
      loginButton.Text = account.Ready ? "ChatGPT 연동 완료" : "ChatGPT 로그인";
      loginButton.BackColor = account.Ready ? Color.FromArgb(230,245,234) : Color.White;
      loginButton.ForeColor = account.Ready ? Color.DarkGreen : SystemColors.ControlText;
    }

    /// <summary>
    /// Switches the whole form between idle and working. true disables commands, makes the text
    /// fields read-only and enables Cancel. false disposes and clears `work`, re-enables the
    /// commands, refreshes the mode-dependent UI and then performs a close that was deferred while
    /// the operation ran.
    /// </summary>
    void Busy(bool value) {
      if(activity!=null){ activity.Visible=value; activity.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks; }
      hashtagTarget.Enabled=hashtagGenerate.Enabled=hashtagCopy.Enabled=!value;
      if(value){ work=new CancellationTokenSource(); WritingBusy(true); generate.Enabled=lookup.Enabled=open.Enabled=save.Enabled=loginButton.Enabled=installButton.Enabled=accountButton.Enabled=imageSave.Enabled=false; }
      // The ingredients box is editable only when idle, in the first content mode and with the
      // leftover-ingredients category selected.
      link.ReadOnly=product.ReadOnly=facts.ReadOnly=empathyTopic.ReadOnly=recommendedTitle.ReadOnly=body.ReadOnly=reply.ReadOnly=conversation.ReadOnly=hashtags.ReadOnly=value; category.Enabled=format.Enabled=tone.Enabled=contentMode.Enabled=!value; ingredients.Enabled=!value && contentMode.SelectedIndex==0 && category.Text=="냉장고에 남은 재료 활용"; cancel.Enabled=value;
      if(!value){ if(work!=null) work.Dispose(); work=null; generate.Enabled=open.Enabled=save.Enabled=loginButton.Enabled=installButton.Enabled=accountButton.Enabled=true; WritingBusy(false); UpdateModeUI(); if(closePending) Close(); }
    }

    /// <summary>
    /// Returns null when the user cancels the dialog, and the caller stops on that value.
    /// </summary>
    string ChooseImageDestination(ProductImage image,string name){ using(SaveFileDialog d=CreateImageSaveDialog(image,name)) return d.ShowDialog(this)==DialogResult.OK?d.FileName:null; }
    /// <summary>
    /// Filter and default extension come from the detected image type. For example, Extension
    /// ".png" gives the filter "PNG 이미지 (*.png)|*.png" and DefaultExt "png". The suggested file
    /// name is built from the product name and that same extension.
    /// </summary>
    public static SaveFileDialog CreateImageSaveDialog(ProductImage image,string name){ return new SaveFileDialog{Title="상품 이미지 저장", Filter=image.Extension.TrimStart('.').ToUpperInvariant()+" 이미지 (*"+image.Extension+")|*"+image.Extension, DefaultExt=image.Extension.TrimStart('.'), AddExtension=true, OverwritePrompt=true, RestoreDirectory=true, InitialDirectory=ImageSaveLocation.InitialDirectory(), FileName=ProductImages.FileName(name,image.Extension)}; }



    /// <summary>
    /// Does nothing while an operation runs. After the dialog closes, a missing LastStatus is shown
    /// as an error state.
    /// </summary>
    void ShowAccountSetup(bool startLogin){
      if(work!=null) return;
      using(AccountSetupForm setup=new AccountSetupForm(startLogin)){ setup.ShowDialog(this); if(IsDisposed) return;
        if(setup.LastStatus!=null){ ShowConnection(setup.LastStatus); status.Text=setup.LastStatus.Message; } else ShowConnection(new AccountStatus{Kind=AccountKind.Error});
      }
    }


    /// <summary>
    /// Validates the draft, then saves it as JSON or plain text in the drafts folder under the data
    /// directory.
    /// </summary>
    void SaveDraft() {
      try {
        Draft d=Current(); string error=Logic.Validate(d); if(error!="") throw new Exception(error);
        // Characters that file names forbid become "_". For example, the product "A/B:C" gives
        // "A_B_C". Empathy drafts are named after their topic instead of the product.
        Directory.CreateDirectory(Path.Combine(Logic.DataDir,"drafts")); string part=Logic.IsEmpathy(d)?d.empathyTopic:d.product; part=Regex.Replace(part??"","[\\\\/:*?\\\"<>|]","_");
        // The suggested name is a timestamp, a dash and at most the first 30 characters of the
        // cleaned name, followed by ".json".
        using(SaveFileDialog save=new SaveFileDialog{Filter="글공방 문서 (*.json)|*.json|텍스트 (*.txt)|*.txt",InitialDirectory=Path.Combine(Logic.DataDir,"drafts"),FileName=DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+part.Substring(0,Math.Min(30,part.Length))+".json"}) {
          if(save.ShowDialog()!=DialogResult.OK) return;
          // Filter 2 writes the readable text with a UTF-8 byte-order mark, and deal drafts also
          // get the footer block. Either branch is followed by clearing `dirty`.
          if(save.FilterIndex==2) File.WriteAllText(save.FileName,FullText(d)+(DealPost.Applies(d)?"\r\n\r\n[안내·해시태그]\r\n"+DealFooter.Text(d).Replace("\n","\r\n"):""),new UTF8Encoding(true));
          else Logic.Save(save.FileName,d); dirty=false; status.Text="저장했어요: "+Path.GetFileName(save.FileName);
        }
      } catch(Exception error){ MessageBox.Show(error.Message,"저장 확인"); }
    }

    /// <summary>
    /// Builds the clipboard and text-file form of a draft with CRLF line breaks. A deal draft is
    /// only its title and main text. Other drafts get a header of settings followed by the body and
    /// both replies.
    /// </summary>
    string FullText(Draft d) {
      if(DealPost.Applies(d)) return d.title+"\r\n\r\n"+DealFooter.MainText(d).Replace("\n","\r\n");
      StringBuilder text=new StringBuilder();
      if(Logic.IsEmpathy(d)) text.Append("작성 유형: 링크 없는 공감글\r\n공감 소재: ").Append(d.empathyTopic??"");
      else {
        text.Append("상품: ").Append(d.product).Append("\r\n분류: ").Append(d.category).Append("\r\n글 주제: ").Append(CategoryWriting.Topic(d));
        if(CategoryWriting.IsFridge(d)) text.Append("\r\n남은 재료: ").Append(d.ingredients);
        text.Append("\r\n이미지 URL: ").Append(d.imageUrl).Append("\r\n주제: 꿀팁 🍯");
      }
      // Labels the format as long or short and the tone as polite or casual. Any tone other than
      // "polite" is written as casual.
      text.Append("\r\n형식: ").Append(Logic.IsBlog(d)?"장문":"단문").Append(" / ").Append(d.tone=="polite"?"존댓말":"반말").Append("\r\n\r\n");
      if(Logic.IsBlog(d) && !string.IsNullOrWhiteSpace(d.title)) text.Append("[추천 제목]\r\n").Append(d.title).Append("\r\n\r\n");
      text.Append("[본문]\r\n").Append((d.body??"").Replace("\n","\r\n")).Append("\r\n\r\n[댓글 1]\r\n").Append((d.linkReply??"").Replace("\n","\r\n")).Append("\r\n\r\n[댓글 2]\r\n").Append((d.conversationReply??"").Replace("\n","\r\n"));
      if(!string.IsNullOrWhiteSpace(d.hashtags)) text.Append("\r\n\r\n[해시태그]\r\n").Append(d.hashtags.Replace("\n","\r\n"));
      return text.ToString();
    }

    /// <summary>
    /// Copies only a draft that passes validation, so an invalid draft never reaches the clipboard.
    /// </summary>
    void CopyAll() {
      try {
        Draft d=Current(); string error=Logic.Validate(d); if(error!="") throw new Exception(error);
        Clipboard.SetText(FullText(d)); status.Text=DealPost.Applies(d)?"제목과 간단 상품 게시글을 복사했어요.":"본문과 댓글 2개를 모두 복사했어요.";
      } catch(Exception error){ MessageBox.Show(error.Message); }
    }

    /// <summary>
    /// Asks before replacing unsaved changes. Files larger than 1 MiB (1048576 bytes) are refused
    /// before parsing.
    /// </summary>
    void OpenDraft() {
      if(dirty && MessageBox.Show("현재 내용을 바꾸고 저장한 글을 불러올까요?","불러오기",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
      using(OpenFileDialog dialog=new OpenFileDialog{Filter="글공방 문서 (*.json)|*.json"}){
        if(dialog.ShowDialog()!=DialogResult.OK) return;
        try { if(new FileInfo(dialog.FileName).Length>1048576) throw new Exception("문서가 너무 커요."); LoadFile(dialog.FileName); } catch(Exception error){ MessageBox.Show(error.Message); }
      }
    }

    /// <summary>
    /// Replaces the whole form with a saved draft. The version tag and the four text fields must be
    /// present. `recovering` skips link validation.
    /// </summary>
    public void LoadFile(string file,bool recovering=false){
      Draft d=Logic.Json.Deserialize<Draft>(File.ReadAllText(file,Encoding.UTF8)); if(d==null||d.version!="threads-writer-v1"||d.product==null||d.body==null||d.linkReply==null||d.conversationReply==null) throw new Exception("글공방 문서 형식이 아니에요.");
      // Older files without a mode are treated as product drafts.
      if(string.IsNullOrEmpty(d.contentMode)) d.contentMode="product";
      if(!recovering && !Logic.IsEmpathy(d)) Logic.Link(d.link);
      // A stored body style must reproduce the body exactly after CRLF is normalised to LF,
      // otherwise loading stops.
      if(d.bodyStyle!=null){ RichBody.Check(d.bodyStyle); if(RichBody.Text(d.bodyStyle)!=d.body.Replace("\r\n","\n")) throw new Exception("본문과 저장된 서식이 일치하지 않아요."); }
      DealFooter.Separate(d); loading=true;
      try {
      dealNotice.Text=d.dealNotice ?? "✅ 초특가 인기 핫딜은\n\n빠르게 품절되거나 가격이 올라갈 수 있으니\n\n참고 부탁드려요 🙏";
      // Maps the mode to its combo index: "deal" is 2, "empathy" is 1 and everything else is 0.
      contentMode.SelectedIndex=d.contentMode=="deal"?2:(d.contentMode=="empathy"?1:0);
      // unitPriceAuto is restored as true only when the saved source carries the calculated
      // prefix.
      commerceStatus=d.commerceStatus??""; commerceCheckedAt=d.commerceCheckedAt??""; regularPrice.Text=d.regularPrice??""; salePrice.Text=d.salePrice??""; discountRate.Text=d.discountRate??""; unitPrice.Text=d.unitPrice??""; unitPriceSource=d.unitPriceSource??""; unitPriceAuto=unitPriceSource.StartsWith(UnitPricing.Calculated); shippingInfo.Text=d.shippingInfo??""; dealNote.Text=d.dealNote??""; empathyTopic.Text=d.empathyTopic??"";
      // An unknown category gives IndexOf −1, which Math.Max turns into the first entry.
      link.Text=d.link??""; product.Text=d.product??""; facts.Text=d.facts??""; category.SelectedIndex=Math.Max(0,Array.IndexOf(Logic.Categories,CategoryWriting.IsFridge(d)?CategoryWriting.FridgeCategory:d.category)); ingredients.Text=d.ingredients??""; format.SelectedIndex=d.format=="blog"?1:0; tone.SelectedIndex=d.tone=="polite"?1:0;
      recommendedTitle.Text=d.title??""; body.Text=(d.body??"").Replace("\n","\r\n"); bodyStyle=d.bodyStyle; reply.Text=(d.linkReply??"").Replace("\n","\r\n"); conversation.Text=(d.conversationReply??"").Replace("\n","\r\n");
      // The hashtag target is clamped to 5–30, so 0 loads as 5 and 40 as 30.
      hashtags.Text=d.hashtags??""; hashtagTarget.Value=Math.Max(5,Math.Min(30,d.hashtagLimit)); tagsNeedRefresh=d.hashtagsNeedRefresh; UpdateHashtagHint();
      // Saved candidates are kept only when there are exactly three and each has a title, body and
      // conversation reply. The undo state is cleared.
      source=d.source??""; sourceLink=d.link??""; imageAddress.Text=Logic.ImageUrl(d.imageUrl??""); imageKind=d.imageSourceType??""; candidateChoices=d.candidates??new WritingCandidate[0]; if(candidateChoices.Length!=3||System.Linq.Enumerable.Any(candidateChoices,c=>c==null||c.body==null||c.title==null||c.conversationReply==null)) candidateChoices=new WritingCandidate[0]; undoWriting=null;
      WritingBusy(work!=null); UpdateModeUI();
      dirty=false; status.Text="저장한 글을 불러왔어요.";
      } finally { loading=false; }
    }

    /// <summary>
    /// Self-test of the form. It loads a file, appends text and checks that the body and `dirty`
    /// follow, copies and looks for the link's disclosure, saves and reloads a round-trip file in
    /// the application folder, and compares the key fields and the body counter.
    /// </summary>
    public void Diagnostics(string file) { LoadFile(file); if(Current().body.Length==0) throw new Exception("Form load failed"); string original=body.Text; body.AppendText("\r\n수정 확인"); if(!Current().body.EndsWith("수정 확인") || !dirty) throw new Exception("Editing failed"); body.Text=original; CopyAll(); if(!Clipboard.ContainsText() || !Clipboard.GetText().Contains(Logic.DisclosureFor(Current().link))) throw new Exception("Copy failed"); Draft before=Current(); string roundtrip=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui-roundtrip.json"); Logic.Save(roundtrip,before); LoadFile(roundtrip); if(Current().body!=before.body || Current().format!=before.format || Current().tone!=before.tone || Current().title!=before.title) throw new Exception("Form save load failed"); if(!bodyCount.Text.EndsWith(" / "+Logic.BodyLimit(before))) throw new Exception("Form body limit mismatch"); dirty=false; }

    /// <summary>
    /// Adds the candidate buttons to the action row and builds the edit-tool row below it. Control
    /// index 3 must already exist in `actions`.
    /// </summary>
    Control WithWritingTools(FlowLayoutPanel actions) {
      generate.Width=190; cancel.Width=60; accountButton.Width=100;
      actions.Controls[3].Width=100;
      batchButton=Button("본문 후보 3개 생성", async(o,e)=>await GenerateCandidates()); batchButton.Width=155;
      compareButton=Button("후보 비교·선택", (o,e)=>PickCandidate()); compareButton.Width=115;
      actions.Controls.Add(batchButton); actions.Controls.Add(compareButton);
      FlowLayoutPanel rewrite=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AccessibleName="글 수정 도구"};
      rewrite.Controls.Add(new Label{Text="수정 대상",AutoSize=true,Padding=new Padding(0,8,0,0)});
      editTarget=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=105,AccessibleName="수정 대상"}; editTarget.Items.AddRange(new object[]{"본문","추천 제목","댓글 2"}); editTarget.SelectedIndex=0; rewrite.Controls.Add(editTarget);
      string[] labels={"다시 쓰기","자연스럽게","짧게","줄바꿈 늘리기","상품명 줄이기"}; string[] operations={"rewrite","natural","shorter","breaks","lessProduct"}; int[] widths={85,95,60,110,110};
      // `operation` is copied inside the loop so each button's handler keeps its own operation.
      for(int i=0;i<labels.Length;i++){ string operation=operations[i]; Button button=Button(labels[i], async(o,e)=>await EditWriting(operation)); button.Width=widths[i]; rewrite.Controls.Add(button); editButtons.Add(button); }
      undoButton=Button("되돌리기", (o,e)=>UndoWriting()); undoButton.Width=85; rewrite.Controls.Add(undoButton);
      // The tooltip is kept in writingToolTip so Dispose can release it.
      ToolTip guide=new ToolTip(); writingToolTip=guide; guide.SetToolTip(editTarget,"수정할 칸을 선택하세요. 그 칸에서 문장을 드래그해 두면 선택한 부분만 바꿔요. 댓글 1은 제휴 고지를 보존해요.");
      foreach(Button button in editButtons) guide.SetToolTip(button,"선택 범위가 있으면 그 부분만, 없으면 선택한 칸 전체를 수정해요. 줄바꿈은 AI 없이 처리해요.");
      TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new Padding(0)}; panel.RowStyles.Add(new RowStyle(SizeType.Absolute,46f)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
      panel.Controls.Add(actions,0,0); panel.Controls.Add(rewrite,0,1); WritingBusy(false); return panel;
    }
    protected override void Dispose(bool disposing) { if(disposing && writingToolTip!=null) writingToolTip.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Installs a WinForms synchronization context when none is present, so awaits resume on the UI
    /// thread.
    /// </summary>
    void EnsureWritingContext() { if(!(SynchronizationContext.Current is WindowsFormsSynchronizationContext)) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
    /// <summary>
    /// Enables the writing tools for the current state. Candidate generation and field edits are
    /// off for deal drafts, and edits are also off on writing page 2. Compare needs three
    /// candidates, and undo needs a saved state.
    /// </summary>
    void WritingBusy(bool value) {
      if(batchButton==null) return;
      bool bodyEdit=!value && !DealPost.Applies(Current()) && (writingPages==null || writingPages.SelectedIndex!=2);
      batchButton.Enabled=!value && !DealPost.Applies(Current()); compareButton.Enabled=!value && candidateChoices.Length==3; editTarget.Enabled=bodyEdit;
      foreach(Button button in editButtons) button.Enabled=bodyEdit;
      foreach(Button button in formattingButtons) button.Enabled=!value; undoButton.Enabled=!value && undoWriting!=null;
    }
    /// <summary>
    /// Drops the candidates and undo state. The buttons keep matching whether an operation is still
    /// running.
    /// </summary>
    void ClearWritingState(){ candidateChoices=new WritingCandidate[0]; undoWriting=null; undoAppliedKey=""; WritingBusy(work!=null); }
    /// <summary>
    /// Serializes the inputs that define what is being written. Results are discarded when this key
    /// changes during an await.
    /// </summary>
    string ContextKey(Draft d) { return Logic.Json.Serialize(new { d.contentMode, d.empathyTopic, d.link, d.product, d.facts, d.category, d.topic, d.ingredients, d.format, d.tone }); }
    /// <summary>
    /// Serializes the output fields. Undo compares this key with the one recorded at apply time to
    /// detect manual edits.
    /// </summary>
    string TextKey(Draft d) { return Logic.Json.Serialize(new { d.contentMode, d.empathyTopic, d.title, d.body, d.bodyStyle, d.linkReply, d.conversationReply, d.hashtags, d.hashtagLimit, d.hashtagsNeedRefresh, d.dealNotice }); }
    /// <summary>
    /// Pushes a draft's text fields into the form while `loading` is raised. The body style is
    /// remapped onto the new body, and the form is marked dirty.
    /// </summary>
    void ApplyWriting(Draft d) { DealFooter.Separate(d); loading=true; try{ dealNotice.Text=d.dealNotice??DealFooter.DefaultNotice; recommendedTitle.Text=d.title??""; body.Text=(d.body??"").Replace("\n","\r\n"); bodyStyle=RichBody.Remap(d.bodyStyle,d.body); reply.Text=(d.linkReply??"").Replace("\n","\r\n"); conversation.Text=(d.conversationReply??"").Replace("\n","\r\n"); hashtags.Text=d.hashtags??""; hashtagTarget.Value=Math.Max(5,Math.Min(30,d.hashtagLimit)); tagsNeedRefresh=d.hashtagsNeedRefresh; unitPrice.Text=d.unitPrice??""; unitPriceSource=d.unitPriceSource??""; unitPriceAuto=unitPriceSource.StartsWith(UnitPricing.Calculated); UpdateHashtagHint(); } finally{ loading=false; } Counts(); dirty=true; }
    /// <summary>
    /// When the web view is ready and no chooser hook is set, the candidates are posted to the page
    /// and the method returns. Otherwise the hook or the modal dialog decides.
    /// </summary>
    void PickCandidate() { if(work!=null || candidateChoices.Length!=3) return; if(webReady && chooseCandidate==null){ WebPost(new { kind="candidates", choices=candidateChoices }); return; }
      WritingCandidate selected; if(chooseCandidate!=null) selected=chooseCandidate(candidateChoices,format.SelectedIndex==1); else {using(CandidateDialog dialog=new CandidateDialog(candidateChoices,format.SelectedIndex==1,Logic.IsEmpathy(Current()))){selected=dialog.ShowDialog(this)==DialogResult.OK?dialog.Selected:null;}}
      if(selected==null){status.Text="후보 선택을 취소했어요. 현재 글은 유지돼요.";return;} ApplyCandidate(selected);
    }
    /// <summary>
    /// Keeps the current draft for undo and builds a copy with the chosen candidate. Non-empathy
    /// drafts regenerate the link reply instead of taking it from the candidate, and missing
    /// hashtags are suggested. The applied text key is recorded for the undo check.
    /// </summary>
    void ApplyCandidate(WritingCandidate selected) { undoWriting=Current(); Draft draft=WritingService.Clone(undoWriting); draft.title=selected.title; draft.body=UnitPricing.Include(selected.body,draft); draft.bodyStyle=AutoBodyFormatting.Apply(draft.body,selected.bodyHighlights,Logic.IsBlog(draft)); draft.conversationReply=selected.conversationReply; draft.linkReply=Logic.IsEmpathy(draft)?selected.linkReply:Logic.Reply(draft); draft.hashtags=string.IsNullOrWhiteSpace(selected.hashtags)?HashtagSuggestions.Suggest(draft):HashtagSuggestions.Clean(selected.hashtags,draft); draft.hashtagsNeedRefresh=false; ApplyWriting(draft); undoAppliedKey=TextKey(Current()); WritingBusy(false); status.Text=selected.label+" 후보를 적용했어요. 직접 수정·복사·저장할 수 있어요."; }
    /// <summary>
    /// Edit target index 1 is the title, index 2 is the conversation reply and any other index is
    /// the body.
    /// </summary>
    TextBox TargetBox() { return editTarget.SelectedIndex==1? recommendedTitle : (editTarget.SelectedIndex==2? conversation : body); }
    /// <summary>
    /// Undo restores the pre-apply draft only while the output text still matches what was applied.
    /// Otherwise the user's direct edits are left alone.
    /// </summary>
    void UndoWriting(){ if(work!=null||undoWriting==null) return; if(TextKey(Current())!=undoAppliedKey){ status.Text="적용 후 직접 수정한 내용이 있어 덮어쓰지 않았어요. 입력 칸의 Ctrl+Z로 직접 수정을 되돌릴 수 있어요."; return; } Draft before=undoWriting; undoWriting=null; undoAppliedKey=""; ApplyWriting(before); WritingBusy(false); status.Text="마지막 적용 전 내용으로 되돌렸어요."; }
    /// <summary>
    /// Shows or hides the formatting row by switching its height between 78 and 0.
    /// </summary>
    void RefreshFormatTools() { if(formatTools==null) return; formatTools.Visible=formatExpanded; formatToolsRow.Height=formatExpanded?78:0; formatToggle.Text=formatExpanded?"서식 도구 접기":"서식 도구 펼치기"; }
    /// <summary>
    /// Three rows: the toggle button, the collapsible tool row that starts at height 0, and the
    /// body editor that fills the rest.
    /// </summary>
    Control BodyEditor() { TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Margin=new Padding(0)}; panel.RowStyles.Add(new RowStyle(SizeType.Absolute,30f)); formatToolsRow=new RowStyle(SizeType.Absolute,0f); panel.RowStyles.Add(formatToolsRow); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
      formatToggle=Button("서식 도구 펼치기",(o,e)=>{ formatExpanded=!formatExpanded; RefreshFormatTools(); }); formatToggle.Width=146; formatToggle.Height=28; formatToggle.Margin=new Padding(0,0,0,4); panel.Controls.Add(formatToggle,0,0);
      FlowLayoutPanel tools=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AccessibleName="본문 서식 도구"}; formatTools=tools;
      AddFormatButton(tools,"굵게",60,(o,e)=>MarkBody("**")); AddFormatButton(tools,"기울임",75,(o,e)=>MarkBody("*")); AddFormatButton(tools,"서식 미리보기",120,(o,e)=>{ using(FormattingPreview preview=new FormattingPreview(body.Text)) preview.ShowDialog(this); }); AddFormatButton(tools,"서식 포함 복사",130,(o,e)=>CopyFormattedBody(false)); AddFormatButton(tools,"티스토리 HTML 복사",175,(o,e)=>CopyFormattedBody(true));
      tools.Controls.Add(new Label{Text="선택한 문장에만 서식 적용",AutoSize=true,Padding=new Padding(6,8,0,0)});
      panel.Controls.Add(tools,0,1); FitToolbar(tools,formatToolsRow); panel.Controls.Add(Editor("본문",body,bodyCount),0,2); RefreshFormatTools(); return panel;
    }
    /// <summary>
    /// Registers each button in formattingButtons so WritingBusy disables it during operations.
    /// </summary>
    void AddFormatButton(FlowLayoutPanel tools,string name,int width,EventHandler action) { Button button=Button(name,action); button.Width=width; button.Height=30; tools.Controls.Add(button); formattingButtons.Add(button); }
  }
}
