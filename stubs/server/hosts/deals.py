"""Stand-in for the two deal sites and their redirect hosts (not the product), built from data.

fallcent.com/product/recommend/ lists the products under one h2 per section; each product is a link
to its short address fcnt.link/CODE (image, "name, option" paragraph, price). fcnt.link/CODE goes
to the detail page fallcent.com/product/CODE/ (h1 name, option paragraph, price and one
"쿠팡 바로가기" link to fcnt.link/s/CODE). fcnt.link/s/CODE goes to the affiliate landing
api.adjoin.co.kr/cou/land.php?code=fallcent…&land=<link.coupang.com/re/AFFSDP?pageKey=&itemId=
&vendorItemId=>, which goes to its land address; a product with "via" goes through that outside
tracker address instead (served by nobody). hotdeal.zip/쿠팡최저가 shows one button per section and
the products as links to /쿠팡최저가/SLUG-vVENDORITEMID/, whose detail page carries the h1 name and a
.cpv-card-info box with #cpvCurrentPrice and the "쿠팡에서 구매하기" link to
/coupang_link_converter.php?productId=&itemId=&vendorItemId=, which goes to the link.coupang.com
landing of that option. link.coupang.com and the product pages are served by coupang.py and
products.py.

Data, section "deals": {"sections": {"fallcent": [names], "hotdeal": [names]}, "products": [{"name",
"option", "price", "before" (won, numbers), "image", "coupang" (product address with itemId and
vendorItemId), "fallcent": {"code", "section"}, "hotdeal": {"slug", "section"}, "via"}]}.
"""
import html, re
from urllib.parse import parse_qs, quote, unquote, urlencode, urlsplit

HOT = "/쿠팡최저가"


