/*
 * Reads a product selection scraped from a deal-site detail page, checks that its purchase link
 * carries the same option ID as the page address, and normalizes its fields. Affiliate API keys
 * are validated, encrypted for the current Windows user and kept in a per-user file. Issue loads
 * those keys and reduces a product URL to its path plus itemId and vendorItemId. It then either
 * replays a stored link for the same account and URL or signs a POST to the deeplink endpoint.
 * Cached and live responses both pass through ReadResponse, so the same checks apply, and new
 * links are appended to a JSON store that is written through a temp file.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public static class HotdealPolicy
    {
        public const string Home = "https://hotdeal.zip/쿠팡최저가";
        /// <summary>
        /// JavaScript expression that yields null unless the page has both an h1 and a link to the
        /// converter path whose text contains the buy label. Otherwise it yields an object shaped
        /// for FallcentSelection, with price taken from #cpvCurrentPrice or the first visible
        /// digits-and-commas text ending in the won sign, and vendorItemId taken from the link's
        /// query.
        /// </summary>
        public const string DetailScript = "(()=>{const a=[...document.querySelectorAll('a[href]')].find(a=>new URL(a.href).pathname==='/coupang_link_converter.php'&&a.textContent.includes('쿠팡에서 구매하기'));const h=document.querySelector('h1');if(!a||!h)return null;const box=a.closest('.cpv-card-info')||a.parentElement.parentElement;const price=box.querySelector('#cpvCurrentPrice')?.textContent.trim()||[...box.querySelectorAll('*')].filter(e=>e.getClientRects().length).map(e=>(e.innerText||'').trim()).find(s=>/^[0-9][0-9,]*원$/.test(s))||box.innerText.split(/\\r?\\n/).map(s=>s.trim()).find(s=>/^[0-9][0-9,]*원$/.test(s));return {name:h.innerText,image:'',price:price||'',source:location.href,discoveryUrl:location.href,purchaseUrl:a.href,vendorItemId:new URL(a.href).searchParams.get('vendorItemId')||''};})()";
        public static bool IsPage(string text)
        {
            Uri value;
            // Only https on the default port, with no user info and this exact host, passes, so an
            // http address or one with an explicit port fails.
            return Uri.TryCreate(text, UriKind.Absolute, out value) && value.Scheme == Uri.UriSchemeHttps && value.IsDefaultPort && value.UserInfo == "" && value.Host == "hotdeal.zip";
        }
        public static string Vendor(string text)
        {
            if (!IsPage(text)) return "";
            // The path is unescaped before matching, so a percent-encoded Korean segment still
            // matches; "/<home segment>/item-v12345/" yields "12345", while 19 digits or an extra
            // segment yields "".
            var match = Regex.Match(Uri.UnescapeDataString(new Uri(text).AbsolutePath), "^/쿠팡최저가/[^/]+-v([0-9]{1,18})/?$");
            return match.Success ? match.Groups[1].Value : "";
        }
        public static bool IsDetail(string text) { return Vendor(text) != ""; }
        public static bool IsPurchase(string text, string vendor)
        {
            // A null vendor becomes "" and fails the digit pattern; otherwise the link's
            // vendorItemId query value must equal it exactly.
            return IsPage(text) && new Uri(text).AbsolutePath == "/coupang_link_converter.php" && Regex.IsMatch(vendor ?? "", "^[0-9]{1,18}$") && CoupangPartnersApi.Query(text, "vendorItemId") == vendor;
        }
        public static FallcentSelection Read(string json, string source)
        {
            if (!IsDetail(source)) throw new Exception("핫딜집의 상품 상세 화면에서 상품을 선택해 주세요.");
            var info = Logic.Json.Deserialize<FallcentSelection>(json);
            // The chain requires that the scraped source is the same Uri as the caller's page,
            // that its option ID equals the one parsed from the page path, and that the purchase
            // link carries that same ID.
            if (info == null || !IsDetail(info.source) || !new Uri(info.source).Equals(new Uri(source)) || info.vendorItemId != Vendor(source) || !IsPurchase(info.purchaseUrl, info.vendorItemId))
                throw new Exception("핫딜집 상세의 상품 옵션과 구매 링크가 일치하지 않아요.");
            info.name = Logic.ProductTitle(info.name ?? "");
            // Length is checked after ProductTitle, so a name that normalizes to one character is
            // rejected.
            if (info.name.Length < 2 || info.name.Length > 500) throw new Exception("상품명을 확인하지 못했어요.");
            // discoveryUrl is overwritten with the already validated source rather than trusting
            // the scraped value.
            info.discoveryUrl = source; info.image = Logic.ImageUrl(info.image);
            // A price that Money cannot parse becomes empty instead of failing the whole read.
            try { info.price = DealPost.Money(info.price); } catch { info.price = ""; }
            return info;
        }
        public static readonly string[] Sections = new[] { "최근 하락", "역대 최저가", "카테고리" };
    }
    public sealed class CoupangApiSettings
    {
        public string AccessKey = "", SecretKey = "";
    }
    public static class CoupangApiStore
    {
        static string overridePath;
        /// <summary>
        /// When no override path is set, the file lives under local application data.
        /// </summary>
        public static string FilePath { get { return overridePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "coupang-partners.bin"); } }
        public static CoupangApiSettings Load()
        {
            if (!File.Exists(FilePath)) return new CoupangApiSettings();
            // Uses the same entropy and CurrentUser scope as Save, so only the same Windows user
            // can decrypt it; a missing file yields blank keys, which Validate later rejects.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), entropy, DataProtectionScope.CurrentUser);
            // The decrypted bytes are zeroed in finally, even when deserialization throws.
            try { return Logic.Json.Deserialize<CoupangApiSettings>(Encoding.UTF8.GetString(plain)) ?? new CoupangApiSettings(); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
        public static void Validate(CoupangApiSettings s)
        {
            // Both keys must be 8–256 characters of letters, digits, underscore or hyphen, and
            // null counts as "".
            if (s == null || !Regex.IsMatch(s.AccessKey ?? "", "^[A-Za-z0-9_-]{8,256}$") || !Regex.IsMatch(s.SecretKey ?? "", "^[A-Za-z0-9_-]{8,256}$"))
                throw new Exception("쿠팡파트너스 Access Key와 Secret Key를 확인해 주세요. 판매자 WING API 키와는 별개예요.");
        }
        public static void Save(CoupangApiSettings s)
        {
            Validate(s); Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var plain = Encoding.UTF8.GetBytes(Logic.Json.Serialize(s));
            try {
                // Writing to .tmp and then replacing or moving leaves the previous file intact if
                // the write fails.
                var temp = FilePath + ".tmp"; File.WriteAllBytes(temp, ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null); else File.Move(temp, FilePath);
            } finally { Array.Clear(plain, 0, plain.Length); }
        }
        public static string Account(CoupangApiSettings s)
        {
            // The account id is the 64-character uppercase hex SHA-256 of the access key only, so
            // changing just the secret keeps cached links under the same account.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.AccessKey ?? ""))).Replace("-", "");
        }
        /// <summary>
        /// Existing settings files decrypt only with this exact value.
        /// </summary>
        static readonly byte[] entropy = Encoding.UTF8.GetBytes("ThreadsWriter/CoupangPartners/v1");
    }
    public sealed class CoupangIssuedLink {
        public string originalUrl = "", shortUrl = "", account = "", issuedAt = "";
    }
    public static class CoupangPartnersApi
    {
        public const string PathName = "/v2/providers/affiliate_open_api/apis/openapi/v1/deeplink";
        static Func<HttpMessageHandler> handlerFactory = OutsideHosts.Factory();
        public static string Query(string uri, string key)
        {
            Uri value;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out value)) return "";
            var query = value.Query.TrimStart('?');
            // Splits on '&' and the first '=', decoding both sides, and the first matching key
            // wins; "a=1&vendorItemId=77" gives "77", and a bare key gives "".
            foreach (var pair in query.Split('&')) { var parts = pair.Split(new[] { '=' }, 2); if (Uri.UnescapeDataString(parts[0]) == key) return parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : ""; }
            return "";
        }
        public static string ProductUrl(string value)
        {
            Uri u;
            // Accepts only https product detail paths of the form /vp/products/<digits> on the two
            // listed hosts.
            if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo != "" || (u.Host != "www.coupang.com" && u.Host != "coupang.com") || !Regex.IsMatch(u.AbsolutePath, "^/vp/products/[0-9]+/?$"))
                throw new Exception("원본 쿠팡 상품 주소를 확인하지 못했어요. 상품 상세 주소를 직접 넣거나 본인 제휴 링크를 입력해 주세요.");
            var pairs = new List<string>();
            // The query is rebuilt in this fixed order with all other parameters and the fragment
            // dropped; "?vendorItemId=3&src=x&itemId=2#r" becomes "?itemId=2&vendorItemId=3", the
            // canonical form used as the cache key and response check.
            foreach (var key in new[] { "itemId", "vendorItemId" }) {
                var item = Query(value, key);
                if (item != "") {
                    if (!Regex.IsMatch(item, "^[0-9]{1,20}$")) throw new Exception("상품 옵션 ID 형식을 확인해 주세요.");
                    pairs.Add(key + "=" + item);
                }
            }
            return new UriBuilder(u) { Query = String.Join("&", pairs), Fragment = "" }.Uri.AbsoluteUri;
        }
        public static bool ResolutionHost(string uri)
        {
            Uri u; if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo != "") return false;
            // Hosts must match this list exactly, so any other subdomain fails.
            return new[] { "hotdeal.zip", "fallcent.com", "fcnt.link", "link.coupang.com", "coupa.ng", "www.coupang.com", "coupang.com" }.Contains(u.Host);
        }
        public static void MatchVendor(string uri, string expected)
        {
            // An empty expected value skips the check; otherwise ProductUrl may throw for a
            // non-product address before any comparison.
            if (expected != "" && Query(ProductUrl(uri), "vendorItemId") != expected) throw new Exception("원본 주소의 상품 옵션 ID를 선택 항목과 일치시키지 못했어요. 동일 옵션 주소를 확인해 주세요.");
        }
        public static string Authorization(CoupangApiSettings s, DateTime utc)
        {
            CoupangApiStore.Validate(s);
            // The signed date is UTC in yyMMdd'T'HHmmss'Z' form with a two-digit year, formatted
            // with the invariant culture.
            var signedDate = utc.ToUniversalTime().ToString("yyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(s.SecretKey))) {
                // Signs signed date + "POST" + path, with no query or body, as lowercase hex
                // HMAC-SHA256 keyed by the secret.
                var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signedDate + "POST" + PathName))).Replace("-", "").ToLowerInvariant();
                return "CEA algorithm=HmacSHA256, access-key=" + s.AccessKey + ", signed-date=" + signedDate + ", signature=" + signature;
            }
        }
        public static CoupangIssuedLink ReadResponse(string json, string expected)
        {
            var root = Logic.Json.Deserialize<Dictionary<string, object>>(json);object code, data;
            // rCode is compared as a string, so both numeric 0 and "0" pass.
            if (root == null || !root.TryGetValue("rCode", out code) || Convert.ToString(code, System.Globalization.CultureInfo.InvariantCulture) != "0" || !root.TryGetValue("data", out data)) throw new Exception("쿠팡 API가 링크 발급을 승인하지 않았어요. 최종 승인·파트너스 API 키·호출 한도를 확인해 주세요.");
            // Exactly one entry is required because exactly one URL is sent.
            var list = data as System.Collections.IList; if (list == null || list.Count != 1) throw new Exception("쿠팡 API 링크 응답이 불완전해요.");
            var item = list[0] as Dictionary<string, object>; object original, shortened;
            // The echoed original must equal the requested URL under Uri.Equals, which ignores the
            // fragment.
            if (item == null || !item.TryGetValue("originalUrl", out original) || !item.TryGetValue("shortenUrl", out shortened) || !new Uri(expected).Equals(new Uri(Convert.ToString(original)))) throw new Exception("발급 응답의 원본 상품 주소가 달라 링크를 적용하지 않았어요.");
            var shortUri = Logic.Link(Convert.ToString(shortened)).AbsoluteUri; if (Logic.IsToss(shortUri)) throw new Exception("발급 응답이 쿠팡파트너스 링크가 아니에요.");
            // account is left empty here; Request and Issue fill it in.
            return new CoupangIssuedLink { originalUrl = expected, shortUrl = shortUri, issuedAt = DateTimeOffset.UtcNow.ToString("o") };
        }
        static async Task<CoupangIssuedLink> Request(CoupangApiSettings s, string original, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested(); CoupangApiStore.Validate(s);
            HttpClient client;
            if (handlerFactory != null) client = new HttpClient(handlerFactory());
            else {
                // Redirects are not followed, so a 3xx reply is a non-success status and throws
                // below.
                var handler = new HttpClientHandler { AllowAutoRedirect = false };
                client = new HttpClient(handler);
            }
            using (client)
            using (var req = new HttpRequestMessage(HttpMethod.Post, "https://api-gateway.coupang.com" + PathName))
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                // The header value is added verbatim without parsing; it is signed with the
                // current time just before sending.
                req.Headers.TryAddWithoutValidation("Authorization", Authorization(s, DateTime.UtcNow));
                // The body is {"coupangUrls":[original]}.
                req.Content = new StringContent(Logic.Json.Serialize(new { coupangUrls = new[] { original } }), Encoding.UTF8, "application/json");
                using (var res = await client.SendAsync(req, ct)) {
                    if (!res.IsSuccessStatusCode) throw new Exception("쿠팡 API 링크 발급 실패 (HTTP " + (int)res.StatusCode + "). API 키·승인 상태·호출 제한을 확인해 주세요.");
                    string text = await res.Content.ReadAsStringAsync();
                    var result = ReadResponse(text, original); result.account = CoupangApiStore.Account(s); return result;
                }
            }
        }
        public static async Task<string> Test(CoupangApiSettings s, CancellationToken ct)
        {
            // This issues a real link for a fixed URL that bypasses ProductUrl and is never
            // written to the link store.
            await Request(s, "https://www.coupang.com/np/coupangglobal", ct);
            return "쿠팡파트너스 API 연결과 테스트 링크 발급을 확인했어요. 저장을 눌러 적용하세요.";
        }
        public static async Task<CoupangIssuedLink> Issue(string original, CancellationToken ct)
        {
            // Canonicalizing first makes the cache lookup compare the same form that ReadResponse
            // checks and that is stored.
            ct.ThrowIfCancellationRequested(); original = ProductUrl(original);
            var s = CoupangApiStore.Load(); CoupangApiStore.Validate(s); var account = CoupangApiStore.Account(s);
            var path = Path.Combine(Logic.DataDir, "coupang-issued-links.json");
            // An unreadable store aborts the call instead of being overwritten with a fresh list.
            var list = new List<CoupangIssuedLink>(); if (File.Exists(path)) { try { list = (Logic.Json.Deserialize<CoupangIssuedLink[]>(File.ReadAllText(path)) ?? new CoupangIssuedLink[0]).ToList(); } catch { throw new Exception("쿠팡 링크 보관 파일을 읽지 못했어요. 기존 파일을 보존하고 중단했어요."); } }
            // If duplicates exist, the newest matching entry wins.
            var cached = list.LastOrDefault(x => x.account == account && x.originalUrl == original);
            if (cached != null) {
                // The stored pair is wrapped in a response-shaped JSON so cached links face the
                // same Uri and link checks as fresh ones.
                var cachedResult = ReadResponse(
                    Logic.Json.Serialize(new Dictionary<string, object> {
                        { "rCode", "0" },
                        { "data", new[] { new Dictionary<string, string> { { "originalUrl", cached.originalUrl }, { "shortenUrl", cached.shortUrl } } } }
                    }), original
                );
                // The original issuedAt is kept rather than the time of this replay.
                cachedResult.account = account; cachedResult.issuedAt = cached.issuedAt;
                return cachedResult;
            }
            var result = await Request(s, original, ct);
            // Only freshly issued links are appended; cache hits returned above leave the file
            // untouched.
            list.Add(result);
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".tmp";
            // UTF8Encoding(true) writes a byte-order mark, and the temp file then replaces the old
            // store so it is swapped as a whole.
            File.WriteAllText(temp, Logic.Json.Serialize(list), new UTF8Encoding(true));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            return result;
        }
    }
}
