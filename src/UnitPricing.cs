/*
 * Derives a per-unit price label from a product name and its sale price, and refuses whenever the
 * name leaves the contents uncertain. Calculate does the parsing and arithmetic. Enrich and
 * Prepare store its label and basis text on a product or a draft, but only when no price is set
 * yet. Safe re-checks the shape of a stored label, and Include appends that label to a post body
 * as its last line. Empathy drafts are skipped at every step.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ThreadsWriter
{
    public static class UnitPricing
    {
        public const string Calculated = "계산: ";
        public const string GenerationGuidance = " 확인된 단위가격은 앱이 본문 맨 아래에 별도 한 줄로 붙인다. 본문에서 단위가격·묶음 수량을 다시 계산하거나 반복하지 말고 그 한 줄 분량을 남겨라. 단위가격 정보가 없으면 추측하지 않는다.";

        /// <summary>
        /// Any doubt returns an empty string and leaves basis empty. Otherwise basis records the
        /// sale price, the matched part of the name and the resulting label.
        /// </summary>
        public static string Calculate(string name, string salePrice, out string basis)
        {
            basis = "";
            string text = (name ?? "").Trim();
            decimal amount; string sale;
            try
            {
                sale = DealPost.Money(salePrice);
                if (sale == "") return "";
                // Commas and the won sign are stripped so the invariant parse sees a bare number.
                // Any exception here yields no result.
                amount = decimal.Parse(sale.Replace(",", "").Replace("원", ""), CultureInfo.InvariantCulture);
            }
            catch { return ""; }
            // Plus signs, slashes, tildes, numeric ranges, multipliers, and words for choice,
            // random, mixed, bonus, minimum or maximum make the contents uncertain, so the name is
            // refused.
            if (Regex.IsMatch(text, @"[+~∼～/]|\d\s*[-–]\s*\d|선택|랜덤|혼합|증정|이상|최대|(?:\d\s*[xX×*])|[gGlL개매포봉팩]\s*[xX×*]\s*\d")) return "";
            if (Regex.IsMatch(text, @"\d+\s*(?:봉지|상자|묶음|매입|포입|병입|캔입|팩입|EA|ea|종|인분|회분|정|캡슐|알)(?![가-힣])")) return "";
            Match[] counts = Regex.Matches(text, @"(?<![\dA-Za-z가-힣.,])(?<n>\d+(?:,\d{3})*)\s*(?<u>개입|개|매|장|포|봉|병|캔|롤|팩|입|구|세트|박스|통)(?![A-Za-z가-힣\d])").Cast<Match>().ToArray();
            // This second pattern has no lookbehind. A count glued to preceding letters or digits
            // therefore changes the total, and the name is refused.
            if (Regex.Matches(text, @"\d+\s*(?:개입|개|매|장|포|봉|병|캔|롤|팩|입|구|세트|박스|통)(?![A-Za-z가-힣\d])").Count != counts.Length) return "";
            decimal quantity = 0; string qunit = "", sample = "";
            if (counts.Length > 0)
            {
                if (counts.Length > 2) return "";
                // Two counts pass only as an item count followed by a single outer container. For
                // example, "30개 1박스" divides by 30.
                if (counts.Length == 2 && !(counts[1].Groups["n"].Value == "1" && Regex.IsMatch(counts[1].Groups["u"].Value, "^(세트|박스|팩|통)$") && !Regex.IsMatch(counts[0].Groups["u"].Value, "^(세트|박스|팩|통)$"))) return "";
                decimal parsed; if (!decimal.TryParse(counts[0].Groups["n"].Value.Replace(",", ""), out parsed) || parsed <= 0 || parsed > 1000000) return "";
                quantity = parsed; qunit = counts[0].Groups["u"].Value; qunit = qunit == "개입" || qunit == "입" ? "개" : qunit; sample = counts[0].Value;
            }
            if (quantity == 0)
            {
                // 포장 단위가 없을 때만 용량·중량을 읽는다. 텀블러·냄비 같은 용기 용량은 제품 수량이 아니다.
                if (Regex.IsMatch(text, @"용기|텀블러|물병|보틀|공병|냄비|프라이팬|계량|디스펜서|보온병|휴지통|도시락통|밥솥|냉장고|오븐|주전자|러닝화|운동화|배터리|충전기")) return "";
                Match[] sizes = Regex.Matches(text, @"(?<![\dA-Za-z가-힣.,])(?<n>\d+(?:,\d{3})*(?:\.\d+)?)\s*(?<u>kg|g|ml|l|리터)(?![A-Za-z가-힣\d])", RegexOptions.IgnoreCase).Cast<Match>().ToArray();
                // Exactly one size is required. Kilograms and litres are scaled to grams and
                // millilitres and then counted in hundreds: 1.5kg at 9,000원 gives quantity 15 and
                // "100g당 600원".
                if (sizes.Length != 1) return "";
                decimal size; if (!decimal.TryParse(sizes[0].Groups["n"].Value.Replace(",", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out size) || size <= 0 || size > 1000000) return "";
                string u = sizes[0].Groups["u"].Value.ToLowerInvariant();
                if (u == "kg" || u == "l" || u == "리터") size *= 1000;
                quantity = size / 100; qunit = u == "g" || u == "kg" ? "100g" : "100ml"; sample = sizes[0].Value;
            }
            else qunit = "1" + qunit;
            // Rounding goes half away from zero, and 약 marks an inexact result. For example,
            // 10,000원 for 30개 gives 333.33, shown as "1개당 약 333원".
            decimal raw = amount / quantity, rounded = Math.Round(raw, 0, MidpointRounding.AwayFromZero);
            if (rounded < 1 || rounded > 999999999) return "";
            string formatted = qunit + "당 " + (raw == rounded ? "" : "약 ") + rounded.ToString("#,0", CultureInfo.InvariantCulture) + "원";
            basis = "계산: 표시 판매가 " + DealPost.Money(salePrice) + " / 상품 구성 " + sample + " → " + formatted + (raw == rounded ? "" : " (원 단위 반올림)");
            return formatted;
        }

        /// <summary>
        /// Accepts only a label of at most 80 characters: an optional number, a known unit, 당, an
        /// optional 약 and an amount in 원. Every label Calculate produces fits this shape.
        /// </summary>
        public static string Safe(string value)
        {
            string v = (value ?? "").Trim();
            return v.Length <= 80 && Regex.IsMatch(v, @"^(?:\d+(?:\.\d+)?\s*)?(?:개|매|장|포|봉|병|캔|롤|팩|입|구|세트|박스|통|kg|g|ml|l)\s*당\s*(?:약\s*)?\d[\d,]*(?:\.\d+)?\s*원$", RegexOptions.IgnoreCase) ? v : "";
        }

        public static void Enrich(ProductInfo info)
        {
            if (info == null) return;
            // A price already shown on the product is kept. Only an empty source gets the
            // displayed-price label.
            if (!string.IsNullOrWhiteSpace(info.UnitPrice)) { if (info.UnitPriceSource == "") info.UnitPriceSource = "상품 구매 영역에 표시된 단위가격"; return; }
            string basis; info.UnitPrice = Calculate(info.Name, info.SalePrice, out basis); info.UnitPriceSource = basis;
        }

        public static string Include(string body, Draft d)
        {
            string unit = Safe(d.unitPrice);
            // The label goes after a blank line, with trailing whitespace trimmed. It is not added
            // when the body already contains it.
            return !Logic.IsEmpathy(d) && unit != "" && !body.Contains(unit) ? body.TrimEnd() + "\n\n" + unit : body;
        }

        public static void Prepare(Draft d)
        {
            // An existing draft price is never overwritten.
            if (d == null || Logic.IsEmpathy(d) || !string.IsNullOrWhiteSpace(d.unitPrice)) return;
            string basis; d.unitPrice = Calculate(d.product, d.salePrice, out basis); d.unitPriceSource = basis;
        }
    }
}
