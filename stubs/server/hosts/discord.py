"""Stand-in for the Discord REST API (discord.com/api/v10), not the product.

Serves, for the bots, guilds and channels of the "discord" section of the data:

    {"bots":     [{"token": "...", "id": "<snowflake>", "username": "..."}],
     "guilds":   [{"id": "<snowflake>", "name": "...", "bots": ["<bot id>", ...], "upload_limit": bytes}],
     "channels": [{"id": "<snowflake>", "guild_id": "...", "type": 0, "name": "...", "limit": [5, 5]}]}

    GET  /api/v10/users/@me                        the bot of the "Authorization: Bot <token>" header
    GET  /api/v10/channels/{id}                    a channel of a guild the bot is in
    POST /api/v10/channels/{id}/messages           JSON, or multipart with payload_json and files[n]
    GET  /api/v10/channels/{id}/messages/{msg id}  a stored message

A posted message is stored as posted (content, nonce, flags, attachments with filename and byte size)
under a new snowflake id and returned; with enforce_nonce a nonce the same bot already used in that
channel returns the earlier message instead of a second one. Errors are Discord's {code, message}:
401 for an unknown token, 404 Unknown Channel / Unknown Message, 403 Missing Access for a guild the
bot is not in, 400 Invalid Form Body for an empty or over-2000-character content or attachments that
do not match the files, 413 for a file over the guild's upload_limit (8 MiB when not given), and 429
with retry_after (and a Retry-After header) when a channel gets more than limit[0] messages within
limit[1] seconds (5 in 5 when not given).

Tests read what was stored with GET https://discord.com/_stand-in/channels/{id}/messages (a path the
program never calls): the channel's messages in order, each attachment also with the sha256 of its
bytes.
"""
import hashlib, json, re, time

messages = {}   # channel id -> [message]
sent_at = {}    # channel id -> [times of recent posts]
state = {"seq": 0}