def register(srv):
    data = srv.data.get("deals", {})
    sections = data.get("sections", {})
    products = data.get("products", [])
    e = html.escape

    def won(n):
        return "{:,}원".format(int(n))

    def ids(p):
        u = urlsplit(p["coupang"])
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        return re.search(r"/vp/products/(\d+)", u.path).group(1), q.get("itemId", ""), q.get("vendorItemId", "")

    def landing(p):
        pid, item, vendor = ids(p)
        return "https://link.coupang.com/re/AFFSDP?" + urlencode([("pageKey", pid), ("itemId", item), ("vendorItemId", vendor)])

    def label(p):
        return p["name"] + (", " + p["option"] if p.get("option") else "")

    def image(p, alt):
        return '<img src="%s" alt="%s">' % (e(p["image"]), e(alt)) if p.get("image") else ""

    def page(title, body, status=200):
        return srv.html('<!doctype html><html lang="ko"><head><meta charset="utf-8"><title>%s</title></head><body>%s</body></html>' % (e(title), body), status)

    def on(site, code_key, value):
        return next((p for p in products if p.get(site, {}).get(code_key) == value), None)

    # ---- fallcent.com and its short links
    def fallcent(req):
        if req.path.rstrip("/") in ("", "/product/recommend"):
            body = '<header><a href="/product/recommend/">폴센트</a></header>'
            for name in sections.get("fallcent", []):
                cards = "".join('<a class="card" href="https://fcnt.link/%s" target="_blank">%s<p>%s</p><span>%s</span></a>'
                                % (p["fallcent"]["code"], image(p, label(p)), e(label(p)), won(p["price"]))
                                for p in products if p.get("fallcent", {}).get("section") == name)
                body += '<section><h2>%s</h2><div class="cards">%s</div></section>' % (e(name), cards)
            return page("폴센트 - 쿠팡 최저가 추천", body)
        m = re.match(r"^/product/([A-Za-z0-9]+)/?$", req.path)
        p = on("fallcent", "code", m.group(1)) if m else None
        if p is None:
            return None
        return page(p["name"] + " - 폴센트", '<main><h1>%s</h1><p>%s</p><div class="price"><strong>%s</strong> <del>%s</del></div>'
                    '<a class="buy" href="https://fcnt.link/s/%s">쿠팡 바로가기</a></main>'
                    % (e(p["name"]), e(p.get("option", "")), won(p["price"]), won(p.get("before", p["price"])), p["fallcent"]["code"]))

    def fcnt(req):
        m = re.match(r"^/(s/)?([A-Za-z0-9_-]+)$", req.path)
        p = on("fallcent", "code", m.group(2)) if m else None
        if p is None:
            return None
        if not m.group(1):
            return srv.redirect("https://fallcent.com/product/%s/" % p["fallcent"]["code"])
        land = "https://api.adjoin.co.kr/cou/land.php?" + urlencode([("code", "fallcent_" + p["fallcent"]["code"]), ("land", landing(p))])
        return srv.redirect(p["via"] + "?to=" + quote(land, safe="") if p.get("via") else land)

    def adjoin(req):
        land = req.query.get("land", "")
        if req.path != "/cou/land.php" or not re.match(r"^fallcent", req.query.get("code", "")) or not land.startswith("https://link.coupang.com/"):
            return srv.reply(400, "잘못된 요청입니다.", "text/plain; charset=utf-8")
        return srv.redirect(land)

    # ---- hotdeal.zip
    def hotdeal(req):
        path = unquote(req.path)
        if path.rstrip("/") == HOT:
            tabs = "".join('<button type="button" class="tab">%s<br><small>%d개</small></button>'
                           % (e(name), sum(1 for p in products if p.get("hotdeal", {}).get("section") == name)) for name in sections.get("hotdeal", []))
            lists = ""
            for name in sections.get("hotdeal", []):
                rows = "".join('<li><a href="%s/%s-v%s/">%s<h3>%s</h3><span>%s</span> <em>%d%% 하락</em></a></li>'
                               % (HOT, quote(p["hotdeal"]["slug"]), ids(p)[2], image(p, label(p)), e(label(p)), won(p["price"]),
                                  round(100 - 100 * p["price"] / p.get("before", p["price"])))
                               for p in products if p.get("hotdeal", {}).get("section") == name)
                lists += '<section data-tab="%s"><ul>%s</ul></section>' % (e(name), rows)
            return page("쿠팡최저가 - 핫딜집", '<header><a href="%s">핫딜집</a></header><nav>%s</nav>%s' % (HOT, tabs, lists))
        m = re.match(r"^%s/(.+)-v([0-9]+)/?$" % HOT, path)
        p = next((x for x in products if m and x.get("hotdeal", {}).get("slug") == m.group(1) and ids(x)[2] == m.group(2)), None)
        if p is not None:
            pid, item, vendor = ids(p)
            buy = "https://hotdeal.zip/coupang_link_converter.php?" + urlencode([("productId", pid), ("itemId", item), ("vendorItemId", vendor)])
            return page(label(p) + " - 핫딜집", '<main><h1>%s</h1><div class="cpv-card">%s<div class="cpv-card-info">'
                        '<p>현재가 <span id="cpvCurrentPrice">%s</span> <del>%s</del></p><p><a class="cpv-buy" href="%s">쿠팡에서 구매하기</a></p></div></div></main>'
                        % (e(label(p)), image(p, ""), won(p["price"]), won(p.get("before", p["price"])), e(buy)))
        if path == "/coupang_link_converter.php":
            p = next((x for x in products if "hotdeal" in x and ids(x) == (req.query.get("productId"), req.query.get("itemId"), req.query.get("vendorItemId"))), None)
            return srv.redirect(landing(p)) if p else page("핫딜집", "<p>상품을 찾지 못했습니다.</p>", 404)
        return None

    srv.route(["fallcent.com"], fallcent)
    srv.route(["fcnt.link"], fcnt)
    srv.route(["api.adjoin.co.kr"], adjoin)
    srv.route(["hotdeal.zip"], hotdeal)
