/*
 * Validates a deal draft and turns it into post fields, rich formatting and a final check. Build
 * copies the draft, validates it through InputError, then assembles fixed-form lines. Format later
 * recognises those same lines by their exact text, so a change to a line's wording in Build must
 * be matched in Format. The hashtag helpers find, replace or style the block of hashtags at the
 * end of the body. The planner classes at the end hold planning input and results with default
 * values.
 */
namespace ThreadsWriter;
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Security; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
using System.Drawing; using System.Windows.Forms; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms;
public static class DealPost {
  public const string TossBanner = "💥30일내 최저가 할인💥";
  public const string ClosingFirst = "✅ 초특가 인기 핫딜은";
  public const string ClosingMiddle = "빠르게 품절되거나 가격이 올라갈 수 있으니";
  public const string ClosingLast = "참고 부탁드려요 🙏";
  /// <summary>
  /// Only drafts whose contentMode is exactly "deal" use this builder; a null draft never does.
  /// </summary>
  public static bool Applies(Draft d) { return d != null && d.contentMode == "deal"; }
  /// <summary>
  /// Accepts plain digits or correctly grouped thousands, optionally followed by 원, and returns the
  /// grouped form: "28900 원" becomes "28,900원", while "2,89" is rejected. Blank input gives "",
  /// meaning no price.
  /// </summary>
  public static string Money(string value) {
    if (String.IsNullOrWhiteSpace(value)) return "";
    string v = value.Trim();
    if (!Regex.IsMatch(v, "^(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)\\s*원?$")) throw new ArgumentException("가격은 숫자로 입력해 주세요. 예: 28,900");
    decimal n; if (!Decimal.TryParse(Regex.Replace(v, "[,\\s원]", ""), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0 || n > 999999999m) throw new ArgumentException("가격은 1~999,999,999원 범위로 입력해 주세요.");
    return n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + "원";
  }
  /// <summary>
  /// A null value counts as empty. The value is rejected if it is too long, contains a line break,
  /// an http or https URL, or an angle bracket.
  /// </summary>
  static string Line(string value, int limit, string label) {
    string v = (value ?? "").Trim();
    if (v.Length > limit || Regex.IsMatch(v, "[\\r\\n]|https?://|<|>", RegexOptions.IgnoreCase)) throw new ArgumentException(label + "은 URL·줄바꿈 없이 " + limit + "자 이내로 입력해 주세요.");
    return v;
  }
  /// <summary>
  /// Every failure comes back as its message, including exceptions thrown by the link check and by
  /// Money or Line; "" means the input is valid.
  /// </summary>
  public static string InputError(Draft d) {
    try {
      Logic.Link(d.link);
      if (String.IsNullOrWhiteSpace(d.product)) return "상품 정보를 불러오거나 상품명을 입력해 주세요.";
      Line(d.product, 300, "상품명");
      string regular = Money(d.regularPrice), sale = Money(d.salePrice);
      // Compares the parsed amounts, so equal prices pass and only a sale price above the regular
      // price fails.
      if (regular != "" && sale != "" && Decimal.Parse(Regex.Replace(regular, "[,원]", "")) < Decimal.Parse(Regex.Replace(sale, "[,원]", ""))) return "판매가가 정상가보다 높아요. 입력한 가격을 확인해 주세요.";
      string rate = Line(d.discountRate, 6, "할인율");
      if (rate != "" && !Regex.IsMatch(rate, "^\\d+(?:\\.\\d+)?%?$")) return "할인율은 숫자와 선택적인 % 한 개로 입력해 주세요.";
      string numeric = rate.TrimEnd('%'); decimal percent;
      // Allows decimals and one trailing %, so "12.5%" passes while "150" fails the 0–100 range.
      if (numeric != "" && (!Decimal.TryParse(numeric, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out percent) || percent < 0 || percent > 100)) return "확인한 할인율을 0~100 사이 숫자로 입력해 주세요.";
      // A rate is only shown next to both prices, so it needs both of them.
      if (numeric != "" && (regular == "" || sale == "")) return "할인율을 적을 때는 확인한 정상가와 할인가를 함께 입력해 주세요.";
      Line(d.unitPrice, 80, "단위가격");
      return "";
    } catch (Exception e) { return e.Message; }
  }
  public static Dictionary<string,string> Build(Draft d) {
    // UnitPricing.Prepare runs before InputError, so the checks see whatever it leaves in the
    // draft.
    d = WritingService.Clone(d); UnitPricing.Prepare(d);
    string error = InputError(d); if (error != "") throw new ArgumentException(error);
    string url = Logic.Link(d.link).AbsoluteUri; var lines = new List<string>{"✅ " + d.product.Trim(), ""};
    string regular = Money(d.regularPrice), sale = Money(d.salePrice);
    string rate = (d.discountRate ?? "").Trim().TrimEnd('%');
    if (regular!="") lines.Add("정상가 : "+regular);
    // The label is 할인가 only when both prices exist and differ. For example, 30,000원 for both uses
    // 판매가.
    if (sale!="") lines.Add("↳ "+(regular!="" && regular!=sale?"할인가 : ":"판매가 : ")+sale);
    // A rate of "0" passes validation but adds no line.
    if (rate!="" && Decimal.Parse(rate, System.Globalization.CultureInfo.InvariantCulture) > 0) lines.Add("("+rate+"% 할인된 가격❗)");
    if (!String.IsNullOrWhiteSpace(d.unitPrice)) lines.Add(d.unitPrice.Trim());
    if (Logic.IsToss(url)) lines.Add(TossBanner);
    // Ensures exactly one blank line before the disclosure, even when nothing followed the product
    // line.
    if (lines.Last()!="") lines.Add("");
    lines.Add("✱ "+Logic.DisclosureFor(url)); lines.Add(url);
    // The title is cut to 100 characters. Only a null dealNotice falls back to the three closing
    // lines; an empty string is kept as it is.
    return new Dictionary<string,string>{{"title", d.product.Trim().Substring(0,Math.Min(100,d.product.Trim().Length))},{"body",String.Join("\n",lines)},{"unitPrice",d.unitPrice??""},{"unitPriceSource",d.unitPriceSource??""},{"linkReply",""},{"conversationReply",""},{"practicalAction",""},{"hashtags",d.hashtags??""},{"dealNotice",d.dealNotice ?? DealFooter.DefaultNotice}};
  }
  public static string WithHashtags(string text, string tags) {
    string body = (text ?? "").Replace("\r\n", "\n").TrimEnd();
    // Removes any trailing run of hashtag-only words or lines, so calling this again replaces the
    // tags instead of stacking them. New tags follow after four blank lines.
    body = Regex.Replace(body, "(?:^|\\n)(?:#[^\\s#]+(?:[ \\t]+|\\n|$))+$", "").TrimEnd();
    return body + (String.IsNullOrWhiteSpace(tags) ? "" : "\n\n\n\n\n" + tags.Trim());
  }
  public static string FooterHashtags(string text) {
    // Extracts the same trailing block that WithHashtags removes.
    var match = Regex.Match((text ?? "").Replace("\r\n", "\n").TrimEnd(), "(?:^|\\n)((?:#[^\\s#]+(?:[ \\t]+|\\n|$))+)$");
    return match.Success ? match.Groups[1].Value.Trim() : "";
  }
  public static RichDocument UpdateHashtags(Draft d, string tags) {
    var doc = RichBody.Remap(d.bodyStyle, WithHashtags(d.body, tags));
    // Any paragraph starting with # gets the hashtag style, whatever style Remap carried over.
    foreach (var p in doc.paragraphs) if (String.Concat(p.runs.Select(r=>r.text)).TrimStart().StartsWith("#")) {
      p.align="left"; foreach(var r in p.runs) { r.size=15; r.color="#387cbb"; r.bold=false; r.italic=false; r.underline=false; }
    }
    return doc;
  }
  public static RichDocument Format(Draft d, string text) {
    var doc = RichBody.Plain(text); string unit = (d.unitPrice ?? "").Trim();
    foreach(var p in doc.paragraphs) {
      // Only the first run's text is tested, and the first matching branch wins. The price line is
      // split at " : " into label and amount runs in Build's "↳ label : price" format; an arrow
      // line without " : " gets no price style.
      string t = p.runs[0].text; var r = p.runs[0]; r.size=19;
      if (t == "✅ "+d.product.Trim()) { r.size=24; r.bold=true; }
      else if (t.StartsWith("정상가 : ")) p.align="center";
      else if (t.StartsWith("↳ ") && t.Contains(" : ")) { p.align="center"; int mid=t.IndexOf(" : ", StringComparison.Ordinal); p.runs=new RichRun[]{new RichRun{text="↳ ",bold=true,size=19},new RichRun{text=t.Substring(2,mid-2),bold=true,size=19,color="#ff0000"},new RichRun{text=" : ",size=19},new RichRun{text=t.Substring(mid+3),bold=true,italic=true,underline=true,size=24,color="#2f00ff"}}; }
      else if (t.StartsWith("(") && t.EndsWith("% 할인된 가격❗)")) { p.align="center"; r.size=24; r.bold=true; r.color="#2f00ff"; }
      else if (t==TossBanner || (unit!="" && t==unit)) { p.align="center"; r.bold=true; }
      else if (t.StartsWith("✱ ")) { p.align="center"; r.size=13; }
      else if (t==d.product.Trim()) { p.align="center"; r.bold=true; }
      else if (t.StartsWith("https://")) p.align="center";
      else if (t==ClosingFirst || t==ClosingMiddle || t==ClosingLast) { p.align="center"; r.size=24; r.bold=true; r.color="#636363"; }
      else if (t.StartsWith("#")) { r.size=15; r.color="#387cbb"; }
    }
    return RichBody.Check(doc);
  }
  public static string Validate(Draft d) {
    if ((d.dealNotice ?? "").Length > 2000) return "별도 안내 문구는 2,000자 이하로 입력해 주세요.";
    string error = InputError(d); if (error != "") return error;
    // Checks the edited draft rather than a rebuilt one, so a user-changed title and body must
    // still keep their limits.
    if (String.IsNullOrWhiteSpace(d.title) || d.title.Length>100 || d.title.Contains("\n")||d.title.Contains("\r")) return "상품 제목을 한 줄 100자 이내로 입력해 주세요.";
    string b=(d.body??"").Replace("\r\n","\n"); if(b.Length==0||b.Length>6000) return "간단 상품 게시글 본문은 1~6,000자로 입력해 주세요.";
    string url=Logic.Link(d.link).AbsoluteUri;
    // The link has to stand alone on its own line. The disclosure only has to appear somewhere in
    // the body.
    if(!b.Contains(Logic.DisclosureFor(url))||!b.Split('\n').Contains(url)) return "간단 상품 게시글 본문에 해당 제휴 고지와 상품 링크를 유지해 주세요.";
    if(b.Contains("**")) return "본문에 ** 대신 직접 서식을 적용해 주세요.";
    return "";
  }
}
/// <summary>
/// The defaults apply when a saved planner input leaves fields out.
/// </summary>
public sealed class PlannerInput { public string tool="hooks"; public string product="", facts="", price="", target="", usedFor="", usage="", pros="", cons="", source="", link="", accountTopic="", priceRange="", startDate="", productSource="", retrievedDescription="", retrievedAt="", imageUrl=""; public int commentCount=2,minReviews=300,days=7,infoRatio=2,empathyRatio=2,recommendRatio=1; }
public sealed class PlannerItem { public string label="",text="",note="",type="",date=""; }
public sealed class PlannerResult { public PlannerItem[] items=new PlannerItem[0]; public string productMention=""; }
public sealed class PlannerDocument { public string version="threads-planner-v1", createdAt=""; public PlannerInput input=new PlannerInput(); public PlannerResult result=new PlannerResult(); }
