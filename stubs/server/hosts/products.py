"""Stand-in for the product pages, their short links and their image hosts (not the product).

Coupang-like pages (www.coupang.com, coupang.com, m.coupang.com /vp/products/N) carry og tags and
the purchase area the program reads (prod-atf-contents: price-container with original-price and
final-price, delivery-container, fashion-option). Toss-like pages (toss.shopping/t/N/) carry og
tags, the 배송일정 block and, when the data hides prices, the app QR notice of the PC page.
Short links redirect as the real ones do: link.coupang.com/a/CODE goes through
link.coupang.com/re/AFFSDP?pageKey=N&itemId=..&vendorItemId=.. to the product page, and
toss.shopping/_m/CODE goes to the Toss page. Image addresses answer with real PNG bytes drawn from
the data (size and colours); an image entry with "via" is a CDN address that redirects to another.
Unknown paths fall through to the module registered before for the same host, else 404.

Data, section "products": {"pages": [{"url": page address, "links": [short links],
"title", "description", "image", "regularPrice", "salePrice" (numbers, Coupang), "unitPrice"
(text shown next to the sale price, optional), "priceNote" (text inside the price area, optional),
"shipping", "option", "options" (the choices of the option box), "pricesHidden" (Toss)}],
"images": [{"url", "width", "height", "background", "color"} or {"url", "via": other url}]}.
"""
import html, re, struct, zlib
from urllib.parse import parse_qs, urlsplit

COUPANG = ["www.coupang.com", "coupang.com", "m.coupang.com"]


def won(n):
    return "{:,}원".format(int(n))


def png(width, height, background, color):
    """A PNG of the given size: background with a centred block of color (about half the size)."""
    def rgb(text):
        text = text.lstrip("#")
        return bytes(int(text[i:i + 2], 16) for i in (0, 2, 4))
    bg, fg = rgb(background), rgb(color)
    x0, x1, y0, y1 = width // 4, width - width // 4, height // 4, height - height // 4
    rows = b"".join(b"\0" + bg * x0 + fg * (x1 - x0) + bg * (width - x1) if y0 <= y < y1 else b"\0" + bg * width
                    for y in range(height))

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body) & 0xffffffff)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))


def key(url):
    """host + path of an address, the way pages, links and images are looked up."""
    u = urlsplit(url)
    return u.netloc.lower() + (u.path or "/")


def register(srv):
    data = srv.data.get("products", {})
    pages = {key(p["url"]): p for p in data.get("pages", [])}
    links = {key(link): p for p in data.get("pages", []) for link in p.get("links", [])}
    images = {key(i["url"]): i for i in data.get("images", [])}
    drawn = {}  # image key -> PNG bytes, drawn once per run
    e = html.escape

    def head(title, p):
        return ('<!doctype html><html lang="ko"><head><meta charset="utf-8"><title>%s</title>'
                '<meta property="og:title" content="%s"><meta property="og:image" content="%s">'
                '<meta property="og:description" content="%s"><meta name="description" content="%s"></head>'
                % (e(title), e(title), e(p.get("image", "")), e(p.get("description", "")), e(p.get("description", ""))))

    def coupang_page(p):
        regular, sale = p.get("regularPrice"), p.get("salePrice")
        rate = ""
        if regular and sale and sale < regular:
            rate = '<span class="discount-percentage">%d%%</span> ' % int((regular - sale) * 100 // regular)
        price = '<div class="price-container">'
        if regular:
            price += '<div class="original-price">%s<span class="original-price-amount">%s</span></div>' % (rate, won(regular))
        if sale:
            unit = '<span class="final-unit-price">(%s)</span>' % e(p["unitPrice"]) if p.get("unitPrice") else ""
            price += '<div class="final-price"><span class="final-price-amount">%s</span>%s</div>' % (won(sale), unit)
        if p.get("priceNote"):
            price += '<div class="price-badge">%s</div>' % e(p["priceNote"])
        price += "</div>"
        delivery = '<div class="delivery-container"><span class="delivery-text">%s</span></div>' % e(p.get("shipping", "")) if p.get("shipping") else ""
        option = ""
        if p.get("option"):
            choices = "".join("<li>%s</li>" % e(o) for o in p.get("options", [p["option"]]))
            option = ('<div class="fashion-option"><span class="fashion-option__label">%s</span>'
                      '<div class="fashion-option-select__content"><ul>%s</ul></div></div>' % (e(p["option"]), choices))
        body = ('<body><div class="prod-atf"><div class="prod-atf-contents"><h1 class="prod-buy-header__title">%s</h1>%s%s%s'
                '<button class="prod-buy-btn">바로구매</button></div></div>'
                '<div class="prod-description"><p>%s</p></div></body></html>'
                % (e(p["title"]), price, delivery, option, e(p.get("description", ""))))
        return srv.html(head(p["title"] + " - 쿠팡!", p) + body)

    def toss_page(p):
        shipping = '<div class="shipping"><h2><span>배송일정</span></h2><p>%s</p></div>' % e(p["shipping"]) if p.get("shipping") else ""
        qr = '<div class="qr"><p>QR코드를 찍어 가격을 확인해 보세요</p></div>' if p.get("pricesHidden") else ""
        body = '<body><main><h1>%s</h1><img src="%s" alt="">%s%s</main></body></html>' % (e(p["title"]), e(p.get("image", "")), qr, shipping)
        return srv.html(head(p["title"] + " | 토스쇼핑", p) + body)

    def page(req, before):
        k = req.host + req.path
        if k in links:
            p = links[k]
            if req.host == "link.coupang.com":
                u = urlsplit(p["url"])
                q = parse_qs(u.query)
                pid = re.search(r"/vp/products/(\d+)", u.path).group(1)
                return srv.redirect("https://link.coupang.com/re/AFFSDP?lptag=AF0000000&pageKey=%s&itemId=%s&vendorItemId=%s"
                                    % (pid, q.get("itemId", [""])[0], q.get("vendorItemId", [""])[0]))
            return srv.redirect(p["url"])
        if req.host == "link.coupang.com" and req.path == "/re/AFFSDP":
            for p in pages.values():
                if key(p["url"]).endswith("/vp/products/" + req.query.get("pageKey", "")):
                    return srv.redirect(p["url"])
        if k in pages or (k + "/") in pages:
            p = pages.get(k) or pages[k + "/"]
            return toss_page(p) if req.host == "toss.shopping" else coupang_page(p)
        return before(req) if before else None

    def image(req, before):
        i = images.get(req.host + req.path)
        if i is None:
            return before(req) if before else None
        if i.get("via"):
            return srv.redirect(i["via"])
        k = key(i["url"])
        if k not in drawn:
            drawn[k] = png(int(i.get("width", 320)), int(i.get("height", 320)), i.get("background", "#ffffff"), i.get("color", "#888888"))
        return srv.reply(200, drawn[k], "image/png")

    def serve(handler, hosts):
        for host in hosts:
            before = srv.hosts.get(host)
            srv.route([host], lambda req, before=before: handler(req, before))

    serve(page, sorted(set(COUPANG + ["link.coupang.com", "toss.shopping"])))
    serve(image, sorted({urlsplit(i["url"]).netloc.lower() for i in data.get("images", [])} - set(COUPANG + ["link.coupang.com", "toss.shopping"])))