def register(srv):
    data = srv.data.get("discord", {})

    def error(status, code, message, **extra):
        return srv.reply(status, dict({"code": code, "message": message}, **extra))

    def snowflake():
        state["seq"] += 1
        return str(((int(time.time() * 1000) - 1420070400000) << 22) | (state["seq"] & 0xFFF))

    def find(kind, key):
        return next((x for x in data.get(kind, []) if str(x["id"]) == key), None)

    def multipart(req):
        match = re.search(r'boundary="?([^";]+)"?', req.headers.get("Content-Type", ""))
        fields, files = {}, {}
        for chunk in req.body.split(b"--" + match.group(1).encode())[1:]:
            if chunk.startswith(b"--"):
                break
            head, _, content = chunk.strip(b"\r\n").partition(b"\r\n\r\n")
            head = head.decode("utf-8", "replace")
            name = re.search(r'name="?([^";\r\n]+)"?', head).group(1)
            filename = re.search(r'filename="?([^";\r\n]+)"?', head)
            if filename:
                files[name] = (filename.group(1), content)
            else:
                fields[name] = content.decode("utf-8")
        return json.loads(fields.get("payload_json", "{}")), files

    def post(req, bot, guild, channel):
        key = str(channel["id"])
        try:
            body, files = multipart(req) if req.headers.get("Content-Type", "").startswith("multipart/") else (req.json(), {})
        except (ValueError, AttributeError):
            return error(400, 50109, "The request body contains invalid JSON.")
        content, nonce = body.get("content", ""), str(body.get("nonce", ""))
        stored = messages.setdefault(key, [])
        if body.get("enforce_nonce") and nonce:
            earlier = next((m for m in stored if m["nonce"] == nonce and m["author"]["id"] == bot["id"]), None)
            if earlier is not None:
                return srv.reply(200, shown(earlier))
        if not (0 < len(content) <= 2000) and not files:
            return error(400, 50035, "Invalid Form Body", errors={"content": {"_errors": [{"code": "BASE_TYPE_BAD_LENGTH", "message": "Must be between 1 and 2000 in length."}]}})
        attachments = []
        for i, declared in enumerate(body.get("attachments", [])):
            name, blob = files.get("files[%s]" % declared.get("id"), (None, None))
            if name is None or name != declared.get("filename"):
                return error(400, 50035, "Invalid Form Body", errors={"attachments": {str(i): {"_errors": [{"code": "ATTACHMENT_NOT_FOUND", "message": "Attachment data not found"}]}}})
            if len(blob) > int(guild.get("upload_limit", 8388608)):
                return error(413, 40005, "Request entity too large")
            attachments.append({"id": snowflake(), "filename": name, "size": len(blob), "url": "https://cdn.discordapp.com/attachments/%s/%s" % (key, name), "sha256": hashlib.sha256(blob).hexdigest()})
        if len(attachments) != len(files):
            return error(400, 50035, "Invalid Form Body", errors={"attachments": {"_errors": [{"code": "ATTACHMENT_NOT_DECLARED", "message": "Files must be declared in attachments"}]}})
        count, seconds = channel.get("limit", [5, 5])
        now = time.time()
        recent = [t for t in sent_at.get(key, []) if now - t < seconds]
        if len(recent) >= count:
            wait = round(seconds - (now - recent[0]), 3)
            return srv.reply(429, {"message": "You are being rate limited.", "retry_after": wait, "global": False}, headers={"Retry-After": str(int(wait) + 1)})
        sent_at[key] = recent + [now]
        message = {"id": snowflake(), "type": 0, "channel_id": key, "author": {"id": bot["id"], "username": bot.get("username", ""), "bot": True},
                   "content": content, "nonce": nonce, "flags": body.get("flags", 0), "attachments": attachments, "embeds": [], "mentions": [],
                   "timestamp": time.strftime("%Y-%m-%dT%H:%M:%S+00:00", time.gmtime(now))}
        stored.append(message)
        return srv.reply(200, shown(message))

    def shown(message):
        return dict(message, attachments=[{k: v for k, v in a.items() if k != "sha256"} for a in message["attachments"]])

    def handle(req):
        path = req.path
        found = re.fullmatch(r"/_stand-in/channels/(\d+)/messages", path)
        if req.method == "GET" and found:
            return srv.reply(200, messages.get(found.group(1), []))
        if not path.startswith("/api/v10/"):
            return error(404, 0, "404: Not Found")
        path = path[len("/api/v10"):]
        auth = req.headers.get("Authorization", "")
        bot = next((b for b in data.get("bots", []) if auth == "Bot " + b["token"]), None)
        if bot is None:
            return error(401, 0, "401: Unauthorized")
        if req.method == "GET" and path == "/users/@me":
            return srv.reply(200, {"id": bot["id"], "username": bot.get("username", ""), "discriminator": "0", "bot": True})
        found = re.fullmatch(r"/channels/([^/]+)(/messages(?:/([^/]+))?)?", path)
        if not found:
            return error(404, 0, "404: Not Found")
        channel = find("channels", found.group(1))
        if channel is None:
            return error(404, 10003, "Unknown Channel")
        guild = find("guilds", str(channel["guild_id"])) or {}
        if bot["id"] not in guild.get("bots", []):
            return error(403, 50001, "Missing Access")
        if req.method == "GET" and not found.group(2):
            return srv.reply(200, {"id": str(channel["id"]), "guild_id": str(channel["guild_id"]), "type": channel.get("type", 0), "name": channel.get("name", "")})
        if req.method == "POST" and found.group(2) and not found.group(3):
            return post(req, bot, guild, channel)
        if req.method == "GET" and found.group(3):
            message = next((m for m in messages.get(str(channel["id"]), []) if m["id"] == found.group(3)), None)
            return srv.reply(200, shown(message)) if message else error(404, 10008, "Unknown Message")
        return error(405, 0, "405: Method Not Allowed")

    srv.route(["discord.com"], handle)
