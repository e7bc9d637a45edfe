/*
 * Turns a validated draft into an ordered array of chat messages, each at most 1900 characters,
 * and reads schedule times. FromDraft chooses the sections, cuts each one with Split, and packs
 * consecutive pieces into one message, joined by a blank line, while the total fits. WithHashtags
 * builds on FromDraft, demands a hashtag, and appends hashtags to deal posts the same way. The two
 * state classes only hold queue data in public fields with defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ThreadsWriter {
    public sealed class DiscordJob { public string id = "", hash = "", label = "", guildId = "", channelId = "", botId = "", scheduledAt = "", createdAt = "", startedAt = "", sentAt = "", status = "queued", error = "", retryAt = "", imageFile = "", imageHash = "", imageSource = "", sourceKey = ""; public int nextPart = 0, attempts = 0; public string[] parts = new string[0]; public List<string> messageIds = new List<string>(); }
    public sealed class DiscordQueueState { public int version = 2, intervalMinutes = 60; public string firstAt = "", guildId = "", channelId = "", botId = ""; public bool autoStart = false, safetyStopped = false; public List<DiscordJob> jobs = new List<DiscordJob>(); }
    public static class DiscordText {
        public static string[] FromDraft(Draft d) {
            var problem = Logic.Validate(d); if (problem != "") throw new Exception(problem);
            bool deal = DealPost.Applies(d);
            // Deal posts put empty strings in place of the title and hashtags, and the whitespace
            // filter below then drops them.
            string[] sections = { deal ? "" : d.title, BodyFormatting.Plain(deal ? DealFooter.MainText(d) : d.body), d.linkReply, d.conversationReply, deal ? "" : d.hashtags };
            var output = new List<string>();
            foreach (string section in sections.Where(x => !string.IsNullOrWhiteSpace(x))) {
                foreach (string part in Split(section.Trim().Replace("\r\n", "\n"))) {
                    // The +2 counts the blank-line joiner: a 1000-character message and an
                    // 898-character piece give exactly 1900 and merge, while an 899-character
                    // piece starts a new message.
                    if (output.Count > 0 && output[output.Count - 1].Length + 2 + part.Length <= 1900) output[output.Count - 1] += "\n\n" + part;
                    else output.Add(part);
                }
            }
            return output.ToArray();
        }
        public static string[] WithHashtags(Draft d) {
            var output = FromDraft(d).ToList();
            string hashtags = (d.hashtags ?? "").Trim();
            // A lone "#" fails this check. Non-deal drafts already carry their hashtags as a
            // FromDraft section, so only deal posts get them appended here.
            if (!Regex.IsMatch(hashtags, @"#[^\s#]+")) throw new Exception("이 채널에는 해시태그가 필요해요. 해시태그를 먼저 생성하거나 입력해 주세요.");
            if (DealPost.Applies(d)) {
                foreach (string part in Split(hashtags))
                    if (output.Count > 0 && output[output.Count - 1].Length + 2 + part.Length <= 1900) output[output.Count - 1] += "\n\n" + part;
                    else output.Add(part);
            }
            return output.ToArray();
        }
        public static string[] Split(string text) {
            if (string.IsNullOrWhiteSpace(text) || text.Length > 15000) throw new Exception("전송할 본문을 확인해 주세요. 최대 15,000자까지 보낼 수 있어요.");
            var output = new List<string>();
            text = text.Replace("\r\n", "\n").Trim();
            while (text.Length > 1900) {
                // This searches backward from index 1900. A paragraph break at 950 or later is
                // preferred, then a single line break, and otherwise the text is cut hard at 1900,
                // so no piece is under half the limit.
                int cut = text.LastIndexOf("\n\n", 1900, StringComparison.Ordinal);
                if (cut < 950) cut = text.LastIndexOf('\n', 1900);
                if (cut < 950) cut = 1900;
                // This keeps a surrogate pair in one piece.
                if (char.IsHighSurrogate(text[cut - 1])) cut--;
                output.Add(text.Substring(0, cut)); text = text.Substring(cut).TrimStart('\n');
            }
            if (text != "") output.Add(text); return output.ToArray();
        }
        public static DateTimeOffset Kst(string value) {
            // The result always has a +09:00 offset, whatever the machine's time zone.
            DateTime parsed; if (!DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new Exception("예약 시각을 한국시간으로 입력해 주세요."); return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), TimeSpan.FromHours(9));
        }
    }
}
