/*
 * Validates, builds and renders a document of paragraphs, each holding styled text runs. It can
 * make plain documents from text, carry existing styles across an edit of the text, and emit HTML
 * with inline styles. AutoBodyFormatting adds a highlights array to the AI response schema and
 * appends instructions to the prompt. It reads that array back from the answer and applies each
 * accepted pick as a styled run, falling back to a plain document when the picks are missing or
 * rejected. Check is the gate every finished document passes, both before HTML output and at the
 * end of Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace ThreadsWriter
{
    public static class RichBody
    {
        /// <summary>
        /// Throws ArgumentException with a user-facing message on the first problem found and
        /// otherwise returns the same instance, so calls can be chained. The limits are at most
        /// 20001 paragraphs, and at most 20000 runs and 20000 characters of run text across the
        /// whole document. Runs must have no line breaks, a size from 12 to 48, and a six-digit hex
        /// colour.
        /// </summary>
        public static RichDocument Check(RichDocument d)
        {
            if (d == null || d.paragraphs == null || d.paragraphs.Length > 20001) throw new ArgumentException("본문 서식을 확인해 주세요.");
            int n = 0, runs = 0;
            foreach (var p in d.paragraphs)
            {
                if (p == null || p.runs == null || !new[] { "left", "center", "right", "justify" }.Contains(p.align)) throw new ArgumentException("문단 정렬이 올바르지 않아요.");
                foreach (var r in p.runs)
                {
                    if (r == null || r.text == null || r.text.Contains('\n') || r.text.Contains('\r') || r.size < 12 || r.size > 48 || !Regex.IsMatch(r.color ?? "", "^#[0-9a-fA-F]{6}$")) throw new ArgumentException("글자 서식이 올바르지 않아요.");
                    n += r.text.Length;
                    // Both counters span the whole document, so the loop stops as soon as either
                    // total passes 20000.
                    if (++runs > 20000 || n > 20000) throw new ArgumentException("본문이 너무 길어요.");
                }
            }
            // Text adds one newline between paragraphs, so this limit is stricter than the run
            // total: two paragraphs of 10000 characters pass the loop but join to 20001 and fail
            // here.
            if (Text(d).Length > 20000) throw new ArgumentException("본문이 너무 길어요.");
            return d;
        }
        /// <summary>
        /// Paragraphs are joined with a single '\n' and no trailing newline; Remap and Apply both
        /// compute character offsets in this coordinate system.
        /// </summary>
        public static string Text(RichDocument d) { return string.Join("\n", d.paragraphs.Select(p => string.Concat(p.runs.Select(r => r.text)))); }
        /// <summary>
        /// CRLF and lone CR both become '\n', and each line becomes one paragraph with a single
        /// default run; null or empty input gives one empty paragraph.
        /// </summary>
        public static RichDocument Plain(string text)
        {
            var doc = new RichDocument();
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            doc.paragraphs = lines.Select(line => new RichParagraph { runs = new[] { new RichRun { text = line } } }).ToArray();
            return doc;
        }
        /// <summary>
        /// Returns a new run so that text appended while merging never changes the source
        /// document's run.
        /// </summary>
        static RichRun Copy(RichRun r, string text) { return new RichRun { text = text, bold = r.bold, italic = r.italic, underline = r.underline, size = r.size, color = r.color }; }
        /// <summary>
        /// Reads the emphasis marks inside each run as BodyFormatting.Runs does (MarkBody's "**" and
        /// "*"): a marked run becomes runs without the asterisks that add bold or italic to its own
        /// style. Null stays null.
        /// </summary>
        public static RichDocument Marks(RichDocument d) { return d == null ? null : new RichDocument { paragraphs = d.paragraphs.Select(p => new RichParagraph { align = p.align, runs = p.runs.SelectMany(r => BodyFormatting.Runs(r.text).Select(x => { var c = Copy(r, x.Text); c.bold |= x.Bold; c.italic |= x.Italic; return c; })).ToArray() }).ToArray() }; }
        /// <summary>
        /// Keeps formatting after the text changes by matching the unchanged prefix and suffix.
        /// Example: before "abcXdef" and new text "abcYYdef" give prefix 3 and suffix 3. New
        /// characters at 0–2 copy the style of characters 0–2. New characters at 5–7 map to
        /// 7-(8-5)=4 onward, which is "def". The inserted "YY" takes the style of index 2, the last
        /// prefix character.
        /// </summary>
        public static RichDocument Remap(RichDocument old, string text)
        {
            if (old == null) return null;
            Check(old);
            text = (text ?? "").Replace("\r\n", "\n");
            string before = Text(old);
            // Unchanged text returns the old instance itself, not a copy.
            if (before == text) return old;
            // The suffix scan is capped at each length minus the prefix, so the prefix and suffix
            // never overlap in either string.
            int prefix = 0, suffix = 0;
            while (prefix < before.Length && prefix < text.Length && before[prefix] == text[prefix]) prefix++;
            while (suffix < before.Length - prefix && suffix < text.Length - prefix && before[before.Length - 1 - suffix] == text[text.Length - 1 - suffix]) suffix++;
            var sourceRuns = new List<RichRun>(); var sourceAlign = new List<string>();
            foreach (var p in old.paragraphs)
            {
                // sourceRuns holds one entry per character of Text(old), and an empty placeholder
                // run stands for each paragraph's newline, so an index into the old text picks
                // both style and alignment.
                foreach (var r in p.runs) for (int i = 0; i < r.text.Length; i++) { sourceRuns.Add(r); sourceAlign.Add(p.align); }
                sourceRuns.Add(new RichRun()); sourceAlign.Add(p.align);
            }
            RichDocument result = Plain(text);
            int cursor = 0;
            foreach (var p in result.paragraphs)
            {
                string line = p.runs[0].text;
                var runs = new List<RichRun>();
                for (int i = 0; i < line.Length; i++)
                {
                    // There are three cases: inside the prefix the index is kept, inside the
                    // suffix it is counted back from the end of the old text, and anywhere else it
                    // uses prefix-1. That is -1 when nothing matched at the start, and the next
                    // line then yields a default run.
                    int source = cursor < prefix ? cursor : (cursor >= text.Length - suffix ? before.Length - (text.Length - cursor) : Math.Max(0, prefix - 1));
                    source = Math.Min(source, sourceRuns.Count - 1);
                    var style = source >= 0 ? sourceRuns[source] : new RichRun();
                    // A paragraph's alignment comes from its first character's source; empty lines
                    // have no characters, so they keep what Plain produced and end with no runs.
                    if (i == 0) p.align = source >= 0 ? sourceAlign[source] : "left";
                    // Neighbouring characters with identical formatting are merged into one run
                    // instead of one run per character.
                    if (runs.Count > 0 && runs.Last().bold == style.bold && runs.Last().italic == style.italic && runs.Last().underline == style.underline && runs.Last().size == style.size && runs.Last().color == style.color) runs.Last().text += line[i];
                    else runs.Add(Copy(style, line[i].ToString()));
                    cursor++;
                }
                p.runs = runs.ToArray();
                // Skips the newline separating paragraphs so the cursor stays aligned with
                // positions in text.
                cursor++;
            }
            return result;
        }
        /// <summary>
        /// Check runs first, so an invalid document throws instead of producing HTML. Each
        /// paragraph becomes a margin-free &lt;p&gt; carrying its alignment, and each non-empty run
        /// becomes an HTML-encoded span with pre-wrap so spaces survive. A paragraph with no
        /// visible text gets a &lt;br&gt; so it keeps its line height.
        /// </summary>
        public static string Html(RichDocument document)
        {
            RichDocument d = Check(document); StringBuilder b = new StringBuilder();
            foreach (var p in d.paragraphs)
            {
                b.Append("<p style=\"margin:0;line-height:1.8;text-align:").Append(p.align).Append(";\">");
                if (p.runs.Length == 0 || p.runs.All(r => r.text.Length == 0)) b.Append("<br>");
                foreach (var r in p.runs)
                {
                    if (r.text.Length == 0) continue;
                    b.Append("<span style=\"font-size:").Append(r.size).Append("px;color:").Append(r.color).Append(";font-weight:").Append(r.bold ? "700" : "400").Append(";font-style:").Append(r.italic ? "italic" : "normal").Append(";text-decoration:").Append(r.underline ? "underline" : "none").Append(";white-space:pre-wrap;\">").Append(WebUtility.HtmlEncode(r.text)).Append("</span>");
                }
                b.Append("</p>\r\n");
            }
            return b.ToString();
        }
    }
    /// <summary>
    /// One AI pick, deserialized from JSON: a verbatim excerpt of the body and the style kind to
    /// give it.
    /// </summary>
    public sealed class BodyHighlight { public string text = "", kind = ""; }
    public static class AutoBodyFormatting
    {
        /// <summary>
        /// Adds a bodyHighlights array of {text, kind} objects, at most 12 items, to the root
        /// properties and appends it to the required list. The schema must already have
        /// "properties" and "required" keys or the casts throw.
        /// </summary>
        public static string AddSchema(string schema)
        {
            Dictionary<string, object> root = Logic.Json.Deserialize<Dictionary<string, object>>(schema);
            var props = (Dictionary<string, object>)root["properties"];
            props["bodyHighlights"] = Logic.Json.DeserializeObject("{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"},\"kind\":{\"type\":\"string\",\"enum\":[\"bold\",\"italic\",\"heading\",\"accent\"]}},\"required\":[\"text\",\"kind\"],\"additionalProperties\":false},\"maxItems\":12}");
            root["required"] = ((System.Collections.IEnumerable)root["required"]).Cast<object>().Select(x => (string)x).Concat(new[] { "bodyHighlights" }).ToArray();
            return Logic.Json.Serialize(root);
        }
        /// <summary>
        /// The length, share, count and heading limits written here match those Apply enforces, so
        /// picks that break the instructions are dropped rather than applied.
        /// </summary>
        public static string Prompt(Draft d) { return " 추가로 bodyHighlights 배열을 반환한다. 문맥을 읽고 읽는 데 도움 되는 본문 일부만 골라 {text, kind}로 적는다. text는 방금 작성한 body에 정확히 한 번 나오는 연속된 원문을 그대로 발췌한다. 줄바꿈을 포함하지 말고 2~80자 이내로 고른다. kind는 핵심 구절 bold, 감정이나 짧은 여운 italic, 독립된 소제목 한 줄 heading, 특히 중요한 구절 accent 중 하나다. heading은 굵게+24px, accent는 굵게+짙은 보라색, 나머지 본문은 기본 18px로 앱이 표현한다. 선택한 종류에 맞춰 의미 있는 곳만 지정하며 모든 종류를 억지로 넣지 않는다. 강조 전체는 본문의 30% 이내, 중복·겹침·문단 전체 강조 금지. 장문은 최대 8곳(소제목 최대 3곳), 단문은 최대 2곳이며 단문에 소제목을 만들지 않는다. 강조가 필요 없으면 빈 배열로 반환한다. 본문·댓글 원문에 **, 별표 서식, HTML, 색상코드를 넣지 않는다. 제목(title)·댓글·태그는 선택 대상이 아니다. 본문의 내용과 기존 말투 규칙을 우선한다. 이 배열은 본문 생성과 같은 응답에 포함한다."; }
        /// <summary>
        /// Returns null when the JSON is null. bodyHighlights is serialized back to a JSON string
        /// for FromAnswer, while other top-level strings and nulls are copied; values of any other
        /// type are left out.
        /// </summary>
        public static Dictionary<string, string> ReadAnswer(string json)
        {
            var raw = Logic.Json.Deserialize<Dictionary<string, object>>(json); if (raw == null) return null;
            var d = new Dictionary<string, string>();
            // A duplicate-free map results because a dictionary deserialized from a JSON object
            // has one entry per key.
            foreach (var pair in raw)
                if (pair.Key == "bodyHighlights") d[pair.Key] = Logic.Json.Serialize(pair.Value);
                else if (pair.Value == null || pair.Value is string) d[pair.Key] = (string)pair.Value;
            return d;
        }
        /// <summary>
        /// A missing bodyHighlights entry, or a parse or validation failure inside Apply, yields
        /// the plain body instead of an error.
        /// </summary>
        public static RichDocument FromAnswer(string body, Dictionary<string, string> answer, bool blog)
        {
            string json;
            if (answer == null || !answer.TryGetValue("bodyHighlights", out json)) return RichBody.Plain(body);
            try { return Apply(body, Logic.Json.Deserialize<BodyHighlight[]>(json), blog); }
            catch (ArgumentException) { return RichBody.Plain(body); }
            catch (InvalidOperationException) { return RichBody.Plain(body); }
        }
        /// <summary>
        /// The first 12 picks are considered in order, and earlier picks win. Example: a
        /// 100-character body gives a limit of 30 marked characters, so a 25-character bold
        /// followed by a 10-character italic keeps only the bold.
        /// </summary>
        public static RichDocument Apply(string body, BodyHighlight[] highlights, bool blog)
        {
            RichDocument doc = RichBody.Plain(body);
            body = RichBody.Text(doc);
            if (highlights == null) return doc;
            var spans = new List<Tuple<int, int, string>>(); int marked = 0, headings = 0, italics = 0, accents = 0, limit = (int)(body.Length * .30);
            foreach (var h in highlights.Take(12))
            {
                // Picks without a known kind, or with text that is blank, shorter than 2, longer
                // than 80 or containing a line break, are skipped rather than rejected as a whole.
                if (h == null || string.IsNullOrWhiteSpace(h.text) || h.text.Length < 2 || h.text.Length > 80 || h.text.Contains('\n') || h.text.Contains('\r') || !new[] { "bold", "italic", "heading", "accent" }.Contains(h.kind)) continue;
                int start = body.IndexOf(h.text, StringComparison.Ordinal), end = start + h.text.Length;
                // A pick is kept only if its text occurs exactly once (the second search starts
                // one character later, so overlapping repeats also count), stays within the 30%
                // budget, and overlaps no kept span. Blog bodies allow 8 spans and others 2.
                if (start < 0 || body.IndexOf(h.text, start + 1, StringComparison.Ordinal) >= 0 || marked + h.text.Length > limit || spans.Count >= (blog ? 8 : 2) || spans.Any(c => start < c.Item2 && end > c.Item1)) continue;
                // Headings are allowed only in blog bodies, at most three, and only when the
                // excerpt is a whole line, bounded by newlines or the body's ends.
                if (h.kind == "heading" && (!blog || headings >= 3 || (start > 0 && body[start - 1] != '\n') || (end < body.Length && body[end] != '\n'))) continue;
                if (h.kind == "italic" && italics >= 2) continue;
                if (h.kind == "accent" && accents >= 2) continue;
                spans.Add(Tuple.Create(start, end, h.kind)); marked += h.text.Length; if (h.kind == "heading") headings++;
                if (h.kind == "italic") italics++; if (h.kind == "accent") accents++;
            }
            // offset is each paragraph's start in body coordinates, with one added for the
            // separating newline; spans never cross paragraphs because excerpts cannot contain
            // line breaks.
            int offset = 0;
            foreach (var p in doc.paragraphs)
            {
                string line = string.Concat(p.runs.Select(r => r.text)); var runs = new List<RichRun>(); int local = 0;
                foreach (var span in spans.Where(c => c.Item1 >= offset && c.Item2 <= offset + line.Length).OrderBy(c => c.Item1))
                {
                    int start = span.Item1 - offset; if (start > local) runs.Add(new RichRun { text = line.Substring(local, start - local) });
                    // Heading spans are 24px and all others 18px; every kind except italic is
                    // bold, and only accent uses the other colour.
                    runs.Add(new RichRun { text = line.Substring(start, span.Item2 - span.Item1), bold = span.Item3 != "italic", italic = span.Item3 == "italic", size = span.Item3 == "heading" ? 24 : 18, color = span.Item3 == "accent" ? "#634f97" : "#25232e" }); local = span.Item2 - offset;
                }
                if (local < line.Length) runs.Add(new RichRun { text = line.Substring(local) });
                p.runs = runs.ToArray(); offset += line.Length + 1;
            }
            // The result still has to pass Check; an ArgumentException here is caught by
            // FromAnswer, which then returns the plain body.
            return RichBody.Check(doc);
        }
    }
}
