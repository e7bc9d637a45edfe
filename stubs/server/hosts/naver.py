"""Stand-in for the Naver blog and its sign-in host (not the product), as the Aside browser sees them.

nid.naver.com/nidlogin.login signs an account of the data in (a session cookie for .naver.com,
kept in memory for this run) and nidlogin.logout signs it out. On blog.naver.com the owner of a
blog writes at /ID/postwrite (title, content as HTML, visibility, KST date, hour and 10-minute
mark), which stores a reservation and shows it at /ID/reserved/NO; /ID/reserved lists the blog's
reservations with title, time, visibility and label. Signed out, these pages send the browser to
the sign-in page; signed in as someone else, they refuse.

Data, section "naver": {"accounts": [{"id", "password"}], "blogs": [{"blogId", "owner", "category"}]}.
"""
import datetime, html, re, secrets
from urllib.parse import quote, urlsplit

KST = datetime.timezone(datetime.timedelta(hours=9))
OPEN = {"public": "전체공개", "private": "비공개"}


def register(srv):
    data = srv.data.get("naver", {})
    accounts = {a["id"]: a["password"] for a in data.get("accounts", [])}
    blogs = {b["blogId"]: dict(b, reservations=[]) for b in data.get("blogs", [])}
    sessions = {}  # cookie value -> account id
    e = html.escape

    def page(title, body, status=200, headers=None):
        text = '<!doctype html><html lang="ko"><head><meta charset="utf-8"><title>%s</title></head><body>%s</body></html>' % (e(title), body)
        return srv.reply(status, text, "text/html; charset=utf-8", headers)

    def user(req):
        for part in (req.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "NID_SES" and value in sessions:
                return sessions[value]
        return None

    def login_form(back, error="", account=""):
        return page("네이버 : 로그인", '<form id="loginForm" method="post" action="/nidlogin.login">%s'
                    '<input type="text" id="id" name="id" value="%s" placeholder="아이디">'
                    '<input type="password" id="pw" name="pw" placeholder="비밀번호">'
                    '<input type="hidden" name="url" value="%s"><button type="submit" id="loginButton">로그인</button></form>'
                    % ('<p id="error">%s</p>' % e(error) if error else "", e(account), e(back)), 401 if error else 200)

    def nid(req):
        if req.path == "/nidlogin.login" and req.method == "GET":
            return login_form(req.query.get("url", ""))
        if req.path == "/nidlogin.login" and req.method == "POST":
            f = req.form()
            if f.get("id") not in accounts or accounts[f.get("id")] != f.get("pw"):
                return login_form(f.get("url", ""), "아이디 또는 비밀번호를 잘못 입력했습니다.", f.get("id", ""))
            token = secrets.token_hex(16)
            sessions[token] = f["id"]
            back = urlsplit(f.get("url", ""))
            target = f["url"] if back.scheme == "https" and (back.hostname or "").endswith("naver.com") else "https://blog.naver.com/" + f["id"]
            return srv.reply(302, b"", "text/plain", {"Location": target, "Set-Cookie": "NID_SES=%s; Domain=.naver.com; Path=/; HttpOnly; Secure" % token})
        if req.path == "/nidlogin.logout":
            for value in [k for k, v in sessions.items() if "NID_SES=" + k in (req.headers.get("Cookie") or "")]:
                del sessions[value]
            return page("네이버 : 로그아웃", "<p>로그아웃했습니다.</p>", 200, {"Set-Cookie": "NID_SES=; Domain=.naver.com; Path=/; Max-Age=0"})
        return None

    def when(r):
        return datetime.datetime.fromisoformat(r["at"]).strftime("%Y.%m.%d. %H:%M")

    def write_form(blog, f, error=""):
        now = datetime.datetime.now(KST)
        hours = "".join('<option value="%02d"%s>%02d</option>' % (h, " selected" if f.get("hour") == "%02d" % h else "", h) for h in range(24))
        minutes = "".join('<option value="%02d"%s>%02d</option>' % (m, " selected" if f.get("minute") == "%02d" % m else "", m) for m in range(0, 60, 10))
        radios = "".join('<label><input type="radio" name="open" value="%s"%s>%s</label>' % (k, " checked" if f.get("open", "public") == k else "", v) for k, v in OPEN.items())
        return page("글쓰기 : 네이버 블로그", '<form id="writeForm" method="post" action="/%s/postwrite">%s'
                    '<input type="text" id="title" name="title" maxlength="100" value="%s" placeholder="제목">'
                    '<textarea id="content" name="content">%s</textarea><div id="openType">%s</div>'
                    '<input type="date" id="publishDate" name="date" value="%s"><select id="publishHour" name="hour">%s</select>'
                    '<select id="publishMinute" name="minute">%s</select><button type="submit" id="publishButton">예약 발행</button></form>'
                    % (blog["blogId"], '<p id="error">%s</p>' % e(error) if error else "", e(f.get("title", "")), e(f.get("content", "")),
                       radios, e(f.get("date", now.strftime("%Y-%m-%d"))), hours, minutes), 400 if error else 200)

    def reserve(blog, f):
        title, content = f.get("title", "").strip(), f.get("content", "")
        if not 1 <= len(title) <= 100:
            return write_form(blog, f, "제목을 입력해 주세요.")
        if not re.sub(r"<[^>]*>|\s", "", content):
            return write_form(blog, f, "본문을 입력해 주세요.")
        if f.get("open") not in OPEN:
            return write_form(blog, f, "공개 범위를 선택해 주세요.")
        try:
            at = datetime.datetime.strptime("%s %s:%s" % (f.get("date"), f.get("hour"), f.get("minute")), "%Y-%m-%d %H:%M").replace(tzinfo=KST)
        except (TypeError, ValueError):
            return write_form(blog, f, "예약 날짜와 시간을 선택해 주세요.")
        if at.minute % 10 or at <= datetime.datetime.now(KST):
            return write_form(blog, f, "예약 발행은 현재 이후의 10분 단위 시각만 가능합니다.")
        no = max([r["no"] for rs in blogs.values() for r in rs["reservations"]] + [0]) + 1
        blog["reservations"].append({"no": no, "title": title, "content": content, "at": at.isoformat(), "open": f["open"]})
        return srv.redirect("https://blog.naver.com/%s/reserved/%d" % (blog["blogId"], no))

    def row(blog, r):
        return ('<li class="reservation" data-no="%d"><a class="title" href="/%s/reserved/%d">%s</a> <span class="time">%s</span> '
                '<span class="open">%s</span> <em class="label">예약 #%d · %s 발행</em></li>'
                % (r["no"], blog["blogId"], r["no"], e(r["title"]), when(r), OPEN[r["open"]], r["no"], when(r)))

    def detail(blog, r):
        return page(r["title"] + " : 예약 글", '<div class="post" data-no="%d"><p id="category">%s</p><h2 id="title">%s</h2>'
                    '<p>발행 예정 <span id="publishAt">%s</span> · <span id="openType">%s</span></p><div id="postContent">%s</div></div>'
                    '<a href="/%s/reserved">예약 목록</a>' % (r["no"], e(blog.get("category", "")), e(r["title"]), when(r), OPEN[r["open"]],
                                                          r["content"], blog["blogId"]))

    def blog_host(req):
        m = re.match(r"^/([A-Za-z0-9_-]{1,40})/(?:(postwrite)|reserved(?:/(\d+))?)/?$", req.path)
        if not m or m.group(1) not in blogs:
            return None
        blog, who = blogs[m.group(1)], user(req)
        if who is None:
            return srv.redirect("https://nid.naver.com/nidlogin.login?url=" + quote(req.url, safe=""))
        if who != blog["owner"]:
            return page("권한 없음", "<p id=\"error\">이 블로그의 관리 권한이 없습니다.</p>", 403)
        if m.group(2):
            return reserve(blog, req.form()) if req.method == "POST" else write_form(blog, {})
        if m.group(3):
            r = next((x for x in blog["reservations"] if x["no"] == int(m.group(3))), None)
            return detail(blog, r) if r else None
        rows = sorted(blog["reservations"], key=lambda x: x["at"])
        return page("예약 발행 목록 : 네이버 블로그", '<h2>예약 발행 목록</h2><ul id="reservations">%s</ul><p id="count">%d건</p>'
                    % ("".join(row(blog, r) for r in rows), len(rows)))

    srv.route(["nid.naver.com"], nid)
    srv.route(["blog.naver.com"], blog_host)
