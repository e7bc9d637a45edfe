/*
 * Accepts a link result from the browser only after checking its account, cleanup, source page and
 * short link, then builds a deal blog draft from the product. ProductUrl and SameProduct normalize
 * and compare product URLs, and Compose runs the product checks again before filling a cloned
 * draft.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ThreadsWriter.Updates;
using ThreadsWriter;
namespace ThreadsWriter {
public sealed class CoupangProductRestrictedException:Exception{public CoupangProductRestrictedException(string text):base(text){}}
public sealed class CoupangBrowserResult{public bool cleanupVerified,accountVerified,originalVerified,resultVerified;public string kind="",message="",account="",originalUrl="",shortUrl="",sourceUrl="",channel="",issuedAt="",ownedTargetId="";}
public sealed class CoupangBrowserRequest{public bool accountOnly;public string originalUrl="",expectedAccount="";}
public static class CoupangBrowserPolicy{
public static string ProductUrl(string text){
// Trailing ")", "]", "," and "。" are trimmed and duplicates merged, so the same product URL pasted
// twice counts once. Zero or several distinct URLs throw.
var urls=Regex.Matches(text??"","https?://[^\\s<>\\\"']+",RegexOptions.IgnoreCase).Cast<Match>().Select(m=>m.Value.TrimEnd(')',']',',','。')).Distinct().ToArray();
if(urls.Length!=1)throw new Exception("원본 쿠팡 상품 URL 하나를 입력해 주세요. 여러 주소를 함께 넣을 수 없어요.");
var normal=CoupangPartnersApi.ProductUrl(urls[0]);var b=new UriBuilder(normal){Host="www.coupang.com"};return b.Uri.AbsoluteUri;
}
public static bool SameProduct(string expected,string actual){try{
var a=ProductUrl(expected);var b=ProductUrl(actual);
if(new Uri(a).AbsolutePath.TrimEnd('/')!=new Uri(b).AbsolutePath.TrimEnd('/'))return false;
// An option id missing from the expected URL matches anything, but one that is present must be
// equal: expected itemId=5 against actual itemId=6 gives false. A parse failure also gives false.
return new[]{"itemId","vendorItemId"}.All(k=>CoupangPartnersApi.Query(a,k)==""||CoupangPartnersApi.Query(a,k)==CoupangPartnersApi.Query(b,k));
}catch{return false;}}
/// <summary>
/// AF12345 passes; AF1234, with four digits, fails.
/// </summary>
public static bool IsAccount(string value){return Regex.IsMatch(value??"","^AF[0-9]{5,20}$");}
public static void Check(CoupangBrowserResult r,string expected,string original,bool accountOnly){
// The account is compared only when an expected account is given.
if(r==null||!r.cleanupVerified||!r.accountVerified||!IsAccount(r.account)||(!string.IsNullOrEmpty(expected)&&expected!=r.account))throw new Exception("쿠팡파트너스 계정 또는 작업 탭 정리를 확인하지 못했어요. Aside의 로그인 계정을 확인해 주세요.");
Uri source;if(!Uri.TryCreate(r.sourceUrl,UriKind.Absolute,out source)||source.Scheme!="https"||source.Host!="partners.coupang.com")throw new Exception("공식 쿠팡파트너스 발급 화면을 확인하지 못했어요.");
if(accountOnly){if(r.kind!="account")throw new Exception("파트너스 계정 확인 결과가 올바르지 않아요.");return;}
Uri link;if(r.kind!="issued"||!r.originalVerified||!r.resultVerified||!SameProduct(original,r.originalUrl)||!Uri.TryCreate(r.shortUrl,UriKind.Absolute,out link)||link.Scheme!="https"||link.Host!="link.coupang.com"||!link.IsDefaultPort||link.UserInfo!=""||!Regex.IsMatch(link.AbsolutePath,"^/a/[A-Za-z0-9_-]+$"))throw new Exception("발급 화면의 원본 상품·옵션과 실제 단축 URL을 확인하지 못해 가져오지 않았어요.");
}
public static void CheckProduct(string original,ProductInfo info){
if(info==null||string.IsNullOrWhiteSpace(info.Name)||!SameProduct(original,info.Source))throw new Exception("발급 링크에서 조회한 상품·옵션이 원본 URL과 일치하지 않아요. 기존 글은 유지했어요.");
// A name that is only the store's name marks a general page rather than a product detail page.
if(new[]{"쿠팡","Coupang"}.Contains((info.Name??"").Trim()))throw new Exception("상품 상세가 아닌 일반 안내 화면이어서 예약하지 않았어요. 파트너스에서 직접 확인한 링크를 사용해 주세요.");
if(new[]{"사용권한","사용 권한이 없","Access Denied","접근이 제한","요청하신 페이지"}.Any(x=>((info.Name??"")+" "+(info.Description??"")).IndexOf(x,StringComparison.OrdinalIgnoreCase)>=0))throw new Exception("쿠팡 상품 페이지의 접근 제한을 확인했어요. 예약하지 않았어요. 파트너스 상품 검색에서 직접 확인한 본인 링크를 사용해 주세요.");if((info.CommerceStatus??"").StartsWith("품절 상태",StringComparison.Ordinal))throw new Exception("조회한 상품이 품절 상태여서 자동 작성을 중단했어요.");
}
public static Draft Compose(Draft before,CoupangBrowserResult issued,ProductInfo info){
CheckProduct(issued.originalUrl,info);
// This runs before any field is copied, so the draft takes the product info after enrichment.
UnitPricing.Enrich(info);
// Old generated text, hashtags and candidates are cleared so none of the earlier post survives.
var d=WritingService.Clone(before);d.contentMode="deal";d.format="blog";d.link=issued.shortUrl;d.product=info.Name;d.facts=info.Description??"";d.source=info.Source;d.imageUrl=info.ImageUrl??"";d.imageSourceType=info.ImageSourceType??"";d.regularPrice=info.RegularPrice??"";d.salePrice=info.SalePrice??"";d.discountRate=info.DiscountRate??"";d.unitPrice=info.UnitPrice??"";d.unitPriceSource=info.UnitPriceSource??"";d.shippingInfo=info.ShippingInfo??"";d.dealNote=ProductCommerce.Note(info);d.commerceStatus=info.CommerceStatus??"";d.commerceCheckedAt=info.CheckedAt??"";d.title=d.body=d.linkReply=d.conversationReply=d.hashtags="";d.hashtagsNeedRefresh=true;d.candidates=new WritingCandidate[0];d.bodyStyle=null;
// Build replaces the unit-price fields copied above, and the body style is derived from the new
// body.
var v=DealPost.Build(d);d.title=v["title"];d.body=v["body"];d.unitPrice=v["unitPrice"];d.unitPriceSource=v["unitPriceSource"];d.bodyStyle=DealPost.Format(d,d.body);return d;
}
}}
