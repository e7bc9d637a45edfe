"""Stand-in for the Telegram Bot API (api.telegram.org), not the product.

Serves POST /bot<TOKEN>/<method> for getMe, getChat, getChatMember, getWebhookInfo, getUpdates and
sendMessage from the "telegram" section of the data:

    {"bots":    [{"token": "<id>:<secret>", "username": "...", "webhook": ""}],
     "chats":   [{"id": -100..., "type": "channel|supergroup|group|private", "title" or "first_name",
                  "username": "public name without @", "permissions": {...}, "min_interval": seconds}],
     "members": [{"chat": <chat id>, "user": <bot id>, "status": "administrator", "can_post_messages": true}]}

A bot's id is the number before the colon of its token, as on Telegram. getUpdates lists one
my_chat_member update for each chat the bot was added to. sendMessage stores each message with the
next message_id of its chat and answers with the stored message; like Telegram, the text is kept
without its surrounding whitespace. Errors are Telegram's envelope {ok:false, error_code,
description}: 401 for an unknown token, 400 for a chat the bot cannot see (a chat with a username
is public) or a bad text, 403 when
the bot may not post there, and 429 with parameters.retry_after when a chat's min_interval has not
passed since its last message.

Tests read what was stored with GET https://api.telegram.org/_stand-in/messages?chat=<id> (a path the
program never calls): the chat's messages in the order they were sent.
"""
import math, time

messages = {}   # chat id -> [message]
last_sent = {}  # chat id -> time of the last message


def register(srv):
    data = srv.data.get("telegram", {})

    def fail(code, description, retry=None):
        body = {"ok": False, "error_code": code, "description": description}
        if retry is not None:
            body["parameters"] = {"retry_after": retry}
        return srv.reply(code, body)

    def ok(result):
        return srv.reply(200, {"ok": True, "result": result})

    def bot_for(token):
        for bot in data.get("bots", []):
            if bot["token"] == token:
                return dict(bot, id=int(token.split(":")[0]))
        return None

    def find_chat(value):
        value = str(value)
        for chat in data.get("chats", []):
            if str(chat["id"]) == value or (value.startswith("@") and chat.get("username", "").lower() == value[1:].lower()):
                return chat
        return None

    def member(chat, bot):
        for m in data.get("members", []):
            if str(m["chat"]) == str(chat["id"]) and str(m["user"]) == str(bot["id"]):
                return m
        return {"status": "left"}

    def chat_view(chat):
        return {k: chat[k] for k in ("id", "type", "title", "first_name", "username") if k in chat}

    def user_view(bot):
        return {"id": bot["id"], "is_bot": True, "first_name": bot.get("username", ""), "username": bot.get("username", "")}

    def may_post(chat, m):
        status = m.get("status")
        if status == "creator":
            return True
        if chat["type"] == "channel":
            return status == "administrator" and m.get("can_post_messages", False)
        if status == "restricted":
            return m.get("can_send_messages", False)
        if status == "member":
            return chat.get("permissions", {}).get("can_send_messages", True)
        return status == "administrator"

    def handle(req):
        if req.method == "GET" and req.path == "/_stand-in/messages":
            return srv.reply(200, messages.get(str(req.query.get("chat", "")), []))
        if req.method != "POST" or not req.path.startswith("/bot") or req.path.count("/") != 2:
            return fail(404, "Not Found")
        token, method = req.path[4:].split("/")
        bot = bot_for(token)
        if bot is None:
            return fail(401, "Unauthorized")
        try:
            args = req.json() or {}
        except ValueError:
            return fail(400, "Bad Request: can't parse JSON")
        if method == "getMe":
            return ok(user_view(bot))
        if method == "getWebhookInfo":
            return ok({"url": bot.get("webhook", ""), "has_custom_certificate": False, "pending_update_count": 0})
        if method == "getUpdates":
            if bot.get("webhook", ""):
                return fail(409, "Conflict: can't use getUpdates method while webhook is active")
            updates = []
            for m in data.get("members", []):
                chat = find_chat(m["chat"])
                if str(m["user"]) == str(bot["id"]) and chat is not None:
                    updates.append({"update_id": 1000 + len(updates), "my_chat_member": {"chat": chat_view(chat), "date": int(time.time()), "new_chat_member": {"user": user_view(bot), "status": m["status"]}}})
            return ok(updates[: int(args.get("limit", 100))])
        chat = find_chat(args.get("chat_id", ""))
        m = member(chat, bot) if chat else {"status": "left"}
        if chat is None or (m["status"] in ("left", "kicked") and not chat.get("username")):
            return fail(400, "Bad Request: chat not found")
        if method == "getChat":
            view = chat_view(chat)
            if "permissions" in chat:
                view["permissions"] = chat["permissions"]
            return ok(view)
        if method == "getChatMember":
            if str(args.get("user_id", "")) != str(bot["id"]):
                return fail(400, "Bad Request: user not found")
            return ok(dict({k: v for k, v in m.items() if k not in ("chat", "user")}, user=user_view(bot)))
        if method == "sendMessage":
            if not may_post(chat, m):
                return fail(403, "Forbidden: bot is not a member of the chat" if m["status"] in ("left", "kicked") else "Forbidden: not enough rights to send text messages to the chat")
            text = str(args.get("text", "")).strip()
            if text == "":
                return fail(400, "Bad Request: message text is empty")
            if len(text) > 4096:
                return fail(400, "Bad Request: message is too long")
            key, now = str(chat["id"]), time.time()
            wait = float(chat.get("min_interval", 0)) - (now - last_sent.get(key, 0))
            if wait > 0:
                return fail(429, "Too Many Requests: retry after %d" % math.ceil(wait), math.ceil(wait))
            last_sent[key] = now
            stored = messages.setdefault(key, [])
            message = {"message_id": len(stored) + 1, "from": user_view(bot), "chat": chat_view(chat), "date": int(now), "text": text}
            stored.append(message)
            return ok(message)
        return fail(404, "Not Found")

    srv.route(["api.telegram.org"], handle)
