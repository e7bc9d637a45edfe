"""Stand-in for the Coupang Partners hosts (not the product): the deeplink Open API, the partners
site the Aside browser uses, and the short links both issue.

api-gateway.coupang.com POST /v2/providers/affiliate_open_api/apis/openapi/v1/deeplink checks the
CEA Authorization header (a known access key, a signed-date within five minutes of now, and the
HMAC-SHA256 of signed-date + method + path + query under that key's secret), then issues one short
link per Coupang address of {"coupangUrls": [...]}: the same account and product option always get
the same link. partners.coupang.com signs a member in (/login, a session cookie), shows the partners
ID on every page (#partnersId), and issues a link for a pasted Coupang address on
/affiliate/ws/link-to-any-page (#originalUrl, #shortUrl), or says that the product is restricted
(#restricted). link.coupang.com/a/CODE of an issued link goes through /re/AFFSDP (lptag = the
partners ID) to the product page; an /re/AFFSDP the product pages do not know goes to the product
address it names.

Data, section "coupang": {"accounts": [{"email", "password", "partnersId", "accessKey",
"secretKey"}], "restricted": [{"productId", "message"}]}.
"""
import datetime, hashlib, hmac, html, re, secrets
from urllib.parse import parse_qs, quote, urlencode, urlsplit

PATH = "/v2/providers/affiliate_open_api/apis/openapi/v1/deeplink"
SHOP = ("www.coupang.com", "coupang.com", "m.coupang.com")


