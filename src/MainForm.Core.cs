/*
 * Turns a product picked from the popular list into a finished deal post, and opens modal browsers
 * that hand a picked item to other creation methods. The import path runs in a fixed order:
 * confirm replacement, issue a share link, read the product detail, build the post and hashtags,
 * download the image, apply it all to the form, then schedule the chat push and register the
 * hashtag deal. The steps share the work cancellation token, the status label and the tossItems
 * and tossLinks caches. The browser openers use flags so that only one dialog runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace ThreadsWriter { public partial class MainForm : Form {
/// <summary>
/// The sold-out and unknown-id check throws before the try block, so that error reaches the caller
/// instead of the status label.
/// </summary>
async Task FillSelectedProductAsync(string id){
TossPopularItem item;if(!tossItems.TryGetValue(id,out item)||item.soldOut)throw new Exception("목록에서 판매 중인 상품을 선택해 주세요.");
// Counts as edited if any of the sixteen fields is non-blank or the notice differs from its
// default text. Confirmation is asked only when the form is both dirty and edited.
// tossReplaceConfirm, when set, replaces the message box.
var before=Current();string[] prior={before.link,before.product,before.facts,before.empathyTopic,before.ingredients,before.title,before.body,before.linkReply,before.conversationReply,before.hashtags,before.regularPrice,before.salePrice,before.discountRate,before.unitPrice,before.shippingInfo,before.dealNote};bool edited=prior.Any(x=>!string.IsNullOrWhiteSpace(x))||before.dealNotice!=DealFooter.DefaultNotice;if(dirty&&edited&&!(tossReplaceConfirm!=null?tossReplaceConfirm():MessageBox.Show("현재 입력한 상품 정보와 글을 새 상품 게시글로 바꿀까요? 보관하려면 취소하고 먼저 저장하세요.","상품 게시글 만들기",MessageBoxButtons.OKCancel)==DialogResult.OK)){status.Text="현재 입력한 내용을 유지했어요.";return;}
Busy(true);EnsureWritingContext();status.Text="선택한 상품의 내 쉐어링크를 발급하는 중…";
// The catches at the end keep the form unchanged on cancellation, show any other error in the
// status label and in a web message, and always release Busy unless the form is disposed.
try{
var issued=await tossLinkIssue(id,work.Token);
work.Token.ThrowIfCancellationRequested();
// The issued link must carry the same item id, pass Logic.IsToss and pass tossOwnLinkCheck.
// Otherwise the import stops before anything is written.
if(issued==null||issued.itemId!=id||!Logic.IsToss(issued.url)||!tossOwnLinkCheck(issued))throw new Exception("현재 계정의 선택 상품 링크를 확인하지 못했어요.");
// The link is cached before the detail fetch, so it stays cached even if a later step fails.
tossLinks[id] = issued;WebPost(new{kind="tossIssued",itemId=id,url=issued.url});status.Text="발급한 링크로 상품 정보를 확인하는 중…";
ProductInfo detail=null;string detailWarning="";
// A failed detail fetch does not stop the import: it becomes a warning and the list data is used.
// Cancellation is rethrown so that it still aborts.
try{
detail=await productFetch(issued.url,work.Token);work.Token.ThrowIfCancellationRequested();
if(detail==null)throw new Exception("상품 조회 결과가 비어 있어요.");
}
catch(OperationCanceledException){throw;}
catch(Exception exception){detailWarning="상세 조회를 완료하지 못해 인기상품 목록 정보를 사용했어요: "+exception.Message;}
// Ownership is checked again after each awaited stage (here, after the hashtags and after the image), because the account
// can change while an await is pending.
work.Token.ThrowIfCancellationRequested();if(!tossOwnLinkCheck(issued))throw new Exception("토스 API 계정이 바뀌었어요. 현재 계정으로 링크를 다시 발급해 주세요.");
// Group ids are compared only when both are non-empty. For example, a selected id of "" and a
// detail id of "A" neither aborts nor counts as a match, so only the unconfirmed-detail warning applies.
string selectedGroup=TossShareLinkApi.ProductGroupId(item.productUrl),detailGroup=detail!=null?TossShareLinkApi.ProductGroupId(detail.Source):"";
if(selectedGroup!=""&&detailGroup!=""&&selectedGroup!=detailGroup)throw new Exception("발급 링크의 상품과 선택한 상품이 달라 자동 작성을 중단했어요.");
bool sameDetail=selectedGroup!=""&&selectedGroup==detailGroup;
// The sold-out status from the detail is trusted only for a confirmed same product.
if(sameDetail&&(detail.CommerceStatus??"").StartsWith("품절 상태",StringComparison.Ordinal))throw new Exception("상품 상세 조회에서 품절로 표시돼 자동 작성을 중단했어요.");
if(detail!=null&&!sameDetail)detailWarning="상세 상품 일치를 확인하지 못해 선택한 인기상품 목록 정보만 사용했어요.";
if(sameDetail&&new[]{"실패","찾지 못","확인하지 못"}.Any(part=>(detail.CommerceStatus??"").Contains(part)))detailWarning="상세 상품 정보가 일부 확인되지 않아 선택한 인기상품 목록 정보를 사용했어요. "+detail.CommerceStatus;
// Prices, the image and the option always come from the list item. The detail only supplies the
// description, and only when the products match.
var selected=new ProductInfo{Name=item.name,Source=item.productUrl,Description=sameDetail?(detail.Description??""):"",ImageUrl=item.image,ImageSourceType="토스 인기상품 API 제공 썸네일",RegularPrice=item.regularPrice,SalePrice=item.salePrice,DiscountRate=item.discount,UnitPrice=item.unitPrice,UnitPriceSource=item.unitPriceSource,SelectedOption=item.id,CheckedAt=item.checkedAt,CommerceSource="토스 인기상품 API",PriceConditions="선택 옵션 목록 표시 가격 · 옵션 ID "+item.id,CommerceStatus="선택한 옵션의 목록 가격 기준 · 조회 시각 "+item.checkedAt+" · 게시 전 가격을 다시 확인하세요."+(detailWarning==""?"":" "+detailWarning)};
// The rate needs both prices. For example, a rate of 30% with no regular price is cleared and a
// note is appended to the status.
if(!string.IsNullOrWhiteSpace(selected.DiscountRate)&&(string.IsNullOrWhiteSpace(selected.RegularPrice)||string.IsNullOrWhiteSpace(selected.SalePrice))){selected.DiscountRate="";selected.CommerceStatus+=" 정상가 또는 판매가가 없어 할인율은 제외했어요.";}
if(selected.ImageUrl==""&&sameDetail){selected.ImageUrl=detail.ImageUrl??"";selected.ImageSourceType=detail.ImageSourceType??"";}
UnitPricing.Enrich(selected);
// Works on a clone, so the visible form stays untouched until ApplyWriting below.
var current=WritingService.Clone(Current());current.contentMode="deal";current.format="blog";current.link=issued.url;current.product=selected.Name;current.facts=selected.Description;current.source=selected.Source;current.imageUrl=selected.ImageUrl;current.imageSourceType=selected.ImageSourceType;current.regularPrice=selected.RegularPrice;current.salePrice=selected.SalePrice;current.discountRate=selected.DiscountRate;current.unitPrice=selected.UnitPrice;current.unitPriceSource=selected.UnitPriceSource;current.shippingInfo=selected.ShippingInfo;current.dealNote=ProductCommerce.Note(selected);current.commerceStatus=selected.CommerceStatus;current.commerceCheckedAt=selected.CheckedAt;
current.body="";current.title="";current.linkReply="";current.conversationReply="";current.hashtags="";current.hashtagsNeedRefresh=true;
// Build also overwrites the unit price fields with its own values.
var deal=DealPost.Build(current);current.title=deal["title"];current.body=deal["body"];current.unitPrice=deal["unitPrice"];current.unitPriceSource=deal["unitPriceSource"];
string hashtagWarning="";status.Text="간단 상품 게시글과 해시태그를 만드는 중…";
// A hashtag failure is not fatal. hashtagsNeedRefresh stays true so the tags can be regenerated
// later.
try{current.hashtags=await dealTagFetch(current,work.Token);work.Token.ThrowIfCancellationRequested();current.hashtagsNeedRefresh=false;}
catch(OperationCanceledException){throw;}
catch(Exception exception){current.hashtags="";current.hashtagsNeedRefresh=true;hashtagWarning=" 해시태그는 생성하지 못했어요. 안내·해시태그 탭에서 다시 생성하세요. "+exception.Message;}
work.Token.ThrowIfCancellationRequested();if(!tossOwnLinkCheck(issued))throw new Exception("토스 API 계정이 바뀌어 자동 작성을 중단했어요.");
// The style is computed after hashtags are settled and from the built body.
current.bodyStyle=DealPost.Format(current,current.body);
ProductImage productImage=null;string imageWarning="";
try{
status.Text="디스코드 예약에 넣을 상품 이미지를 확인하는 중…";
productImage=await tossImageDownload(selected.ImageUrl,work.Token);work.Token.ThrowIfCancellationRequested();
if(productImage==null)throw new Exception("상품 이미지가 비어 있어요.");
}
catch(OperationCanceledException){throw;}
catch(Exception exception){imageWarning=exception.Message;}
work.Token.ThrowIfCancellationRequested();if(!tossOwnLinkCheck(issued))throw new Exception("토스 API 계정이 바뀌어 자동 작성을 중단했어요.");
// The form may be closed during the awaits above, and updating its controls afterwards must be
// avoided.
if(IsDisposed)return;
contentMode.SelectedIndex=2;link.Text=issued.url;ApplyProduct(selected);ApplyWriting(current);WritingBusy(false);
string discordMessage="";
try{
// Without an image, scheduling is skipped. The thrown message becomes part of the status instead.
if(imageWarning!="")throw new Exception("상품 이미지를 확인하지 못했어요: "+imageWarning);
// scheduledAt is shown at a +9 hour offset. For example, 03:00 UTC is displayed as 12:00 KST.
var discord=EnsureDiscord().AddAutomatic(Current(),productImage,"");discordMessage=" 디스코드 이미지 포함 예약: "+DateTimeOffset.Parse(discord.scheduledAt).ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm")+" KST.";
}
catch(Exception exception){discordMessage=" 디스코드 자동 예약을 추가하지 못했어요: "+exception.Message+" 디스코드 발송 목록에서 확인해 주세요.";}
// Runs even when the image is missing, and receives imageWarning.
var hashtagAuto=await RegisterHashtagDealAsync(Current(),productImage,"",imageWarning,work.Token);
status.Text="간단 상품 게시글을 만들었어요."+discordMessage+hashtagAuto.Note()+" "+selected.CommerceStatus+hashtagWarning;PublishDiscord(true);WebPost(new{kind="tossImported"});
}catch(OperationCanceledException){status.Text="자동 작성을 중단했어요. 기존 글은 유지했어요.";}catch(Exception exception){status.Text=exception.Message;WebPost(new{kind="tossError",message=exception.Message});}finally{if(!IsDisposed)Busy(false);}
}
/// <summary>
/// async void: the flag blocks a second dialog and is cleared before the import, so the import runs
/// with the flag already cleared.
/// </summary>
async void OpenTossRankingBrowser(){
if(tossRankingOpen||IsDisposed)return;tossRankingOpen=true;string selectedId="",selectedName="";
try{using(var dialog=new TossRankingBrowserForm()){if(dialog.ShowDialog(this)==DialogResult.OK){selectedId=dialog.SelectedId;selectedName=dialog.SelectedName;}}}
finally{tossRankingOpen=false;}
// An import runs only when the dialog returned OK with a non-empty id.
if(!IsDisposed&&selectedId!=""){await RegisterTossItem(selectedId,selectedName);if(tossLinks.ContainsKey(selectedId))UseTossItem(selectedId,false);}
}
/// <summary>
/// Refuses while a work job exists. It shares fallcentBrowserOpen with OpenHotdealBrowser, so only
/// one of the two dialogs can be open.
/// </summary>
async void OpenFallcentBrowser(){
if(work!=null||fallcentBrowserOpen||IsDisposed)return;
fallcentBrowserOpen=true;
try{
string sourceText=null;FallcentSelection fallcentSelection=null;
// A factory-made dialog is used as returned. Automatic selection is enabled only on the
// default-built one.
using(var dialog=fallcentFactory==null?new FallcentBrowserForm(FetchDiscoveryProduct,ImportFallcentProduct,OpenDiscoveryPage):fallcentFactory()){if(fallcentFactory==null)dialog.EnableAutomaticSelection();ConfigureDiscoveryBatch(dialog);dialog.ShowDialog(this);
// The results are read after the dialog closes but before it is disposed.
sourceText=dialog.AutomaticOriginal;fallcentSelection=dialog.AutomaticSelection;
}
// A null sourceText means no automatic selection was made, so nothing is created.
if(sourceText!=null&&!IsDisposed)await BeginDiscoveryApiDealFlowAsync(sourceText,fallcentSelection,"폴센트");
}
catch(Exception exception){if(!IsDisposed)status.Text="폴센트 자동 작업 실패: "+exception.Message;}
finally{fallcentBrowserOpen=false;if(!IsDisposed)PublishWebState(true);}
}
/// <summary>
/// Follows the same flow as OpenFallcentBrowser, using the hotdeal fetch and import delegates and
/// its own constructor arguments.
/// </summary>
async void OpenHotdealBrowser(){
if(work!=null||fallcentBrowserOpen||IsDisposed)return;fallcentBrowserOpen=true;
try{string sourceText=null;FallcentSelection selection=null;
using(var dialog=hotdealFactory==null?new FallcentBrowserForm(FetchDiscoveryProduct,ImportHotDealProduct,OpenDiscoveryPage,null,null,true):hotdealFactory()){if(hotdealFactory==null)dialog.EnableAutomaticSelection();ConfigureDiscoveryBatch(dialog);dialog.ShowDialog(this);
sourceText=dialog.AutomaticOriginal;selection=dialog.AutomaticSelection;
}
if(sourceText!=null&&!IsDisposed)await BeginDiscoveryApiDealFlowAsync(sourceText,selection,"핫딜집");
}
catch(Exception exception){if(!IsDisposed)status.Text="핫딜집 자동 작업 실패: "+exception.Message;}
finally{fallcentBrowserOpen=false;if(!IsDisposed)PublishWebState(true);}
}
}}
