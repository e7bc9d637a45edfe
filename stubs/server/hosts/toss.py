"""Stand-in for the Toss share-link Open API and its token host (not the product).

oauth2.cert.toss.im/token issues client-credential tokens for the accounts of the data, with the
scopes asked for that the account holds; sharelink.toss.im/openapi checks the bearer token
(expiry, scope) and answers health, product detail, best sellers and category best sellers ranked
by the data's sales with cursors, the category tree, and link issue per publisher and item. The
issued short links (toss.shopping/_m/CODE) redirect to the product page; other toss.shopping
paths go on to the host module registered before this one.

Data, section "toss": {"tokenSeconds": N, "maxPageSize": N, "accounts": [{"accessKey", "secretKey", "scopes": [...],
"publishers": [uuid, ...]}], "categories": [{"categoryId", "displayName", "children": [...]}],
"products": [{"tacaItemId", "tacaId", "categoryId", "displayName", "displayPrice", "originalPrice",
"sales", "reviewCount", "isSoldOut", "thumbnailUrl"}]}.
"""
import base64, hashlib, hmac, json, re, time

PAGE = "https://toss.shopping/t/%s/"


def register(srv):
    data = srv.data.get("toss", {})
    accounts, products = data.get("accounts", []), data.get("products", [])
    shorts = {}  # code -> product page, for every publisher and item of the data

    def fail(status, reason):
        return srv.reply(status, {"resultType": "FAIL", "error": {"reason": reason}})

    def ok(success):
        return srv.reply(200, {"resultType": "SUCCESS", "success": success})

    def code(publisher, item):
        digest = hashlib.sha256(("%s:%s" % (publisher.lower(), item)).encode()).digest()
        return base64.urlsafe_b64encode(digest).decode()[:10].replace("-", "x").replace("_", "y")

    for a in accounts:
        for p in a.get("publishers", []):
            for x in products:
                shorts[code(p, x["tacaItemId"])] = PAGE % x["tacaId"]

    def token(req):
        if req.method != "POST" or req.path != "/token":
            return None
        f = req.form()
        if f.get("grant_type") != "client_credentials":
            return srv.reply(400, {"error": "unsupported_grant_type"})
        account = next((a for a in accounts if a["accessKey"] == f.get("client_id") and a["secretKey"] == f.get("client_secret")), None)
        if account is None:
            return srv.reply(401, {"error": "invalid_client"})
        granted = [s for s in (f.get("scope") or "sharelink:read").split() if s in account.get("scopes", [])]
        if not granted:
            return srv.reply(400, {"error": "invalid_scope"})
        seconds = int(data.get("tokenSeconds", 3600))
        value = sign(account, json.dumps({"client": account["accessKey"], "scope": granted, "exp": time.time() + seconds}))
        return srv.reply(200, {"access_token": value, "token_type": "Bearer", "expires_in": seconds, "scope": " ".join(granted)})

    def sign(account, claims):
        """A token is its claims and their HMAC under the account's secret, so it outlives a restart."""
        body = base64.urlsafe_b64encode(claims.encode()).decode()
        return body + "." + hmac.new(account["secretKey"].encode(), body.encode(), hashlib.sha256).hexdigest()

    def caller(req, scope):
        auth = req.headers.get("Authorization") or ""
        try:
            claims = json.loads(base64.urlsafe_b64decode(auth[7:].split(".")[0]))
            account = next(a for a in accounts if a["accessKey"] == claims["client"])
        except (ValueError, KeyError, TypeError, StopIteration):
            return None, fail(401, "INVALID_TOKEN")
        if not auth.startswith("Bearer ") or not hmac.compare_digest(sign(account, json.dumps(claims)), auth[7:]) or claims["exp"] <= time.time():
            return None, fail(401, "INVALID_TOKEN")
        if scope not in claims["scope"]:
            return None, fail(403, "INSUFFICIENT_SCOPE")
        return account, None

    def row(x, rank=0):
        sale, regular = int(x["displayPrice"]), int(x.get("originalPrice") or x["displayPrice"])
        out = {k: x[k] for k in ("tacaItemId", "tacaId", "displayName", "thumbnailUrl", "isSoldOut")}
        out.update(productUrl=PAGE % x["tacaId"], displayPrice=sale, originalPrice=regular, reviewCount=int(x.get("reviewCount", 0)),
                   discountRate=(regular - sale) * 100 // regular if regular > sale else 0)
        if rank:
            out["rank"] = rank
        return out

    def ranked(items, query):
        try:
            size = min(max(int(query.get("size") or 30), 1), int(data.get("maxPageSize", 100)))
            start = json.loads(base64.urlsafe_b64decode(query["cursor"]))["offset"] if query.get("cursor") else 0
        except (ValueError, KeyError, TypeError):
            return None
        items = sorted(items, key=lambda x: -int(x.get("sales", 0)))
        page = [row(x, start + i + 1) for i, x in enumerate(items[start:start + size])]
        more = start + size < len(items)
        cursor = base64.urlsafe_b64encode(json.dumps({"offset": start + size}).encode()).decode() if more else None
        return {"items": page, "hasNext": more, "nextCursor": cursor}

    def find(nodes, wanted):
        for n in nodes:
            if n["categoryId"] == wanted:
                return n
            hit = find(n.get("children", []), wanted)
            if hit:
                return hit
        return None

    def ids(node):
        return {node["categoryId"]}.union(*[ids(c) for c in node.get("children", [])])

    def api(req):
        path = req.path[len("/openapi"):] if req.path.startswith("/openapi/") else None
        if path is None:
            return None
        account, refused = caller(req, "sharelink:write" if req.method == "POST" else "sharelink:read")
        if refused:
            return refused
        if req.method == "GET" and path == "/health":
            return ok({"status": "ok"})
        if req.method == "GET" and path == "/products/detail":
            for key, field in (("tacaItemIds", "tacaItemId"), ("tacaIds", "tacaId")):
                if key in req.query:
                    wanted = set(req.query[key].split(","))
                    return ok({"items": [row(x) for x in products if str(x[field]) in wanted]})
            return fail(400, "MISSING_ID")
        if req.method == "GET" and path == "/products/best-selling":
            page = ranked(products, req.query)
            return ok(page) if page else fail(400, "INVALID_CURSOR")
        if req.method == "GET" and path == "/categories":
            return ok({"categories": data.get("categories", [])})
        m = re.fullmatch(r"/products/best-categories/(\d+)", path)
        if req.method == "GET" and m:
            node = find(data.get("categories", []), int(m.group(1)))
            if node is None:
                return fail(404, "UNKNOWN_CATEGORY")
            inside = ids(node)
            page = ranked([x for x in products if x.get("categoryId") in inside], req.query)
            if not page:
                return fail(400, "INVALID_CURSOR")
            page["category"] = {"categoryId": node["categoryId"], "displayName": node["displayName"]}
            return ok(page)
        if req.method == "POST" and path == "/links":
            body = req.json() or {}
            publisher = str(body.get("publisherId", ""))
            if publisher.lower() not in [p.lower() for p in account.get("publishers", [])]:
                return fail(403, "UNKNOWN_PUBLISHER")
            item = next((x for x in products if x["tacaItemId"] == body.get("tacaItemId")), None)
            if body.get("landingType") != "PRODUCT" or item is None:
                return fail(404, "UNKNOWN_PRODUCT")
            if item["isSoldOut"]:
                return srv.reply(200, {"resultType": "FAIL", "error": {"reason": "SOLD_OUT"}})
            return ok({"tacaItemId": item["tacaItemId"], "publisherId": publisher, "shortUrl": "https://toss.shopping/_m/" + code(publisher, item["tacaItemId"])})
        return None

    before = srv.hosts.get("toss.shopping")

    def short(req):
        m = re.fullmatch(r"/_m/([A-Za-z0-9]+)", req.path)
        if m and m.group(1) in shorts:
            return srv.redirect(shorts[m.group(1)])
        return before(req) if before else None

    srv.route(["oauth2.cert.toss.im"], token)
    srv.route(["sharelink.toss.im"], api)
    srv.route(["toss.shopping"], short)