def register(srv):
    data = srv.data.get("coupang", {})
    accounts = data.get("accounts", [])
    restricted = {str(r["productId"]): r.get("message", "") for r in data.get("restricted", [])}
    links = {}     # (partnersId, option address) -> code
    landing = {}   # code -> where the short link goes
    sessions = {}  # cookie value -> account
    e = html.escape

    def option(url):
        """The product option an address names (www host, path, itemId, vendorItemId), or None."""
        u = urlsplit(url)
        if u.scheme != "https" or u.port or u.username or (u.hostname or "") not in SHOP:
            return None
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        m = re.match(r"^/vp/products/(\d+)/?$", u.path)
        if not m:
            return ("https://www.coupang.com" + u.path, None)
        ids = [(k, q[k]) for k in ("itemId", "vendorItemId") if q.get(k)]
        return ("https://www.coupang.com/vp/products/%s%s" % (m.group(1), "?" + urlencode(ids) if ids else ""), (m.group(1), dict(ids)))

    def issue(account, url):
        address, product = option(url)
        key = (account["partnersId"], address)
        if key not in links:
            links[key] = code = secrets.token_urlsafe(7).replace("-", "x").replace("_", "y")
            landing[code] = address if product is None else "https://link.coupang.com/re/AFFSDP?" + urlencode(
                [("lptag", account["partnersId"]), ("pageKey", product[0])] + list(product[1].items()))
        return address, "https://link.coupang.com/a/" + links[key]

    def blocked(url):
        product = option(url)[1]
        return restricted.get(product[0]) if product and product[0] in restricted else None

    # ---- Open API
    def api(req):
        if req.path != PATH or req.method != "POST":
            return None
        fields = dict(re.findall(r"([a-z-]+)=([^,\s]+)", req.headers.get("Authorization") or ""))
        account = next((a for a in accounts if a["accessKey"] == fields.get("access-key")), None)
        if not (req.headers.get("Authorization") or "").startswith("CEA ") or fields.get("algorithm") != "HmacSHA256" or account is None:
            return srv.reply(401, {"rCode": "401", "rMessage": "Invalid access key or authorization header."})
        try:
            signed = datetime.datetime.strptime(fields.get("signed-date", ""), "%y%m%dT%H%M%SZ").replace(tzinfo=datetime.timezone.utc)
        except ValueError:
            return srv.reply(401, {"rCode": "401", "rMessage": "Invalid signed-date."})
        if abs((datetime.datetime.now(datetime.timezone.utc) - signed).total_seconds()) > 300:
            return srv.reply(401, {"rCode": "401", "rMessage": "Request is expired. signed-date must be within 5 minutes."})
        mac = hmac.new(account["secretKey"].encode(), (fields["signed-date"] + req.method + req.path + req.raw_query).encode(), hashlib.sha256).hexdigest()
        if not hmac.compare_digest(mac, fields.get("signature", "")):
            return srv.reply(401, {"rCode": "401", "rMessage": "Signature mismatch."})
        try:
            urls = req.json()["coupangUrls"]
        except (ValueError, KeyError, TypeError):
            urls = None
        if not isinstance(urls, list) or not urls or any(not isinstance(u, str) or option(u) is None for u in urls):
            return srv.reply(400, {"rCode": "400", "rMessage": "coupangUrls must list Coupang addresses."})
        out = []
        for url in urls:
            if blocked(url) is not None:
                return srv.reply(200, {"rCode": "400", "rMessage": blocked(url) or "This product is restricted."})
            _, short = issue(account, url)
            out.append({"originalUrl": url, "shortenUrl": short, "landingUrl": landing[short.rsplit("/", 1)[1]]})
        return srv.reply(200, {"rCode": "0", "rMessage": "", "data": out})

    # ---- short links
    def short(req):
        m = re.match(r"^/a/([A-Za-z0-9_-]+)$", req.path)
        if m and m.group(1) in landing:
            return srv.redirect(landing[m.group(1)])
        if req.path == "/re/AFFSDP" and re.match(r"^\d+$", req.query.get("pageKey", "")):
            ids = [(k, req.query[k]) for k in ("itemId", "vendorItemId") if req.query.get(k)]
            return srv.redirect("https://www.coupang.com/vp/products/%s%s" % (req.query["pageKey"], "?" + urlencode(ids) if ids else ""))
        return None

    # ---- partners site
    def member(req):
        for part in (req.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "PARTNERS_SID" and value in sessions:
                return sessions[value]
        return None

    def page(title, body, who=None, status=200, headers=None):
        top = '<header><a href="/">쿠팡 파트너스</a> <span id="partnersId">%s</span> <a href="/logout">로그아웃</a></header>' % e(who["partnersId"]) if who else ""
        text = '<!doctype html><html lang="ko"><head><meta charset="utf-8"><title>%s</title></head><body>%s%s</body></html>' % (e(title), top, body)
        return srv.reply(status, text, "text/html; charset=utf-8", headers)

    def link_form(who, url="", result=""):
        return page("링크 생성 | 쿠팡 파트너스", '<h2>간편 링크 만들기</h2><form id="linkForm" method="post" action="/affiliate/ws/link-to-any-page">'
                    '<input type="text" id="url" name="url" value="%s" placeholder="쿠팡 상품 URL"><button type="submit" id="makeLink">링크 생성</button></form>%s'
                    % (e(url), result), who)

    def partners(req):
        who = member(req)
        if req.path == "/login":
            if req.method == "POST":
                f = req.form()
                found = next((a for a in accounts if a["email"] == f.get("email") and a["password"] == f.get("password")), None)
                if found:
                    token = secrets.token_hex(16)
                    sessions[token] = found
                    back = f.get("returnUrl", "")
                    back = back if urlsplit(back).hostname == "partners.coupang.com" else "https://partners.coupang.com/"
                    return srv.reply(302, b"", "text/plain", {"Location": back, "Set-Cookie": "PARTNERS_SID=%s; Path=/; HttpOnly; Secure" % token})
            else:
                f = {"returnUrl": req.query.get("returnUrl", "")}
            error = '<p id="error">이메일 또는 비밀번호가 일치하지 않습니다.</p>' if req.method == "POST" else ""
            return page("로그인 | 쿠팡 파트너스", '<form id="loginForm" method="post" action="/login">%s<input type="text" id="email" name="email" value="%s">'
                        '<input type="password" id="password" name="password"><input type="hidden" name="returnUrl" value="%s">'
                        '<button type="submit" id="loginButton">로그인</button></form>' % (error, e(f.get("email", "")), e(f.get("returnUrl", ""))),
                        status=401 if error else 200)
        if req.path == "/logout":
            for value in [k for k, v in sessions.items() if v is who]:
                del sessions[value]
            return srv.redirect("https://partners.coupang.com/login")
        if req.path not in ("/", "/affiliate/ws/link-to-any-page"):
            return None
        if who is None:
            return srv.redirect("https://partners.coupang.com/login?returnUrl=" + quote(req.url, safe=""))
        if req.path == "/":
            return page("쿠팡 파트너스", '<h2>대시보드</h2><p><a href="/affiliate/ws/link-to-any-page">링크 생성</a></p>', who)
        if req.method != "POST":
            return link_form(who)
        url = req.form().get("url", "").strip()
        if option(url) is None:
            return link_form(who, url, '<p id="error">쿠팡 URL을 입력해 주세요.</p>')
        if blocked(url) is not None:
            return link_form(who, url, '<p id="restricted">%s</p>' % e(blocked(url) or "파트너스 링크를 생성할 수 없는 상품입니다."))
        address, link = issue(who, url)
        return link_form(who, url, '<div id="linkResult"><p>원본 <a id="originalUrl" href="%s">%s</a></p><p>단축 URL <input type="text" id="shortUrl" value="%s" readonly></p></div>'
                         % (e(address), e(address), e(link)))

    srv.route(["api-gateway.coupang.com"], api)
    srv.route(["link.coupang.com"], short)
    srv.route(["partners.coupang.com"], partners)
