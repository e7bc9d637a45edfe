/*
 * Wraps the shopping service's share-link API: it gets client-credential tokens, reads product
 * detail, best-seller and category data, and issues tracked short links. Every network call first
 * goes through EnsureToken, which reuses the stored token or fetches and saves a new one, then
 * through Get, which turns HTTP or resultType failures into exceptions. Parsed responses pass
 * through the Map, Str and Number helpers, so absent or wrongly typed fields become empty values
 * that later checks reject. Best-seller pages, categories and issued links are kept per account,
 * keyed by a hash of the access key, so switching keys never serves another account's data.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ThreadsWriter {

public static class TossShareLinkApi {
    const string TokenUrl = "https://oauth2.cert.toss.im/token";
    const string ApiBase = "https://sharelink.toss.im/openapi";

    /// <summary>
    /// Category tree cache for one account at a time; categoryAccount and categoryExpires decide
    /// whether it can be returned.
    /// </summary>
    static TossCategory[] categoryCache;
    static DateTime categoryExpires;
    /// <summary>
    /// When set, every client is built on the handler it returns; when null, the default handler is
    /// used.
    /// </summary>
    static Func<HttpMessageHandler> handlerFactory = OutsideHosts.Factory();
    /// <summary>
    /// Builds a new client with a 20-second timeout on every call; each caller disposes it with a
    /// using block.
    /// </summary>
    static HttpClient Client() {
        var client = handlerFactory == null ? new HttpClient() : new HttpClient(handlerFactory());
        client.Timeout = TimeSpan.FromSeconds(20);
        return client;
    }
    /// <summary>
    /// A null, an array or a scalar becomes an empty dictionary, so later lookups return defaults
    /// instead of throwing.
    /// </summary>
    static Dictionary<string, object> Map(object value) {
        return value as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    static string Str(Dictionary<string, object> m, string key) {
        // A missing key or a null value gives "", which the callers treat as absent.
        object v; return m.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }
    static long Number(Dictionary<string, object> m, string key) {
        object v; long n;
        // Only whole integers parse, so a value of 12.5 or text gives 0; callers read 0 as "no
        // value".
        return m.TryGetValue(key, out v) && v != null && long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }
    /// <summary>
    /// Returns the digit group of the first URL that is absolute https on the expected shopping
    /// host and whose path has a "t/&lt;digits&gt;" segment; for example "/t/12345/" gives "12345",
    /// and "" means no URL matched.
    /// </summary>
    public static string ProductGroupId(params string[] urls) {
        foreach (var raw in urls ?? new string[0]) {
            Uri u;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out u) || !u.Host.Equals("toss.shopping", StringComparison.OrdinalIgnoreCase) || u.Scheme != "https") continue;
            Match m = Regex.Match(u.AbsolutePath, @"(?:^|/)t/(\d+)(?:/|$)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
        }
        return "";
    }
    /// <summary>
    /// Loads the stored settings, ensures a read token, and writes the settings back only when the
    /// token changed, so a reused token causes no save.
    /// </summary>
    static async Task<TossApiSettings> EnsureToken(CancellationToken ct) {
        TossApiSettings s = TossApiSettingsStore.Load();
        string before = s.AccessToken;
        s = await EnsureToken(s, ct); if (before != s.AccessToken) TossApiSettingsStore.Save(s);
        return s;
    }
    static Task<TossApiSettings> EnsureToken(TossApiSettings s, CancellationToken ct) { return EnsureToken(s, ct, false); }
    /// <summary>
    /// With write set, a cached token is reused only if its scope includes sharelink:write;
    /// otherwise a new token asks for both scopes.
    /// </summary>
    static async Task<TossApiSettings> EnsureToken(TossApiSettings s, CancellationToken ct, bool write) {
        // Fails before any network call when either key is blank.
        if (s == null || string.IsNullOrWhiteSpace(s.AccessKey) || string.IsNullOrWhiteSpace(s.SecretKey)) throw new Exception("Access Key와 Secret Key를 모두 입력해 주세요.");
        DateTimeOffset expires;
        // The cached token is kept only if it parses and stays valid for more than two minutes,
        // leaving room for the request that follows.
        if (!string.IsNullOrWhiteSpace(s.AccessToken) && DateTimeOffset.TryParse(s.TokenExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expires)
            && expires > DateTimeOffset.UtcNow.AddMinutes(2) && (!write || (s.TokenScope ?? "").Contains("sharelink:write"))) return s;
        using (HttpClient http = Client()) {
            using (var form = new FormUrlEncodedContent(new[] {
                new KeyValuePair<string,string>("grant_type", "client_credentials"),
                new KeyValuePair<string,string>("client_id", s.AccessKey),
                new KeyValuePair<string,string>("client_secret", s.SecretKey),
                new KeyValuePair<string,string>("scope", write ? "sharelink:read sharelink:write" : "sharelink:read")
            }))
            using (HttpResponseMessage res = await http.PostAsync(TokenUrl, form, ct)) {
                string raw = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) throw new Exception("토스 인증 토큰 발급 실패 (HTTP " + (int)res.StatusCode + "). API 키와 계정 승인 상태를 확인해 주세요.");
                Dictionary<string,object> result=Map(Logic.Json.DeserializeObject(raw)); string token=Str(result,"access_token"); int seconds;
                if (token == "") throw new Exception("토스 인증 응답에 access_token이 없어요.");
                // expires_in must be a positive integer; a missing or zero lifetime is rejected
                // rather than storing a token that looks expired.
                if (!int.TryParse(Str(result, "expires_in"), out seconds) || seconds <= 0) throw new Exception("토스 인증 응답의 토큰 유효기간을 확인하지 못했어요.");
                // When the server omits scope, the requested scope is assumed so the write check
                // below can still run.
                s.TokenScope = Str(result, "scope"); if (s.TokenScope == "") s.TokenScope = write ? "sharelink:read sharelink:write" : "sharelink:read";
                if (write && !s.TokenScope.Contains("sharelink:write")) throw new Exception("링크 발급에 필요한 sharelink:write 권한이 없어요. 토스 API 승인을 확인해 주세요.");
                s.AccessToken = token;
                // Stored in round-trip "o" format so the TryParse at the top of this method reads
                // it back exactly.
                s.TokenExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(seconds).ToString("o", CultureInfo.InvariantCulture);
            }
        }
        return s;
    }
    /// <summary>
    /// Adds the bearer token and returns the parsed body only when both the HTTP status and
    /// resultType equal SUCCESS; any other outcome throws.
    /// </summary>
    static async Task<Dictionary<string,object>> Get(string url, TossApiSettings s, CancellationToken ct) {
        using (HttpClient http = Client()) {
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", s.AccessToken);
            using (HttpResponseMessage res = await http.GetAsync(url, ct)) {
                string raw = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) throw new Exception("토스 상품 조회 실패 (HTTP " + (int)res.StatusCode + "). API 승인 범위와 등록된 출발지 IP를 확인해 주세요.");
                Dictionary<string,object> json = Map(Logic.Json.DeserializeObject(raw));
                if (Str(json, "resultType") != "SUCCESS") throw new Exception("토스 상품 조회가 거절됐어요. API 키·read 권한·등록된 출발지 IP를 확인해 주세요.");
                return json;
            }
        }
    }
    /// <summary>
    /// Uses the passed settings without saving them, so a new token fetched here is not persisted
    /// until the user saves.
    /// </summary>
    public static async Task<string> TestConnection(TossApiSettings settings, CancellationToken ct) {
        TossApiSettings s = await EnsureToken(settings, ct);
        Dictionary<string,object> json = await Get("https://sharelink.toss.im/openapi/health", s, ct);
        var success = json.ContainsKey("success") ? json["success"] : null;
        var m = Map(success);
        // The health endpoint counts as up only when success.status is exactly "ok".
        if (Str(m, "status") != "ok") throw new Exception("토스 API 인증은 됐지만 연결 상태를 확인하지 못했어요.");
        return "토스 쉐어링크 API 연결 성공 (sharelink:read). 저장을 눌러 적용해 주세요.";
    }
    /// <summary>
    /// Fills price, name and image from product detail; apart from cancellation, failures never
    /// escape and are reported only through CommerceStatus.
    /// </summary>
    public static async Task<ProductInfo> Enrich(ProductInfo info, string inputLink, CancellationToken ct) {
        // Returns the input unchanged unless the link passes Logic.IsToss and the API settings are
        // configured.
        if (info == null || !Logic.IsToss(inputLink) || !TossApiSettingsStore.IsConfigured()) return info;
        // The product's Source URL is tried before the typed link, so a recognized source wins.
        string groupId = ProductGroupId(info.Source, inputLink);
        if (groupId == "") { info.CommerceStatus = "토스 API 설정은 저장됐지만 링크에서 상품 그룹 ID를 확인하지 못했어요. 토스 상품 페이지 주소를 확인해 주세요."; return info; }
        try {
            TossApiSettings s = await EnsureToken(ct);
            Dictionary<string,object> json = await Get(ApiBase + "/products/detail?tacaIds=" + Uri.EscapeDataString(groupId), s, ct);
            var success = json.ContainsKey("success") ? json["success"] : null;
            var m = Map(success);
            var items = m.ContainsKey("items") ? m["items"] as object[] : null;
            if (items == null || items.Length == 0) { info.CommerceStatus = "토스 API에서 이 상품을 찾지 못했어요. 링크와 판매 상태를 확인해 주세요."; return info; }
            var p = Map(items[0]);
            // The first item must carry the requested group ID; otherwise nothing from it is
            // applied.
            if (Str(p, "tacaId") != groupId) { info.CommerceStatus = "토스 API 응답의 상품 ID가 링크와 달라 가격을 적용하지 않았어요."; return info; }
            string apiName = Str(p, "displayName");
            // A name shorter than two characters, or one holding the fixed store label, counts as
            // unusable, and the prices are left untouched.
            if (apiName.Length < 2 || apiName.IndexOf("토스쇼핑", StringComparison.OrdinalIgnoreCase) >= 0) { info.CommerceStatus = "토스 API 응답에서 상품명을 확인하지 못해 가격을 적용하지 않았어요."; return info; }
            info.Name = Logic.ProductTitle(apiName);
            // Zero means missing or unparsable, so each field below is blank rather than "0"; for
            // example a displayPrice of 12900 is formatted through DealPost.Money("12900").
            long sale = Number(p, "displayPrice"), regular = Number(p, "originalPrice"), discount = Number(p, "discountRate");
            info.SalePrice = sale > 0 ? DealPost.Money(sale.ToString(CultureInfo.InvariantCulture)) : "";
            info.RegularPrice = regular > 0 ? DealPost.Money(regular.ToString(CultureInfo.InvariantCulture)) : "";
            info.DiscountRate = discount > 0 ? discount.ToString(CultureInfo.InvariantCulture) + "%" : "";
            info.UnitPrice = ""; info.ShippingInfo = sale > 0 ? "토스 표시 판매가에 배송비 포함" : "";
            info.PriceConditions = "토스 쉐어링크 API 기준 · 배송비 포함 판매가";
            info.CheckedAt = DateTimeOffset.Now.ToString("o"); info.CommerceSource = "토스 쉐어링크 Open API";
            string image = Logic.ImageUrl(Str(p, "thumbnailUrl"));
            object rawImages;
            // mainImageUrls is used only when the thumbnail gives no usable image, and only its
            // first entry is tried.
            if (image == "" && p.TryGetValue("mainImageUrls", out rawImages)) {
                var images = rawImages as object[];
                if (images != null && images.Length > 0) image = Logic.ImageUrl(Convert.ToString(images[0], CultureInfo.InvariantCulture));
            }
            if (image != "") { info.ImageUrl = image; info.ImageSourceType = "토스 쉐어링크 Open API 제공 썸네일"; }
            info.CommerceStatus = (p.ContainsKey("isSoldOut") && Convert.ToBoolean(p["isSoldOut"]) ? "품절 상태 · " : "") + "토스 API 최신 가격을 조회했어요. 상품 그룹의 대표 옵션 기준이며 옵션별 가격은 다를 수 있어요.";
            UnitPricing.Enrich(info);
        } catch (OperationCanceledException) { throw; } catch (Exception e) { info.CommerceStatus = "토스 API 가격 조회 실패 · " + e.Message; }
        return info;
    }
    /// <summary>
    /// Parses a detail response string like Enrich, but it throws on every mismatch, and it leaves
    /// the image and status fields unchanged.
    /// </summary>
    public static ProductInfo ApplyDetail(ProductInfo info, string json, string expectedGroupId) {
        Dictionary<string,object> root=Map(Logic.Json.DeserializeObject(json)); if(Str(root,"resultType")!="SUCCESS") throw new Exception("API response is not SUCCESS");
        Dictionary<string,object> success=Map(root.ContainsKey("success")?root["success"]:null); object[] items=success.ContainsKey("items")?success["items"] as object[]:null;
        if(items==null || items.Length==0) throw new Exception("API response has no products"); Dictionary<string,object> p=Map(items[0]); if(Str(p,"tacaId")!=expectedGroupId) throw new Exception("Product group ID mismatch");
        long sale=Number(p,"displayPrice"),regular=Number(p,"originalPrice"),discount=Number(p,"discountRate");
        info.Name=Logic.ProductTitle(Str(p,"displayName")); info.SalePrice=sale>0?DealPost.Money(sale.ToString(CultureInfo.InvariantCulture)):""; info.RegularPrice=regular>0?DealPost.Money(regular.ToString(CultureInfo.InvariantCulture)):""; info.DiscountRate=discount>0?discount.ToString(CultureInfo.InvariantCulture)+"%":"";
        info.UnitPrice=""; info.ShippingInfo=sale>0?"토스 표시 판매가에 배송비 포함":""; info.PriceConditions="토스 쉐어링크 API 기준 · 배송비 포함 판매가"; info.CommerceSource="토스 쉐어링크 Open API"; UnitPricing.Enrich(info); return info;
    }
    /// <summary>
    /// Shared page cache for general and per-category best-sellers, told apart by key prefix; an
    /// entry is replaced when it is fetched again.
    /// </summary>
    static readonly Dictionary<string,PageCache> pages = new Dictionary<string,PageCache>();
    sealed class PageCache { public TossPopularPage page; public DateTime expires; }
    static string categoryAccount = "";
    /// <summary>
    /// Upper-case hex SHA-256 of the access key, used as the account identity in cache keys and
    /// stored links.
    /// </summary>
    static string AccountKey(TossApiSettings s) { using (var sha=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.AccessKey))).Replace("-",""); }
    /// <summary>
    /// A link counts as current only when both its account hash and its publisher ID, compared
    /// without case, match the loaded settings.
    /// </summary>
    public static bool IsCurrentLink(TossIssuedLink link) { TossApiSettings s = TossApiSettingsStore.Load(); return link != null && link.account == AccountKey(s) && string.Equals(link.publisherId, s.PublisherId, StringComparison.OrdinalIgnoreCase); }
    static string LinkCachePath { get { return Path.Combine(Logic.DataDir, "toss-issued-links.json"); } }
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and zero is refused; leading zeros
    /// are dropped, so "007" becomes "7".
    /// </summary>
    static string Id(string id) { long n; if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0) throw new Exception("상품 옵션 ID를 확인하지 못했어요."); return n.ToString(CultureInfo.InvariantCulture); }
    static string MoneyValue(Dictionary<string,object> m, string key) { long n = Number(m, key); return n > 0 ? DealPost.Money(n.ToString(CultureInfo.InvariantCulture)) : ""; }
    public static TossPopularPage ReadPopular(string json) {
        Dictionary<string,object> root=Map(Logic.Json.DeserializeObject(json)); if(Str(root,"resultType")!="SUCCESS") throw new Exception("토스 인기상품 조회가 거절됐어요. read 권한과 등록된 IP를 확인해 주세요.");
        Dictionary<string,object> success=Map(root.ContainsKey("success")?root["success"]:null); object raw; object[] items=success.TryGetValue("items",out raw)?raw as object[]:null; if(items==null) throw new Exception("인기상품 목록 응답이 불완전해요.");
        var products=new List<TossPopularItem>();
        // One item without a name or with a bad item ID fails the whole page, not just that item.
        foreach(object o in items){ var p=Map(o); string name=Logic.ProductTitle(Str(p,"displayName")); if(name=="") throw new Exception("상품명이 없는 목록을 받았어요."); string id=Id(Str(p,"tacaItemId")); long discount=Number(p,"discountRate");
            // Rank is capped at int.MaxValue before the cast; discount is shown only when it lies
            // in 1..100.
            products.Add(new TossPopularItem{id=id,name=name,image=Logic.ImageUrl(Str(p,"thumbnailUrl")),productUrl=SafeProductUrl(Str(p,"productUrl")),rank=(int)Math.Min(int.MaxValue,Number(p,"rank")),soldOut=Str(p,"isSoldOut").Equals("True",StringComparison.OrdinalIgnoreCase),salePrice=MoneyValue(p,"displayPrice"),regularPrice=MoneyValue(p,"originalPrice"),discount=discount>0&&discount<=100?discount.ToString(CultureInfo.InvariantCulture)+"%":"",reviewCount=Number(p,"reviewCount")});
        }
        // Unit prices are worked out from each item's name and formatted sale price after the list
        // is built.
        string unitSource; foreach(TossPopularItem item in products) { item.unitPrice=UnitPricing.Calculate(item.name,item.salePrice,out unitSource); item.unitPriceSource=unitSource; }
        // A page that claims more results but gives no cursor is rejected, so paging cannot repeat
        // the first page forever.
        string next=Str(success,"nextCursor"); bool hasNext=Str(success,"hasNext").Equals("True",StringComparison.OrdinalIgnoreCase); if(hasNext && string.IsNullOrEmpty(next)) throw new Exception("다음 페이지 정보가 불완전해요."); return new TossPopularPage{items=products.ToArray(),nextCursor=next,hasNext=hasNext,checkedAt=DateTimeOffset.UtcNow.ToString("o")}; }
    /// <summary>
    /// Keeps the URL only when Logic.Link accepts it and its host is the shopping host; otherwise,
    /// or if it throws, gives "".
    /// </summary>
    static string SafeProductUrl(string url) { try { return Logic.Link(url).Host.Equals("toss.shopping",StringComparison.OrdinalIgnoreCase)?url:""; } catch { return ""; } }
    public static async Task<TossPopularPage> Popular(string cursor, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        // Cursors longer than 4096 characters are refused before they reach the cache key or the
        // query string.
        if ((cursor ?? "").Length > 4096) throw new Exception("페이지 정보를 다시 불러와 주세요.");
        TossApiSettings s = TossApiSettingsStore.Load(); string cacheKey = AccountKey(s) + ":" + (cursor ?? ""); PageCache cached;
        // Cached per account and cursor for one hour, and served without a token check.
        if (pages.TryGetValue(cacheKey, out cached) && cached.expires > DateTime.UtcNow) return cached.page;
        s = await EnsureToken(ct);
        string url = "https://sharelink.toss.im/openapi/products/best-selling?size=30" + (string.IsNullOrEmpty(cursor) ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        Dictionary<string,object> json = await Get(url, s, ct);
        // The parsed dictionary is serialized again so that ReadPopular's string-based validation
        // is reused unchanged.
        TossPopularPage page=ReadPopular(Logic.Json.Serialize(json)); pages[cacheKey]=new PageCache{page=page,expires=DateTime.UtcNow.AddHours(1)}; return page;
    }
    /// <summary>
    /// Depth-first walk that adds each category before its children, with paths built as "Parent
    /// &gt; Child".
    /// </summary>
    static void FlattenCategories(object[] input, string parent, List<TossCategory> output, int depth) {
        // Called with depth 1, so a sixth level of nesting is rejected.
        if (depth > 5) throw new Exception("카테고리 구조가 올바르지 않아요.");
        foreach(object o in input){
            var m=Map(o); string name=Str(m,"displayName"); string id=Id(Str(m,"categoryId"));
            // A duplicate ID anywhere in the tree, not only among siblings, fails the whole
            // response.
            if(name=="" || output.Any(c=>c.id==id)) throw new Exception("카테고리 응답이 올바르지 않아요.");
            string path=parent==""?name:parent+" > "+name; output.Add(new TossCategory{id=id,name=path});
            // A children key holding something other than an array is an error, while a missing
            // children key marks a leaf.
            object children; if(m.TryGetValue("children",out children)){ object[] rows=children as object[]; if(rows==null) throw new Exception("카테고리 응답이 불완전해요."); FlattenCategories(rows,path,output,depth+1); }
        }
    }
    public static TossCategory[] ReadCategories(string json) {
        Dictionary<string,object> root=Map(Logic.Json.DeserializeObject(json)); if(Str(root,"resultType")!="SUCCESS") throw new Exception("카테고리 조회가 거절됐어요.");
        Dictionary<string,object> success=Map(root.ContainsKey("success")?root["success"]:null); object raw; object[] categories=success.TryGetValue("categories",out raw)?raw as object[]:null; if(categories==null) throw new Exception("카테고리 응답이 불완전해요.");
        var result=new List<TossCategory>(); FlattenCategories(categories,"",result,1); return result.ToArray();
    }
    public static async Task<TossCategory[]> Categories(CancellationToken ct) {
        // The cache is reused only for the same account within a day; any other account triggers a
        // fresh fetch.
        TossApiSettings s=TossApiSettingsStore.Load(); string account=AccountKey(s); if(categoryCache!=null && categoryAccount==account && categoryExpires>DateTime.UtcNow) return categoryCache; s=await EnsureToken(ct);
        Dictionary<string,object> json=await Get("https://sharelink.toss.im/openapi/categories",s,ct);
        TossCategory[] result=ReadCategories(Logic.Json.Serialize(json)); categoryCache=result; categoryAccount=account; categoryExpires=DateTime.UtcNow.AddDays(1); return result;
    }
    public static async Task<TossPopularPage> CategoryPopular(string category, string cursor, CancellationToken ct) {
        // The category is normalized by Id first, so both the cache key and the URL use canonical
        // digits.
        category=Id(category); if((cursor??"").Length>4096) throw new Exception("페이지 정보를 다시 불러와 주세요.");
        TossApiSettings s=TossApiSettingsStore.Load(); string cacheKey=AccountKey(s)+":category:"+category+":"+(cursor??"");PageCache cached;
        if(pages.TryGetValue(cacheKey,out cached)&&cached.expires>DateTime.UtcNow) return cached.page;
        s=await EnsureToken(ct);
        Dictionary<string,object> json=await Get("https://sharelink.toss.im/openapi/products/best-categories/"+category+"?size=30" + (string.IsNullOrEmpty(cursor)?"":"&cursor="+Uri.EscapeDataString(cursor)),s,ct);
        // The response must name the requested category, so a page for another category is never
        // cached or shown.
        object raw=json.ContainsKey("success")?json["success"]:null;var success=Map(raw);string responseCategory=Str(Map(success.ContainsKey("category")?success["category"]:null),"categoryId");if(responseCategory!=category)throw new Exception("카테고리 응답이 선택한 분류와 달라 표시하지 않았어요.");TossPopularPage page=ReadPopular(Logic.Json.Serialize(json));
        // Entries expire at the next 09:00 in a fixed +09:00 offset; at 08:30 that is 09:00 the
        // same day, and at 10:00 it is 09:00 the next day.
        DateTimeOffset now=DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)),reset=new DateTimeOffset(now.Year,now.Month,now.Day,9,0,0,TimeSpan.FromHours(9));if(reset<=now)reset=reset.AddDays(1);
        pages[cacheKey]=new PageCache{page=page,expires=reset.UtcDateTime};return page;
    }
    /// <summary>
    /// Confirms that an ID and name picked on screen map to exactly one in-stock option, looking
    /// the ID up both as an item ID and as a group ID.
    /// </summary>
    public static async Task<TossPopularItem> ResolveVisibleProduct(string visibleId,string visibleName,CancellationToken ct){
        visibleId=Id(visibleId);
        visibleName=Logic.ProductTitle(visibleName);
        if(visibleName.Length<2||visibleName.Length>500)throw new Exception("토스 원본에서 선택한 상품명을 확인하지 못했어요.");
        TossApiSettings s=await EnsureToken(ct);
        var matches=new Dictionary<string,TossPopularItem>();
        foreach(string query in new[]{"tacaItemIds","tacaIds"}){
            Dictionary<string,object> json=await Get("https://sharelink.toss.im/openapi/products/detail?"+query+"="+visibleId,s,ct);
            object raw=json.ContainsKey("success")?json["success"]:null;
            var success=Map(raw);
            object rows;
            object[] products=success.TryGetValue("items",out rows)?rows as object[]:null;
            if(products==null)throw new Exception("상품 상세 API 응답이 불완전해요.");
            foreach(object source in products){
                var product=Map(source);
                string returnedId=Id(Str(product,"tacaItemId"));
                // Each query must return only rows that carry the requested identifier in the
                // matching field; any other row aborts the lookup.
                if((query=="tacaItemIds" && returnedId!=visibleId)
                   || (query=="tacaIds" && Str(product,"tacaId")!=visibleId))
                    throw new Exception("상품 상세 응답의 식별자가 요청과 달라 중단했어요.");
                // Only exact title matches count, so other options in the same group are skipped.
                if(Logic.ProductTitle(Str(product,"displayName"))!=visibleName)continue;
                object soldOut;
                // isSoldOut must be a real JSON boolean; a missing value or a string stops the
                // lookup instead of being guessed.
                if(!product.TryGetValue("isSoldOut",out soldOut) || !(soldOut is bool))
                    throw new Exception("상품의 판매 상태를 확인하지 못했어요.");
                if((bool)soldOut)throw new Exception("선택한 상품이 품절이라 자동 작성을 중단했어요.");
                // Wraps the single product in a synthetic SUCCESS response so that ReadPopular
                // builds the item with the same rules as the lists.
                TossPopularPage page=ReadPopular(Logic.Json.Serialize(new{resultType="SUCCESS",success=new{items=new Dictionary<string,object>[]{product},hasNext=false}}));
                // Keyed by item ID, so the same option found by both queries counts only once.
                matches[returnedId]=page.items[0];
            }
        }
        if(matches.Count!=1)throw new Exception("토스 원본과 정확히 일치하는 상품 옵션을 하나로 확인하지 못했어요. 상품을 다시 선택해 주세요.");
        TossPopularItem result=matches.Values.Single();if(result.productUrl==""||result.image==""||result.salePrice=="")throw new Exception("선택한 상품의 주소·이미지 또는 판매가를 확인하지 못했어요.");
        result.checkedAt=DateTimeOffset.UtcNow.ToString("o");return result;
    }
    public static TossIssuedLink ReadIssued(string json, string itemId, string publisherId) {
        var root=Map(Logic.Json.DeserializeObject(json)); if(Str(root,"resultType")!="SUCCESS") throw new Exception("이 상품의 링크 발급이 거절됐어요. 판매 상태·발급 자격·write 권한·일 한도를 확인해 주세요.");
        var success=Map(root.ContainsKey("success")?root["success"]:null); if(Id(Str(success,"tacaItemId"))!=Id(itemId)||!Str(success,"publisherId").Equals(publisherId,StringComparison.OrdinalIgnoreCase)) throw new Exception("발급 응답의 상품 또는 회원 연동 ID가 달라 링크를 적용하지 않았어요.");
        // The short URL must parse, pass Logic.IsToss and not be a "/t/" product-page path, so
        // only a tracked short link is accepted.
        string shortUrl=Str(success,"shortUrl"); Uri u; try{u=Logic.Link(shortUrl);}catch{throw new Exception("발급된 단축 링크 형식을 확인하지 못했어요.");} if(!Logic.IsToss(u.AbsoluteUri)||u.AbsolutePath.StartsWith("/t/")) throw new Exception("발급 응답에서 토스 단축 추적 링크를 확인하지 못했어요.");
        return new TossIssuedLink{itemId=itemId,publisherId=publisherId,url=u.AbsoluteUri,issuedAt=DateTimeOffset.UtcNow.ToString("o")};
    }
    /// <summary>
    /// Returns the stored link for this account, publisher and item when one exists; otherwise
    /// issues one and adds it to the link file.
    /// </summary>
    public static async Task<TossIssuedLink> Issue(string itemId, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();itemId=Id(itemId);
        // The publisher ID must be a GUID before the link file or the network is touched.
        TossApiSettings s=TossApiSettingsStore.Load();Guid ignored;if(!Guid.TryParse(s.PublisherId,out ignored))throw new Exception("토스 API 설정에 본인의 회원 연동 ID(UUID)를 입력하고 저장해 주세요.");
        string account=AccountKey(s);List<TossIssuedLink> all=new List<TossIssuedLink>();
        // An unreadable link file stops the call, so it is never overwritten with a list missing
        // its old entries.
        if(File.Exists(LinkCachePath)){try{TossIssuedLink[] list=Logic.Json.Deserialize<TossIssuedLink[]>(File.ReadAllText(LinkCachePath)); if(list==null)list=new TossIssuedLink[0]; all=list.ToList();}catch{throw new Exception("발급 링크 보관 파일을 읽지 못했어요. 기존 파일을 보존하고 작업을 중단했어요.");}}
        // LastOrDefault picks the newest matching entry when an item has been stored more than
        // once.
        TossIssuedLink existing=all.LastOrDefault(x=>x.account==account && x.publisherId.Equals(s.PublisherId,StringComparison.OrdinalIgnoreCase) && x.itemId==itemId);
        // A stored link passes the same checks as a fresh response, and its original issuedAt is
        // kept.
        if(existing!=null){TossIssuedLink found=ReadIssued(Logic.Json.Serialize(new Dictionary<string,object>{{"resultType","SUCCESS"},{"success",new Dictionary<string,object>{{"tacaItemId",existing.itemId},{"publisherId",existing.publisherId},{"shortUrl",existing.url}}}}),itemId,s.PublisherId);found.account=account;found.issuedAt=existing.issuedAt;return found;}
        // Asks for a token with write scope; the settings are saved only when a new token was
        // issued.
        string beforeToken=s.AccessToken;s=await EnsureToken(s,ct,true);if(beforeToken!=s.AccessToken)TossApiSettingsStore.Save(s);
        using(HttpClient client=Client()){
            // The item ID goes out as a JSON number; Id has already ensured it is positive digits
            // that long.Parse accepts.
            using(var body=new StringContent(Logic.Json.Serialize(new Dictionary<string,object>{{"landingType","PRODUCT"},{"tacaItemId",long.Parse(itemId,CultureInfo.InvariantCulture)},{"publisherId",s.PublisherId}}),Encoding.UTF8,"application/json")){
            client.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",s.AccessToken);
            using(HttpResponseMessage response=await client.PostAsync(ApiBase+"/links",body,ct)){
                if(!response.IsSuccessStatusCode)throw new Exception("토스 링크 발급 실패 (HTTP "+(int)response.StatusCode+"). write 권한·회원 연동 ID·등록된 IP를 확인해 주세요.");
                TossIssuedLink issued=ReadIssued(await response.Content.ReadAsStringAsync(),itemId,s.PublisherId);issued.account=account;all.Add(issued);
                // Writes the whole list to a temporary file with a UTF-8 BOM, then replaces or
                // moves it into place, so the link file is swapped whole rather than rewritten in
                // place.
                Directory.CreateDirectory(Path.GetDirectoryName(LinkCachePath));string tmp=LinkCachePath+".tmp";File.WriteAllText(tmp,Logic.Json.Serialize(all),new UTF8Encoding(true));if(File.Exists(LinkCachePath))File.Replace(tmp,LinkCachePath,null);else File.Move(tmp,LinkCachePath);return issued;
            }
            }
        }
    }
}

}
