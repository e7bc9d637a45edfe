/*
 * Checks a product the user picked on the deal-finder site and extracts its purchase links.
 * ReadSelection accepts selection JSON only when its discovery link equals the verified short
 * product link and its source is a site page. It then normalizes the name, image and price.
 * MatchesDetail compares a selection against a detail-page title and option, and PurchaseLanding
 * unwraps the affiliate landing redirect to the inner purchase link. Every URL check shares one
 * rule: absolute https, default port and no user info.
 */
using System;
using System.Text.RegularExpressions;

namespace ThreadsWriter
{
    public sealed class FallcentSelection
    {
        /// <summary>
        /// Fields start as empty strings. ReadSelection replaces purchaseUrl with the verified
        /// link.
        /// </summary>
        public string name = "", image = "", price = "", discoveryUrl = "", source = "", purchaseUrl = "", vendorItemId = "";
    }

    public static class FallcentPolicy
    {
        public const string Home = "https://fallcent.com/product/recommend/?from=gnb";

        static bool Https(string text, out Uri uri)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo == "";
        }

        public static bool IsPage(string text)
        {
            // The host must equal the site exactly, ignoring case, so subdomains fail.
            Uri uri; return Https(text, out uri) && uri.Host.Equals("fallcent.com", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsProductLink(string text)
        {
            Uri uri;
            // The path must be a single segment of 1 to 4096 letters, digits, underscores or
            // hyphens.
            return Https(text, out uri) && uri.Host.Equals("fcnt.link", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(uri.AbsolutePath, @"^/[A-Za-z0-9_-]{1,4096}$");
        }

        public static bool MatchesDetail(string selection, string title, string option)
        {
            selection = Regex.Replace(Logic.ProductTitle(selection ?? ""), @"\s+", " ").Trim();
            title = Regex.Replace(Logic.ProductTitle(title ?? ""), @"\s+", " ").Trim();
            option = Regex.Replace(option ?? "", @"\s+", " ").Trim();
            // Both sides are normalized the same way. A title under two characters never matches,
            // and an option counts only in the exact form "title, option".
            return title.Length >= 2 && (selection == title || (option != "" && selection == title + ", " + option));
        }

        // 폴센트가 감싼 쿠팡 제휴 landing URL에서 안쪽 URL만 꺼낸다.
        public static string PurchaseLanding(string value)
        {
            Uri outer, inner;
            try
            {
                // The outer link must point to the landing page on its exact host and path, with a
                // code parameter carrying the site prefix.
                if (!Https(value, out outer) || outer.Host != "api.adjoin.co.kr" || outer.AbsolutePath != "/cou/land.php" || !Regex.IsMatch(CoupangPartnersApi.Query(value, "code"), @"^fallcent[A-Za-z0-9_-]{0,40}$")) return "";
                string candidate = CoupangPartnersApi.Query(value, "land");
                if (!Https(candidate, out inner) || inner.Host != "link.coupang.com" || inner.AbsolutePath != "/re/AFFSDP" || !Regex.IsMatch(CoupangPartnersApi.Query(candidate, "pageKey"), @"^[0-9]{1,20}$")) return "";
                // Item ids are optional, but any that are present must be 1 to 20 digits.
                foreach (string name in new[] { "itemId", "vendorItemId" })
                {
                    string id = CoupangPartnersApi.Query(candidate, name);
                    if (id != "" && !Regex.IsMatch(id, @"^[0-9]{1,20}$")) return "";
                }
                return candidate;
            }
            catch { return ""; }
        }

        public static string OwnLink(string text)
        {
            Uri uri = Logic.Link(text);
            // Links from the other shopping menu are refused with a message that points the user
            // there.
            if (Logic.IsToss(uri.AbsoluteUri)) throw new Exception("이 창에는 본인 쿠팡파트너스 링크를 넣어 주세요. 토스 상품은 토스 인기상품 메뉴를 이용하세요.");
            return uri.AbsoluteUri;
        }

        public static FallcentSelection ReadSelection(string json, string expectedUrl)
        {
            if (!IsProductLink(expectedUrl)) throw new Exception("폴센트 상품 링크를 확인하지 못했어요.");
            FallcentSelection selected = Logic.Json.Deserialize<FallcentSelection>(json);
            // The JSON must name the same link that was verified, compared as exact strings, and
            // must come from a site page.
            if (selected == null || selected.discoveryUrl != expectedUrl || !IsPage(selected.source)) throw new Exception("현재 폴센트 화면의 선택 항목을 확인하지 못했어요.");
            selected.name = Logic.ProductTitle(selected.name ?? "");
            if (selected.name.Length < 2 || selected.name.Length > 500) throw new Exception("상품명을 읽지 못했어요. 원문에서 상품을 다시 선택해 주세요.");
            // purchaseUrl always comes from expectedUrl and never from the JSON. A price that
            // cannot be formatted becomes empty instead of failing the read.
            selected.purchaseUrl = expectedUrl; selected.image = Logic.ImageUrl(selected.image);
            try { selected.price = DealPost.Money(selected.price); } catch { selected.price = ""; }
            return selected;
        }

        public static readonly string[] Sections = new[] { "오늘의 골드박스", "오늘 많이 구매한 상품", "지금이 타이밍", "카테고리별 급락한 상품" };
    }
}
