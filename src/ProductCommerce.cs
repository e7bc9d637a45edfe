/*
 * Finds page elements by CSS class, counting nested tags to find where each ends, and turns their
 * visible text into checked fields on a ProductInfo. Read fills those fields from the purchase
 * area. Without a purchase area, on the toss.shopping host, it fills only shipping and a status.
 * Read always ends in Finish, which reports missing fields unless a status is already set. Note
 * and Summary later build text from these fields.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadsWriter
{
    public static class ProductCommerce
    {
        /// <summary>
        /// Drops script and style blocks, passes the rest through Logic.Clean, then collapses
        /// whitespace runs to single spaces and trims; null gives an empty string.
        /// </summary>
        public static string Text(string html)
        {
            return Regex.Replace(Logic.Clean(Regex.Replace(html ?? "",
                @"<(script|style)\b[^>]*>.*?</\1>", "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns the single- or double-quoted value of the named attribute in one tag, or an
        /// empty string.
        /// </summary>
        private static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, @"\b" + name + @"\s*=\s*(['""])(.*?)\1",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? m.Groups[2].Value : "";
        }

        /// <summary>
        /// Returns the outer HTML of the first element whose class list holds className as a whole
        /// word, or an empty string, so calls can be chained over absent parts.
        /// </summary>
        public static string Element(string html, string className)
        {
            foreach (Match open in Regex.Matches(html ?? "", @"<([a-z][\w:-]*)\b[^>]*>", RegexOptions.IgnoreCase))
            {
                if (!Attr(open.Value, "class").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Contains(className)) continue;
                var tag = open.Groups[1].Value;
                // Only same-name tags are counted: for <div class=x><div></div></div> depth goes
                // 1, 2, 1, 0 and the match ends at the last close. If nothing balances, the next
                // candidate is tried.
                int depth = 1;
                foreach (Match token in Regex.Matches(html.Substring(open.Index + open.Length),
                    @"</?" + Regex.Escape(tag) + @"\b[^>]*>", RegexOptions.IgnoreCase))
                {
                    depth += token.Value.StartsWith("</") ? -1 : 1;
                    if (depth == 0)
                        return html.Substring(open.Index, open.Length + token.Index + token.Length);
                }
            }
            return "";
        }

        private static string Amount(string text)
        {
            // The whole text must be just a number and the won sign, such as 12,900원, which passes
            // 12,900 to DealPost.Money; other text or a Money failure gives an empty string.
            var m = Regex.Match(Text(text), @"^(\d{1,3}(?:,\d{3})+|\d+)\s*원$");
            if (!m.Success) return "";
            try { return DealPost.Money(m.Groups[1].Value); } catch { return ""; }
        }

        private static string Bounded(string text, int max)
        {
            text = Text(text);
            // Keeps text only when it fits in max characters and holds no URL scheme or angle
            // bracket.
            return text.Length <= max && !Regex.IsMatch(text, @"https?://|[<>]") ? text : "";
        }

        public static void Read(ProductInfo p, string html)
        {
            p.CheckedAt = DateTimeOffset.Now.ToString("o");
            var atf = Element(html, "prod-atf-contents");
            if (atf != "")
            {
                var price = Element(atf, "price-container");
                var regular = Element(price, "original-price");
                var sale = Element(price, "final-price");
                p.RegularPrice = Amount(Element(regular, "original-price-amount"));
                p.SalePrice = Amount(Element(sale, "final-price-amount"));
                if (p.RegularPrice != "" && p.SalePrice != "")
                {
                    // Commas and the won sign are removed before parsing; a sale price above the
                    // regular price clears the regular price and skips the rate.
                    var r = decimal.Parse(Regex.Replace(p.RegularPrice, @"[,원]", ""));
                    var s = decimal.Parse(Regex.Replace(p.SalePrice, @"[,원]", ""));
                    if (s > r) p.RegularPrice = "";
                    else
                    {
                        // Accepts a whole-token percentage from 0 to 99 with optional decimals, or
                        // exactly 100.
                        var rate = Regex.Match(Text(regular), @"(?:^|\s)(\d{1,2}(?:\.\d+)?|100)\s*%");
                        if (rate.Success) p.DiscountRate = rate.Groups[1].Value + "%";
                    }
                }
                p.UnitPrice = Bounded(Text(Element(sale, "final-unit-price")).Trim('(',')'), 80);
                var condition = Text(price);
                var delivery = Text(Element(atf, "delivery-container"));
                // A conditional-deal keyword keeps the price text as a note; if that text is too
                // long or holds a link, all prices are cleared and this status stops Finish
                // writing its own.
                if (Regex.IsMatch(condition, @"쿠폰|와우|회원|카드|즉시할인|첫구매|첫 구매|앱전용|앱 전용"))
                {
                    var conditions = Bounded(condition, 180);
                    if (conditions == "")
                    {
                        p.RegularPrice = p.SalePrice = p.DiscountRate = p.UnitPrice = "";
                        p.CommerceStatus = "가격 조건이 길거나 복잡해 자동 확정하지 못했어요.";
                    }
                    else p.PriceConditions = "가격 영역 표시: " + conditions;
                }
                if (condition.Contains("무료배송") && !delivery.Contains("무료배송"))
                    delivery = (condition.Contains("와우") ? "와우회원 무료배송 · " : "무료배송 · ") + delivery;
                p.ShippingInfo = Bounded(delivery, 100);
                var option = Text(Element(atf, "fashion-option"));
                var chosen = Element(atf, "fashion-option-select__content");
                // Cuts the dropdown markup out so only the chosen label text remains.
                if (chosen != "") option = Text(Element(atf, "fashion-option").Replace(chosen, ""));
                p.SelectedOption = Bounded(option, 100);
                p.CommerceSource = "상품 구매 영역";
            }
            else if (new Uri(p.Source).Host.Equals("toss.shopping", StringComparison.OrdinalIgnoreCase))
            {
                // p.Source must be an absolute URI here. Shipping text runs from the
                // shipping-schedule heading to the next closing div.
                var shipping = Regex.Match(html,
                    @"<h2\b[^>]*>\s*(?:<[^>]+>)*배송일정\s*(?:</[^>]+>)*</h2>(.*?)</div>",
                    RegexOptions.Singleline);
                if (shipping.Success) p.ShippingInfo = Bounded(shipping.Groups[1].Value, 100);
                // A QR prompt in the page text means prices are hidden, so only a status is set.
                if (Regex.IsMatch(Text(html), "QR코드를 찍어\\s*가격을 확인"))
                {
                    p.CommerceStatus = "토스 PC 페이지에서 가격을 공개하지 않고 앱 확인용 QR을 표시해요. 가격·할인율·단위가격은 확인 불가.";
                    p.CommerceSource = "토스 PC 공개 상품 페이지";
                }
            }
            Finish(p);
        }

        public static void Finish(ProductInfo p)
        {
            // Enrich runs before the checks, so fields it fills are not listed as missing.
            UnitPricing.Enrich(p);
            var missing = new System.Collections.Generic.List<string>();
            if (p.RegularPrice == "") missing.Add("정상가");
            if (p.SalePrice == "") missing.Add("판매가");
            if (p.DiscountRate == "") missing.Add("할인율");
            if (p.UnitPrice == "") missing.Add("단위가격");
            if (p.ShippingInfo == "") missing.Add("배송 정보");
            // With two fields missing, the status reads the completion text, then both names
            // joined by a slash.
            if (p.CommerceStatus == "")
                p.CommerceStatus = missing.Count == 0
                    ? "가격·할인율·단위가격·배송 정보를 자동으로 불러왔어요."
                    : "자동 조회 완료 · " + string.Join(" / ", missing) + " 미표시 또는 확인 불가";
        }

        public static string Note(ProductInfo p)
        {
            if (p.SalePrice == "" && p.ShippingInfo == "") return "";
            DateTimeOffset t;
            // CheckedAt is shown in UTC+9; an unparsable stamp drops the date part.
            var checkedAt = DateTimeOffset.TryParse(p.CheckedAt, out t) ? t.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " KST" : "";
            var note = string.Join(" · ", new[] {
                p.PriceConditions,
                checkedAt != "" ? checkedAt + " 조회 기준; 가격·배송은 조건에 따라 달라질 수 있음" : ""
            }.Where(x => x != ""));
            // The option is added only while the note stays within 300 characters, allowing 8 for
            // label and separator.
            if (p.SelectedOption != "" && note.Length + p.SelectedOption.Length + 8 <= 300)
                note = "옵션: " + p.SelectedOption + " · " + note;
            return note;
        }

        public static string Summary(ProductInfo p)
        {
            return string.Join(" · ", new[] {
                p.RegularPrice != "" ? "정상가 " + p.RegularPrice : "",
                p.SalePrice != "" ? "판매가 " + p.SalePrice : "",
                p.DiscountRate != "" ? "할인율 " + p.DiscountRate : "",
                p.UnitPrice, p.ShippingInfo, Note(p)
            }.Where(x => x != ""));
        }
    }
}
