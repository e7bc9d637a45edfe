/*
 * Builds the studio's classic Windows Forms controls (site shortcuts, the hashtag page, input
 * surfaces, the deal fields) and bridges them to an embedded WebView2 page. After EnableWebStudio,
 * the classic controls are hidden and the page drives the same text boxes through JSON messages
 * (WebBox, SetWebField, SelectFromWeb). PublishWebState sends a serialized state snapshot, and the
 * studio's timer republishes it only when it has changed. If the browser component fails, a
 * fallback panel lets the user go back to the classic controls. The planner's copy, save and open,
 * applying a looked-up product to the form, and the Toss API settings and link issue live here too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ThreadsWriter {
 public partial class MainForm {
  /// <summary>
  /// The click handler reads b.Tag instead of the url parameter, so ConfigureSiteLinks can repoint
  /// the button later by changing Tag alone. b starts as null so the delegate can capture the
  /// variable before Button returns. A failed launch is reported in the status bar and is not
  /// thrown.
  /// </summary>
  Button SiteButton(string label,int width,string url){Button b=null;b=Button(label,delegate{try{string dest=Convert.ToString(b.Tag);Process.Start(new ProcessStartInfo(dest){UseShellExecute=true});status.Text=label+"를 기본 브라우저에서 열었어요.";}catch(Exception ex){status.Text=label+"를 열지 못했어요: "+ex.Message;}});b.Width=width;b.Height=27;b.Margin=new Padding(0,0,6,0);b.Font=new Font("맑은 고딕",9);b.AccessibleName=label+" 열기";b.AccessibleDescription=url;b.Tag=url;return b;}
  /// <summary>
  /// Settings are saved before siteLinkSettings is replaced, so a failed save leaves the in-memory
  /// addresses and button tags untouched. Buttons are mapped by position: index 0 gets NaverUrl,
  /// index 1 gets TistoryUrl, and every later index gets ThreadsUrl.
  /// </summary>
  void ConfigureSiteLinks(){using(SiteLinkSettingsDialog dialog=new SiteLinkSettingsDialog(siteLinkSettings)){if(dialog.ShowDialog(this)!=DialogResult.OK)return;try{SiteLinkSettingsStore.Save(dialog.Settings);siteLinkSettings=dialog.Settings;for(int i=0;i<siteLinkButtons.Length;i++){string dest=i==0?siteLinkSettings.NaverUrl:i==1?siteLinkSettings.TistoryUrl:siteLinkSettings.ThreadsUrl;siteLinkButtons[i].Tag=dest;siteLinkButtons[i].AccessibleDescription=dest;}status.Text="바로가기 주소를 이 Windows 사용자 설정에 저장했어요.";}catch(Exception ex){MessageBox.Show(this,"주소 설정을 저장하지 못했어요.\n"+ex.Message,"주소 설정",MessageBoxButtons.OK,MessageBoxIcon.Error);}}}
  /// <summary>
  /// The layout has three rows: a 58 px hint, a 44 px wrapping toolbar whose row style is handed to
  /// FitToolbar, and the rest for the tag box. Changing the target count marks the draft dirty only
  /// when not loading, so filling controls from a draft does not count as an edit. The box holds at
  /// most 500 characters, the same limit passed to Copy.
  /// </summary>
  TabPage CreateHashtagPage(){var page=new TabPage("해시태그"){BackColor=Color.White,Padding=new Padding(12)};var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=new Padding(0)};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));page.Controls.Add(layout);hashtagHint=new Label{Dock=DockStyle.Fill,ForeColor=StudioTheme.Muted,Font=new Font("맑은 고딕",10)};UpdateHashtagHint();layout.Controls.Add(hashtagHint,0,0);hashtagGenerate=Button("해시태그 생성",async delegate{await GenerateHashtags();});hashtagGenerate.Width=145;hashtagCopy=Button("해시태그 복사",delegate{Copy(hashtags.Text,500);});hashtagCopy.Width=145;hashtagCount.Width=160;hashtagCount.Height=36;hashtagCount.TextAlign=ContentAlignment.MiddleLeft;hashtagTarget.Margin=new Padding(0,8,8,0);hashtagTarget.ValueChanged+=delegate{if(!loading)dirty=true;};Label limit=new Label{Text="최대 개수",Width=84,Height=36,TextAlign=ContentAlignment.MiddleLeft};var row=ButtonRow(limit,hashtagTarget,hashtagGenerate,hashtagCopy,hashtagCount);row.WrapContents=true;layout.Controls.Add(row,0,1);FitToolbar(row,layout.RowStyles[1]);hashtags.Multiline=true;hashtags.AcceptsReturn=true;hashtags.ScrollBars=ScrollBars.Vertical;hashtags.MaxLength=500;hashtags.Dock=DockStyle.Fill;hashtags.Font=new Font("맑은 고딕",12);hashtags.AccessibleName="해시태그";layout.Controls.Add(InputSurface(hashtags,true),0,2);return page;}
  /// <summary>
  /// Multiline inputs get 12 px top and 8 px bottom padding, single-line ones 5 px each. Text boxes
  /// lose their own border so the rounded panel draws the only frame.
  /// </summary>
  Control InputSurface(Control input,bool multiline){var surface=new StudioPanel{Dock=DockStyle.Fill,Padding=new Padding(12,multiline?12:5,12,multiline?8:5),Margin=new Padding(0,0,0,10),Radius=8};if(input is TextBox box){box.BorderStyle=BorderStyle.None;box.BackColor=Color.White;box.ForeColor=StudioTheme.Ink;}input.Dock=DockStyle.Fill;input.Margin=new Padding(0);surface.Controls.Add(input);return surface;}
  /// <summary>
  /// Tags are flagged stale only when there are tags to go stale. The check is skipped while
  /// loading, while work is set, or when the tag box is blank.
  /// </summary>
  void MarkTagsStale(){if(loading||work!=null||String.IsNullOrWhiteSpace(hashtags.Text))return;tagsNeedRefresh=true;UpdateHashtagHint();}
  /// <summary>
  /// The null check lets this run before CreateHashtagPage has created the label.
  /// </summary>
  void UpdateHashtagHint(){if(hashtagHint!=null)hashtagHint.Text=tagsNeedRefresh?"본문이나 상품 정보가 바뀌었어요. ‘해시태그 생성’으로 새 내용에 맞춰 주세요.":"AI가 상품과 본문을 읽고 관련 태그를 만들어요. 원하는 위치에 복사해서 사용하세요.";}
  /// <summary>
  /// The Ctrl+S, Ctrl+O and Ctrl+Shift+C shortcuts work only while no work is running. Returning
  /// true consumes the key; otherwise it falls through to normal handling.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message msg,Keys keyData){if(work==null){if(keyData==(Keys.Control|Keys.S)){SaveDraft();return true;}if(keyData==(Keys.Control|Keys.O)){OpenDraft();return true;}if(keyData==(Keys.Control|Keys.Shift|Keys.C)){CopyAll();return true;}}return base.ProcessCmdKey(ref msg,keyData);}

  public bool WebStudioReady{get{return webReady;}}
  public WebView2 StudioView{get{return webStudio;}}
  /// <summary>
  /// The window is sized to fit the screen's working area; for example, a 1280×720 area caps the
  /// window at 1280 wide and 720 tall. Every existing control is hidden behind a loading panel.
  /// Creating the browser waits for Shown. Cleanup is hooked to both FormClosed and Disposed, and
  /// it nulls webPulse and checks IsDisposed, so running it twice does nothing extra.
  /// </summary>
  public void EnableWebStudio(bool resumeDiscord=true,bool resumeTelegram=true,bool resumeNaver=true){Text="꿀팁 글공방 v1.76";MinimumSize=new Size(1040,720);ClientSize=new Size(1424,900);var area=Screen.FromControl(this).WorkingArea;Size=new Size(Math.Min(Width,area.Width),Math.Min(Height,area.Height));SetupDiscord(resumeDiscord);SetupTelegram(resumeTelegram);SetupNaver(resumeNaver);SetupTray();foreach(Control control in Controls)control.Visible=false;webLoading=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(247,247,250)};var message=new Label{Text="글공방을 열고 있어요…",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("맑은 고딕",16)};webLoading.Controls.Add(message);Controls.Add(webLoading);imagePreview.LoadWhenHidden=true;Shown+=async delegate{await StartWebStudio();};Action cleanup=delegate{if(webPulse!=null){webPulse.Stop();webPulse.Dispose();webPulse=null;}if(webStudio!=null&&!webStudio.IsDisposed)webStudio.Dispose();};FormClosed+=delegate{cleanup();};Disposed+=delegate{cleanup();};}
  /// <summary>
  /// Clearing webReady stops WebPost and PublishWebState from sending. The loading panel is reused
  /// with new contents. The continue button hides it and shows every control except the panel and
  /// the web view, restoring the classic form.
  /// </summary>
  void ShowWebFallback(string reason){webReady=false;if(webStudio!=null)webStudio.Visible=false;webLoading.Controls.Clear();webLoading.Visible=true;webLoading.BringToFront();var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(40),WrapContents=false};webLoading.Controls.Add(panel);panel.Controls.Add(new Label{Text="새 화면을 시작할 수 없어요",Font=new Font("맑은 고딕",18,FontStyle.Bold),AutoSize=true});panel.Controls.Add(new Label{Text=reason+"\nMicrosoft WebView2 Runtime이 없다면 아래 공식 설치 페이지에서 설치해 주세요.",Width=850,Height=110});panel.Controls.Add(Button("WebView2 설치 안내",delegate{Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/"){UseShellExecute=true});}));panel.Controls.Add(Button("기존 화면으로 계속",delegate{webLoading.Visible=false;foreach(Control control in Controls)if(control!=webLoading&&control!=webStudio)control.Visible=true;}));}
  /// <summary>
  /// A missing key gives an empty string, and a present null value also becomes empty through the
  /// ?? operator.
  /// </summary>
  static string WebText(Dictionary<string,object> m,string key){object v;return m.TryGetValue(key,out v)?Convert.ToString(v)??"":"";}
  /// <summary>
  /// Anything that is missing or not an integer gives 0: "12" gives 12, "abc" gives 0.
  /// </summary>
  static int WebNumber(Dictionary<string,object> m,string key){int value;return int.TryParse(WebText(m,key),out value)?value:0;}
  /// <summary>
  /// Web field names do not always match control names: "title" maps to recommendedTitle and
  /// "linkReply" to reply. Null means the field is not a text box, so SetWebField falls through to
  /// the choice fields.
  /// </summary>
  TextBox WebBox(string field){switch(field){case "dealNotice":return dealNotice;case "regularPrice":return regularPrice;case "salePrice":return salePrice;case "discountRate":return discountRate;case "unitPrice":return unitPrice;case "shippingInfo":return shippingInfo;case "dealNote":return dealNote;case "link":return link;case "product":return product;case "facts":return facts;case "ingredients":return ingredients;case "empathyTopic":return empathyTopic;case "title":return recommendedTitle;case "body":return body;case "linkReply":return reply;case "conversationReply":return conversation;case "hashtags":return hashtags;default:return null;}}
  /// <summary>
  /// Web edits are ignored while work or webCommand is active, so they cannot overwrite text
  /// mid-operation. Values over 20000 characters throw. A link is replaced by the URL Logic.Link
  /// extracts, and the raw value is kept if parsing fails. Text is compared after changing CRLF to
  /// LF, so an echo of the same text is not reassigned. Multiline boxes get CRLF back, so "a\nb"
  /// becomes "a\r\nb". An unknown mode, an unknown category or a limit outside 5–30 throws. Format
  /// and tone take index 0 for anything but blog or polite.
  /// </summary>
  void SetWebField(string field,string value){if(work!=null||webCommand)return;if(value.Length>20000)throw new ArgumentException("입력이 너무 길어요.");if(field=="link"){try{string cleaned=Logic.Link(value).AbsoluteUri;if(cleaned!=value){value=cleaned;status.Text="공유 문구에서 상품 링크만 가져왔어요.";}}catch{}}TextBox box=WebBox(field);if(box!=null){if(box.Text.Replace("\r\n","\n")!=value)box.Text=box.Multiline?value.Replace("\r\n","\n").Replace("\n","\r\n"):value;return;}switch(field){case "contentMode":if(!new[]{"product","empathy","deal"}.Contains(value))throw new ArgumentException("작성 유형을 확인해 주세요.");contentMode.SelectedIndex=value=="deal"?2:value=="empathy"?1:0;break;case "format":format.SelectedIndex=value=="blog"?1:0;break;case "tone":tone.SelectedIndex=value=="polite"?1:0;break;case "category":if(!Logic.Categories.Contains(value))throw new ArgumentException("상품 분류를 확인해 주세요.");category.SelectedItem=value;break;case "hashtagLimit":int limit;if(!int.TryParse(value,out limit)||limit<5||limit>30)throw new ArgumentException("해시태그는 5~30개로 설정해 주세요.");hashtagTarget.Value=limit;dirty=true;break;default:throw new ArgumentException("알 수 없는 입력이에요.");}}
  /// <summary>
  /// Converts a web offset counted in LF-only text into a CRLF text box offset by adding one for
  /// each newline before it. For "ab\ncd", offset 4 has one newline before it and becomes 5, which
  /// is 'd' in "ab\r\ncd". The offset is first clamped to 0 through the normalized length.
  /// </summary>
  static int NativeOffset(string text,int offset){string normalized=text.Replace("\r\n","\n");offset=Math.Max(0,Math.Min(offset,normalized.Length));return offset+normalized.Substring(0,offset).Count(c=>c=='\n');}
  /// <summary>
  /// Target "title" selects index 1 and "conversationReply" index 2; any other target selects 0,
  /// and TargetBox then returns that box. An end before the start gives an empty selection at the
  /// start.
  /// </summary>
  void SelectFromWeb(Dictionary<string,object> m){string target=WebText(m,"target");editTarget.SelectedIndex=target=="title"?1:target=="conversationReply"?2:0;var box=TargetBox();int start=NativeOffset(box.Text,WebNumber(m,"start"));int end=NativeOffset(box.Text,WebNumber(m,"end"));box.Select(start,Math.Max(0,end-start));}
  /// <summary>
  /// Nothing is sent unless the page is ready, the view is alive and the loaded page is exactly
  /// StudioUrl, so messages never reach any other page.
  /// </summary>
  void WebPost(object data){if(!webReady||webStudio==null||webStudio.IsDisposed||webStudio.CoreWebView2.Source!=StudioUrl)return;webStudio.CoreWebView2.PostWebMessageAsJson(Logic.Json.Serialize(data));}
  /// <summary>
  /// The whole snapshot is serialized and compared with the last string sent. The timer's ticks
  /// therefore send nothing unless the state changed or force is set. "connected" is derived from
  /// the connection label's text, and discordInterval falls back to 60 when discord is not set up.
  /// </summary>
  void PublishWebState(bool force){if(!webReady||IsDisposed||webStudio.IsDisposed||!Visible)return;string state=Logic.Json.Serialize(new{kind="state",ack=webAck,draft=Current(),categories=Logic.Categories,status=status.Text,connection=connectionState.Text,connected=connectionState.Text.Contains("연동 완료"),busy=work!=null||webCommand,dirty=dirty,canUndo=undoWriting!=null,candidateCount=candidateChoices.Length,tagHint=hashtagHint.Text,imagePreview=imagePreview.PreviewData(),imageStatus=imagePreview.PreviewStatus,aiSettings=AiRuntime.Current,aiLast=AiRuntime.Last,discordInterval=discord==null?60:discord.IntervalMinutes});if(force||state!=webLastState){webLastState=state;webStudio.CoreWebView2.PostWebMessageAsJson(state);}}
  /// <summary>
  /// This fixed order is what CreateDealFields pairs with its labels and limits and what
  /// GenerateDealPost appends. Reordering it changes which label and length each box gets.
  /// </summary>
  TextBox[] DealBoxes(){return new[]{regularPrice,salePrice,discountRate,unitPrice,shippingInfo,dealNote};}
  Control CreateDealFields(){
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Margin=new Padding(0)};
   string[] labels={"정상가 (선택)","판매가 / 할인가 (선택)","확인한 할인율 % (선택)","단위가격 (예: 1개당 248원, 선택)","배송 정보 (선택)","추가 안내 (선택)"};
   TextBox[] boxes=DealBoxes();
   for(int i=0;i<boxes.Length;i++){
    // The first four rows are 64 px tall. The shipping and note rows get zero height and are
    // hidden below, but their boxes still exist and keep their text.
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute,i<4?64:0));
    // Maximum lengths by index: the two prices and the rate get 20, the unit price 80, shipping
    // 100 and the note 300.
    boxes[i].AccessibleName=labels[i];boxes[i].MaxLength=i<3?20:i==3?80:i==4?100:300;
    Control f=Field(labels[i],boxes[i],60);f.Visible=i<4;
    layout.Controls.Add(f,0,i);
   }
   return layout;
  }

  /// <summary>
  /// A negative index copies the full export, an index in range copies one item, and an index out
  /// of range gives empty text. The explicit check turns empty text into a readable error before
  /// Clipboard.SetText, which rejects empty strings.
  /// </summary>
  void PlannerCopy(string json,int index){PlannerDocument doc=Logic.Json.Deserialize<PlannerDocument>(json);ThreadsPlanner.CheckDocument(doc);string text=index<0?ThreadsPlanner.Export(doc):index<doc.result.items.Length?doc.result.items[index].text:"";if(String.IsNullOrWhiteSpace(text))throw new ArgumentException("복사할 결과가 없어요.");Clipboard.SetText(text);status.Text="기획 결과를 복사했어요.";}
  /// <summary>
  /// The planner folder is created so InitialDirectory exists. The suggested name is a local
  /// timestamp plus the tool name. The second filter (txt) writes the plain export as UTF-8 with a
  /// byte order mark; otherwise ThreadsPlanner.Save writes the document.
  /// </summary>
  void PlannerSave(string json){PlannerDocument doc=Logic.Json.Deserialize<PlannerDocument>(json);ThreadsPlanner.CheckDocument(doc);string folder=Path.Combine(Logic.DataDir,"planner");Directory.CreateDirectory(folder);using(SaveFileDialog dialog=new SaveFileDialog{Filter="기획 도구 문서 (*.json)|*.json|텍스트 (*.txt)|*.txt",InitialDirectory=folder,FileName=DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+doc.input.tool+".json"}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;if(dialog.FilterIndex==2)File.WriteAllText(dialog.FileName,ThreadsPlanner.Export(doc),new System.Text.UTF8Encoding(true));else ThreadsPlanner.Save(dialog.FileName,doc);plannerDocument=doc;status.Text="기획 결과를 저장했어요: "+Path.GetFileName(dialog.FileName);}}
  /// <summary>
  /// The loaded document goes to the page with the same plannerResult message that generation uses.
  /// </summary>
  void PlannerOpen(){using(OpenFileDialog dialog=new OpenFileDialog{Filter="기획 도구 문서 (*.json)|*.json",InitialDirectory=Path.Combine(Logic.DataDir,"planner")}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;PlannerDocument doc=ThreadsPlanner.Load(dialog.FileName);plannerDocument=doc;WebPost(new{kind="plannerResult",document=doc});status.Text="기획 결과를 불러왔어요.";}}
  void ApplyProduct(ProductInfo info)
  {
   // Enrich runs first so the unit-price fields are filled before they are copied. The description
   // is cut to 1200 characters. sourceLink comes from the link box at apply time, not from info.
   // unitPriceAuto is true only when the unit-price source starts with the computed-value prefix,
   // and a null source becomes empty.
   UnitPricing.Enrich(info);product.Text=info.Name;facts.Text=info.Description.Length>1200?info.Description.Substring(0,1200):info.Description;source=info.Source;sourceLink=link.Text.Trim();imageAddress.Text=info.ImageUrl;imageKind=info.ImageSourceType;regularPrice.Text=info.RegularPrice;salePrice.Text=info.SalePrice;discountRate.Text=info.DiscountRate;unitPrice.Text=info.UnitPrice;shippingInfo.Text=info.ShippingInfo;dealNote.Text=ProductCommerce.Note(info);unitPriceSource=info.UnitPriceSource??"";unitPriceAuto=unitPriceSource.StartsWith(UnitPricing.Calculated);commerceStatus=info.CommerceStatus;commerceCheckedAt=info.CheckedAt;
  }
  void ConfigureTossApi()
  {
   // tossApiSettingsOpen guards against a second dialog. The finally block resets the flag and
   // forces a state publish even if the dialog throws. After a save, the issued links are dropped
   // and the page is told to reset its copies.
   if(work!=null||tossApiSettingsOpen||IsDisposed)return;tossApiSettingsOpen=true;try{using(TossApiSettingsForm settings=new TossApiSettingsForm()){settings.ShowDialog(this);if(settings.WasSaved){tossLinks.Clear();WebPost(new{kind="tossResetLinks"});status.Text="토스 API 설정을 저장했어요. 인기상품을 조회하거나 내 링크를 발급해 주세요.";}}}finally{tossApiSettingsOpen=false;if(!IsDisposed)PublishWebState(true);}
  }
  async Task IssueTossLink(string id)
  {
   // The issued link is stored under the product id, replacing any earlier link for that id.
   // ConfigureTossApi clears this map when settings change.
   Busy(true);
   try{var issued=await tossLinkIssue(id,work.Token);work.Token.ThrowIfCancellationRequested();tossLinks[id]=issued;WebPost(new{kind="tossIssued",itemId=id,url=issued.url});status.Text="토스 내 링크를 발급했어요.";}
   catch(OperationCanceledException){status.Text="링크 발급을 중단했어요.";}
   catch(Exception ex){status.Text=ex.Message;WebPost(new{kind="tossError",message=ex.Message});}
   finally{if(!IsDisposed)Busy(false);}
  }
}
}
