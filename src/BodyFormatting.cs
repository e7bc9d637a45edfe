/*
 * Converts draft text that marks emphasis with asterisks into plain text, HTML, Windows clipboard
 * HTML and formatted RichTextBox content. Every output goes through the same Runs parser, so they
 * all treat emphasis alike, and FormattingPreview shows the RichTextBox result in a read-only
 * dialog. ProductUses checks a draft's product name against an ordered rule table. The first rule
 * that matches supplies the writing guidance and a pattern used to check that a body is on topic.
 * SiteLinkSettingsStore keeps three https links as JSON in the per-user local data folder,
 * validates them on both load and save, and falls back to defaults when a load fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ThreadsWriter
{
    /// <summary>Minimal Markdown emphasis for generated and edited Threads drafts.</summary>
    public static class BodyFormatting
    {
        /// <summary>
        /// Prompt text ending in a space, so another sentence concatenated after it stays
        /// separated.
        /// </summary>
        public const string Guidance = "새 본문과 본문 수정 결과는 꾸밈없는 일반 텍스트로 쓴다. 마크다운 서식 기호(**, *, __ 등)나 HTML 태그를 본문에 넣지 않는다. 강조가 필요하면 문장 표현으로 자연스럽게 드러낸다. practicalAction은 본문 행동 문장만 발췌한다. ";
        /// <summary>
        /// Null becomes empty and yields an empty list. For example, "a **b** c" gives three runs:
        /// "a " plain, "b" bold and " c" plain.
        /// </summary>
        public static System.Collections.Generic.List<BodyRun> Runs(string text)
        {
            var runs = new System.Collections.Generic.List<BodyRun>();
            Parse(text ?? "", false, false, runs, 0);
            return runs;
        }
        /// <summary>
        /// Appends runs to the shared list in text order, and each nested match adds its own runs
        /// in place.
        /// </summary>
        static void Parse(string text, bool bold, bool italic, System.Collections.Generic.List<BodyRun> runs, int depth)
        {
            // Past eight nested levels the rest is kept as one run with the inherited flags, which
            // bounds the recursion.
            if (depth > 8) { runs.Add(new BodyRun(text, bold, italic)); return; }
            int start = 0;
            // Matches are non-overlapping and taken left to right, and text between them keeps the
            // caller's bold and italic flags.
            foreach (Match m in Inline.Matches(text))
            {
                if (m.Index > start) runs.Add(new BodyRun(text.Substring(start, m.Index - start), bold, italic));
                // Marker length 1 means italic, 2 bold and 3 both. The flags are ORed with the
                // outer ones, so "***x***" yields a bold italic "x".
                int marker = m.Groups[1].Length;
                // The inner text is parsed again, so "**a *b* c**" gives bold "a ", bold italic
                // "b" and bold " c".
                Parse(m.Groups[2].Value, bold || marker >= 2, italic || marker == 1 || marker == 3, runs, depth + 1);
                start = m.Index + m.Length;
            }
            // Keeps text after the last match, or the whole string when nothing matched.
            if (start < text.Length) runs.Add(new BodyRun(text.Substring(start), bold, italic));
        }
        /// <summary>
        /// Only matched marker pairs are removed, so a lone or unbalanced asterisk survives here.
        /// </summary>
        public static string Plain(string text) { return string.Concat(Runs(text).Select(r => r.Text)); }
        /// <summary>
        /// Also deletes any remaining runs of two or more asterisks, such as an unclosed "**".
        /// Single asterisks stay.
        /// </summary>
        public static string GeneratedPlain(string text) { return Regex.Replace(Plain(text), @"\*{2,}", ""); }
        /// <summary>
        /// Each run is HTML-encoded before it is wrapped, so run text is never read as tags. Bold
        /// italic becomes &lt;strong&gt;&lt;em&gt;x&lt;/em&gt;&lt;/strong&gt;.
        /// </summary>
        static string InlineHtml(string text)
        {
            StringBuilder builder = new StringBuilder();
            foreach (BodyRun run in Runs(text))
            {
                string value = WebUtility.HtmlEncode(run.Text);
                if (run.Italic) value = "<em>" + value + "</em>";
                if (run.Bold) value = "<strong>" + value + "</strong>";
                builder.Append(value);
            }
            return builder.ToString();
        }
        public static string HtmlFragment(string text)
        {
            StringBuilder builder = new StringBuilder();
            // Turning CRLF and lone CR into LF first keeps a stray '\r' out of any line when
            // splitting on '\n'.
            string normalized = (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            foreach (string line in normalized.Split('\n'))
            {
                // An empty line becomes a div holding a br, so a blank line stays visible.
                if (line.Length == 0) builder.Append("<div><br></div>");
                else
                {
                    // One to three '#' and a space make an h3. "#### x" fails because the fourth
                    // '#' is not a space, so it stays a div with the hashes in it.
                    Match heading = Regex.Match(line, @"^#{1,3} (.+)$");
                    if (heading.Success) builder.Append("<h3>").Append(InlineHtml(heading.Groups[1].Value)).Append("</h3>");
                    else builder.Append("<div>").Append(InlineHtml(line)).Append("</div>");
                }
                // The CRLF after each element only lays out the HTML source.
                builder.Append("\r\n");
            }
            return builder.ToString();
        }
        public static string HtmlDocument(string text) { return "<!doctype html>\r\n<html lang=\"ko\"><head><meta charset=\"utf-8\"></head><body>\r\n" + HtmlFragment(text) + "</body></html>"; }
        public static string ClipboardHtml(string text) { return ClipboardFragment(HtmlFragment(text)); }
        /// <summary>
        /// Builds the Windows CF_HTML clipboard text. The header gives byte offsets of the HTML and
        /// the fragment, counted in UTF-8 bytes rather than chars, so a Korean syllable counts as
        /// three.
        /// </summary>
        public static string ClipboardFragment(string fragment)
        {
            const string prefix = "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->";
            const string suffix = "<!--EndFragment--></body></html>";
            // The header is measured with ten-digit zero placeholders. The real header has the
            // same length because every offset is formatted to exactly ten digits.
            int header = Encoding.UTF8.GetByteCount("Version:1.0\r\nStartHTML:0000000000\r\nEndHTML:0000000000\r\nStartFragment:0000000000\r\nEndFragment:0000000000\r\n");
            int startHtml = header;
            // For the fragment "<div>a</div>\r\n" (14 bytes): header 105, StartHTML 105,
            // StartFragment 105+67=172, EndFragment 186, EndHTML 186+32=218.
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
            return "Version:1.0\r\n" + "StartHTML:" + startHtml.ToString("0000000000") + "\r\n" + "EndHTML:" + endHtml.ToString("0000000000") + "\r\n" + "StartFragment:" + startFragment.ToString("0000000000") + "\r\n" + "EndFragment:" + endFragment.ToString("0000000000") + "\r\n" + prefix + fragment + suffix;
        }
        /// <summary>
        /// Same packaging as ClipboardData, but both the text and the HTML fragment come from
        /// RichBody for the given document.
        /// </summary>
        public static DataObject RichClipboardData(RichDocument document)
        {
            DataObject data = new DataObject();
            data.SetData(DataFormats.UnicodeText, RichBody.Text(document));
            // The HTML goes in as a UTF-8 byte stream with autoConvert off. The appended null
            // falls after EndHTML, so the offsets do not include it.
            data.SetData(DataFormats.Html, false, new MemoryStream(Encoding.UTF8.GetBytes(ClipboardFragment(RichBody.Html(document)) + "\0")));
            return data;
        }
        public static DataObject ClipboardData(string text)
        {
            DataObject data = new DataObject();
            // The plain-text form comes from Plain, so a "# " heading keeps its hashes there while
            // the HTML form turns it into an h3.
            data.SetData(DataFormats.UnicodeText, Plain(text));
            data.SetData(DataFormats.Html, false, new MemoryStream(Encoding.UTF8.GetBytes(ClipboardHtml(text) + "\0")));
            return data;
        }
        /// <summary>
        /// Clears the box and appends every run piece by piece, each with its own font. A surrogate
        /// pair is always its own piece, so "hi😀" becomes "hi" and "😀".
        /// </summary>
        public static void Render(RichTextBox box, string text)
        {
            box.Clear();
            foreach (BodyRun run in Runs(text))
            {
                // The pattern matches a complete surrogate pair, a stretch with no high surrogate,
                // or a lone high surrogate, which also gets the emoji font.
                foreach (Match match in Regex.Matches(run.Text.Replace("\r\n", "\n"), @"[\uD800-\uDBFF][\uDC00-\uDFFF]|[^\uD800-\uDBFF]+|[\uD800-\uDBFF]"))
                {
                    // Moving the zero-length selection to the end makes SelectionFont apply to the
                    // text appended next.
                    box.SelectionStart = box.TextLength; box.SelectionLength = 0;
                    bool emoji = char.IsHighSurrogate(match.Value[0]);
                    // Emoji pieces use Segoe UI Emoji at the box's size. Other pieces use the
                    // box's own font name, and the style is the run's bold and italic flags
                    // combined. The font is not disposed: Mono's RichTextBox keeps the Font object
                    // itself for the text, where Windows copies it.
                    box.SelectionFont = new Font(emoji ? "Segoe UI Emoji" : box.Font.Name, box.Font.Size, (run.Bold ? FontStyle.Bold : 0) | (run.Italic ? FontStyle.Italic : 0));
                    box.AppendText(match.Value);
                }
            }
            // Leaves the caret at the start with nothing selected.
            box.Select(0, 0);
        }
        static readonly Regex Inline = new Regex(@"(?<![\\*])(\*\*\*|\*\*|\*)(?=\S)(.+?)(?<=\S)\1(?!\*)");
    }

    /// <summary>Readable, non-interactive rendering check without involving Threads itself.</summary>
    public sealed class FormattingPreview : Form
    {
        /// <summary>
        /// Three rows: a fixed 50-pixel hint label, a preview that takes the remaining height, and
        /// a 44-pixel row for the close button.
        /// </summary>
        public FormattingPreview(string text)
        {
            Text = "본문 서식 미리보기"; Font = new Font("맑은 고딕", 11f); Size = new Size(850, 720); MinimumSize = new Size(600, 450);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "굵게·기울임과 줄바꿈을 확인하세요. 실제 블로그의 글꼴·간격은 편집기와 스킨에 따라 달라질 수 있어요." }, 0, 0);
            RichTextBox preview = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("맑은 고딕", 12f), AccessibleName = "본문 서식 미리보기 내용" };
            // Filled on Load, once the box has its handle: Mono's RichTextBox drops the runs'
            // fonts set before that.
            root.Controls.Add(preview, 0, 1); Load += delegate { BodyFormatting.Render(preview, text); };
            Button close = new Button { Text = "닫기", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 100 };
            // The close button returns OK, and as CancelButton it also closes the dialog on Esc.
            root.Controls.Add(close, 0, 2); CancelButton = close;
        }
    }

    /// <summary>
    /// Match is a regex tested against the product name and Related a regex the body must match.
    /// Topic and Guidance are prompt text.
    /// </summary>
    public sealed class ProductUse
    {
        public string Kind, Match, Topic, Guidance, Related;
        public ProductUse(string kind, string match, string topic, string guidance, string related) { Kind = kind; Match = match; Topic = topic; Guidance = guidance; Related = related; }
    }

    /// <summary>Product-kind guidance for the writing prompt.</summary>
    public static class ProductUses
    {
        public const string Guidance = "productKind는 상품에서 파악한 일반적인 제품 종류이며 usageIdea는 그 종류에 맞는 활용 제안이다. 선택한 상품 분류는 독자의 생활 장면을 고르는 기준이고 제품 종류를 바꾸는 근거가 아니다. 타이머면 시간 구간과 할 일 정하기, 노트북 거치대면 작업 공간 배치, 식품이면 해당 식품의 준비·먹는 조합처럼 실제 제품과 연결되는 팁을 쓴다. 넓은 분류 이름만 보고 모든 글을 물건 정리·라벨 붙이기로 돌리지 마라. 본문 핵심 행동이 제품 종류의 쓰임과 연결되어야 한다. 브랜드·전체 상품명·모델·판매 구성은 빼되 일반적인 제품 종류 이름은 설명에 필요하면 자연스럽게 쓸 수 있다. 종류 이름을 문장마다 반복하지 말고 대명사나 구체적인 쓰임으로 연결해도 된다. 생활 장면·놓치기 쉬운 점·따라 할 행동을 중심으로 쓰고, 실제 제공 기능이나 성능 수치는 확인된 경우만 쓴다. 선택한 분류가 집중력·건강·다이어트·육아라고 해서 집중력 향상·질환 치료·감량·육아 시간 단축을 보장하지 마라. 자료가 없는 제품 기능·사용법·섭취 조건을 만들지 마라. ";
        /// <summary>
        /// Order matters because Find takes the first match, so narrow rules come before broad
        /// ones. "북스탠드" reaches 독서대 before 책상 스탠드's "스탠드", and 기저귀 정리함 comes before plain 기저귀.
        /// </summary>
        static readonly ProductUse[] Rules = new[] {
            new ProductUse("러닝화", @"러닝화|런닝화|running shoes", "러닝·운동 차림", "달리기에 쓰는 신발이라는 일반적인 용도만 확인한다. 모델별 쿠셔닝·무게·착용감·통기성·충격 흡수·주행 거리·운동 효과는 상품 자료 없이 단정하지 않는다.", @"러닝|런닝|운동|달리|신발|밑창|중창|갑피"),
            new ProductUse("손목 받침대", @"손목.*(?:받침|패드)|팜레스트", "키보드·마우스와 받침 배치", "키보드·마우스와 받침대를 따로 놓아 둘 자리를 먼저 비우고, 자주 쓰는 입력 도구를 놓은 뒤 받침 위치를 맞춰 보는 배치 방법을 제안한다. 제품의 높이·지지력·교정·통증 완화 효과나 손목을 누르는 자세는 주장하지 않는다.", @"손목|받침|키보드|마우스|입력 도구"),
            new ProductUse("허리 쿠션", @"허리.*(?:쿠션|받침)|등받이.*쿠션", "의자와 쿠션 사용 자리 준비", "의자 위의 가방·옷을 치워 앉을 공간을 만들고 쿠션을 놓을 자리를 정해보는 준비 방법을 제안한다. 쿠션의 고정 장치·높이 조절·체형 적합성·허리 질환 치료·교정 효과를 만들지 않는다.", @"쿠션|등받이|의자|앉을 자리|앉을 공간"),
            new ProductUse("노트북 거치대", @"노트북.*(?:거치대|받침대)|(?:거치대|받침대).*노트북", "노트북과 주변 도구 배치", "거치대를 놓을 책상 자리를 비우고 노트북·연결 선·주변 도구가 놓일 자리를 나눠본다. 외장 키보드나 마우스가 있으면 별도 자리를 정하는 선택 사항으로 쓴다. 각도·높이·발열 개선·하중·지원 크기·건강 효과는 추측하지 않는다.", @"노트북|거치대|키보드|마우스|연결 선"),
            new ProductUse("모니터 받침대", @"모니터.*(?:받침대|거치대)|모니터암", "모니터 주변 작업 공간 배치", "모니터 주변에서 매일 쓰는 물건과 가끔 쓰는 물건을 나눠 작업 자리를 정하는 방법을 쓴다. 받침 아래 수납이나 설치 방식·하중·높이 조절 기능은 확인된 경우만 말한다. 화면 높이의 의학적 기준을 추측하지 않는다.", @"모니터|받침|화면|작업 공간"),
            new ProductUse("발 받침대", @"발.*받침대|풋레스트", "책상 아래 공간 준비", "책상 아래 물건과 선을 정리해 받침을 놓을 자리를 확보하는 방법을 제안한다. 발을 둘 자리와 물건을 둘 자리를 구분하되 신체 교정·순환 개선·권장 높이·치료 효과는 주장하지 않는다.", @"발|받침|책상 아래"),
            new ProductUse("타이머", @"타이머|스톱워치", "시간 구간을 나누는 공부·작업 준비", "시작 전 이번 구간에 할 일 하나를 적어두고, 스스로 정한 구간이 끝났을 때 완료한 지점을 표시하는 방법을 제안한다. 특정 분 단위가 최적이라는 주장·집중력 향상 수치·앱 연동·무음·알림 기능은 추측하지 않는다.", @"타이머|스톱워치|시간|구간|마칠 지점|시작.*끝"),
            new ProductUse("독서대", @"독서대|북스탠드", "책과 필기 공간 나누기", "책을 펼칠 자리와 필기할 자리를 먼저 나누고 자주 볼 페이지에 표시를 해두는 준비 방법을 제안한다. 제품의 각도 조절·책 고정 기능·자세 교정 효과를 만들어내지 않는다.", @"독서대|책|페이지|필기|읽을 부분"),
            new ProductUse("귀마개", @"귀마개|이어플러그", "귀마개를 쓸 공부 자리 준비", "귀마개를 챙겨둘 일정한 자리를 정하고 공부를 시작하기 전 필요한 자료를 꺼내 두는 준비 방법을 제안한다. 차음 성능·집중력 효과·착용 시간·귀에 넣는 방법은 제품 지침 없이 추측하지 않는다.", @"귀마개|이어플러그|착용|챙겨둘 자리"),
            new ProductUse("책상 스탠드", @"스탠드|책상.*조명", "읽을 자리와 조명 자리 나누기", "책이나 노트를 펼칠 공간을 먼저 정하고 조명과 자주 쓰는 도구가 놓일 자리를 구분하는 방법을 제안한다. 밝기·색온도·조도·시력 보호·각도 조절 기능은 추측하지 않는다.", @"조명|스탠드|책|노트|밝기"),
            new ProductUse("케이블 홀더", @"케이블.*(?:홀더|클립|정리)|전선.*정리", "자주 쓰는 선 구분하기", "연결 기기별로 선을 나누고 양쪽에 기기 이름을 표시한 뒤 자주 쓰는 연결 위치를 정하는 방법을 쓴다. 고정 방식·부착면·발열·전기 안전 효과를 추측하지 않는다.", @"케이블|전선|충전 선|연결 선|기기.*표시"),
            new ProductUse("USB 허브", @"USB.*허브|유에스비.*허브", "연결 도구와 선 구분하기", "연결할 기기와 선을 먼저 나누고 어떤 선인지 이름표로 표시하는 준비 방법을 쓴다. 포트 수·전력·전송 속도·동시 사용 지원·발열을 추측하지 않는다.", @"허브|USB|연결|기기|선"),
            new ProductUse("장난감 정리함", @"장난감.*(?:정리|수납|바구니)|(?:정리|수납).*장난감", "놀이 후 장난감 자리 정하기", "장난감을 종류나 자주 꺼내는 것끼리 나누고 돌아갈 자리를 표시하는 방법을 제안한다. 아이의 실제 연령·스스로 정리하는 효과·퇴근 시간 단축·안전 적합성·수납 치수는 추측하지 않는다.", @"장난감|놀이|바구니|놀잇감"),
            new ProductUse("기저귀 정리함", @"기저귀.*(?:정리|수납|바구니|가방)", "갈아줄 때 쓸 용품 자리 정하기", "보호자가 사용할 기저귀와 필요한 용품을 정해둔 곳에 나누어 두고 남은 수량을 확인할 자리를 만드는 준비 방법을 제안한다. 아이의 손이 닿게 두는 방법·제품 안전·시간 절약 수치·소재나 칸 수는 추측하지 않는다.", @"기저귀|갈아줄|보호자|필요한 용품"),
            new ProductUse("젖병", @"젖병", "젖병과 부속품 준비·분류", "제품 지침에 맞춰 관리한 젖병과 부속품을 서로 섞이지 않게 분류하고 보호자가 사용할 것을 준비하는 방법을 제안한다. 세척액·소독·끓이기·전자레인지·보관 기간·분유 조제나 아이의 대상 연령을 추측하지 않는다.", @"젖병|부속품|뚜껑|보호자"),
            new ProductUse("물티슈", @"물티슈", "물티슈 사용 자리와 마감 습관", "사용할 장소에 필요한 것만 두고 한 번 꺼낸 뒤 포장의 입구를 닫는 습관을 제안한다. 아기 피부 적용·성분·항균·소독·보존 기간·세정 성능은 확인 없이 말하지 않는다.", @"물티슈|포장.*(?:입구|닫)|뚜껑|캡"),
            new ProductUse("기저귀", @"기저귀", "기저귀 사용 준비", "보호자가 쓰는 기저귀의 새 포장과 현재 쓰는 묶음을 구분하고 다음에 꺼낼 곳을 정하는 방법을 쓴다. 대상 체중·교체 주기·피부 효과·안전성을 추측하지 않는다.", @"기저귀|새 포장|쓰는 묶음|보호자"),
            new ProductUse("밀폐 용기", @"밀폐.*용기|도시락.*용기|반찬통|소분.*용기", "이번에 쓸 것 나누어 담기", "꺼내 쓸 목적별로 나누어 담고 내용이 헷갈리지 않도록 용기 겉에 이름을 표시하는 준비 방법을 제안한다. 제품의 내열성·전자레인지·냉동·밀폐 성능·식품 보관 기간은 추측하지 않는다.", @"용기|반찬통|담|이름.*표시|소분"),
            new ProductUse("서랍 칸막이", @"칸막이|파티션", "서랍·수납 정리", "서랍 속 물건을 꺼내 자주 쓰는 것과 가끔 쓰는 것을 나눈 뒤, 자주 꺼내는 물건의 자리를 앞쪽에 정한다. 모든 칸부터 채우지 않고 물건의 쓰임에 따라 구역을 정하는 방법을 제안한다. 길이 조절이나 호환 크기는 확인된 경우만 쓴다.", @"서랍|칸|구역|물건|자주.*(?:쓰|꺼내)"),
            new ProductUse("수납 바구니", @"정리함|수납|바구니|트레이|정리대|선반", "서랍·수납 정리", "자주 쓰는 것과 가끔 쓰는 것을 나누고 자주 꺼내는 물건부터 손이 가는 자리를 정하는 방법을 쓴다. 제품의 칸 수·치수·설치 방식·수납 성능은 만들지 않는다.", @"수납|바구니|정리|물건|쓰는 것|자리"),
            new ProductUse("빨래 건조대", @"빨래.*건조대|건조대", "빨래와 집게 준비", "빨래를 널 자리를 미리 비우고 집게 등 사용할 도구가 있다면 일정한 곳에 모아두는 준비 방법을 쓴다. 건조 시간·용량·하중·건조 성능·의류별 취급법은 추측하지 않는다.", @"건조대|빨래|집게|널 자리"),
            new ProductUse("향기부스터", @"향기부스터|scent.*beads|(?:다우니|Downy).*쥬얼", "세탁·의류 관리", "세탁 전 쓰는 제품의 종류와 순서를 구분하고 제자리를 정하는 방법을 제안한다. 제품별 투입 위치·양·혼합·효과는 확인된 지침이 있을 때만 쓴다.", @"향기부스터|비즈|세탁|빨래|세탁조"),
            new ProductUse("청소 도구", @"청소솔|욕실솔|변기솔|걸레|먼지떨이|수세미", "청소 도구의 쓰임 구분", "도구를 사용할 장소별로 나누고 손잡이나 보관 자리에 용도를 표시하는 준비 방법을 제안한다. 세정제 혼합·소독·재질별 사용법·성능은 추측하지 않는다.", @"솔|걸레|수세미|도구|청소|용도"),
            new ProductUse("닭가슴살", @"닭가슴살", "닭가슴살을 곁들일 식사 준비", "상품의 식재료인 닭가슴살을 중심으로 곁들일 재료가 있다면 따로 덜어 식사 구성을 준비하는 방법을 제안한다. 생육·조리 완료 여부는 상품 정보로 확인되지 않으면 단정하지 않는다. 조리·섭취는 제품 표시를 따르되 이 안내만으로 본문을 채우지 않는다. 단백질·열량·감량 효과·조리 시간은 추측하지 않는다.", @"닭가슴살|닭고기"),
            new ProductUse("오트밀", @"오트밀|귀리", "오트밀을 먹을 그릇과 곁들임 준비", "오트밀을 중심으로 이번에 먹을 그릇과 선택한 곁들임을 나누어 준비하는 방법을 제안한다. 종류별 조리법·물 비율·불리는 시간·섭취량·열량·완전한 식사 대용·체중 감량 효과는 추측하지 않는다.", @"오트밀|귀리"),
            new ProductUse("견과류", @"견과|아몬드|호두|캐슈넛", "먹을 견과류 따로 덜기", "먹을 견과류를 포장째 펼쳐놓기보다 이번에 먹을 것을 작은 그릇에 덜어두는 준비 방법을 제안한다. 정량·열량·알레르기 적합성·보관 기간·식사 대용·체중 감량 효과는 주장하지 않는다.", @"견과|아몬드|호두|캐슈넛"),
            new ProductUse("샐러드", @"샐러드", "샐러드와 선택한 곁들임 준비", "샐러드를 중심으로 선택한 곁들임이 있다면 각각 담아 먹을 때 조합하는 방법을 제안한다. 세척 완료·생식 가능 여부·드레싱 동봉·열량·식사 대용·감량 효과는 만들지 않는다.", @"샐러드|채소")
        };
        /// <summary>
        /// Returns null when CategoryWriting.IsFridge is true. Otherwise the product name, with
        /// null treated as empty, is matched case-insensitively against each rule in order.
        /// </summary>
        public static ProductUse Find(Draft d)
        {
            if (CategoryWriting.IsFridge(d)) return null;
            foreach (ProductUse rule in Rules) if (Regex.IsMatch(d.product ?? "", rule.Match, RegexOptions.IgnoreCase)) return rule;
            // With no rule matched, a food ingredient from CategoryWriting builds a rule, and an
            // empty string means none, so the result is null.
            string food = CategoryWriting.FoodIngredient(d);
            // Regex.Escape makes the ingredient name match literally, and Related comes from
            // CategoryWriting.FoodIngredientPattern.
            return food == "" ? null : new ProductUse(food, Regex.Escape(food), food + "를 활용한 먹을 것 준비", "상품에서 확인한 식재료인 " + food + "를 중심으로 이번에 먹을 만큼 덜거나 선택한 다른 재료와 곁들이는 방법을 제안한다. 가공 형태·조리 시간·보관 기간·영양·섭취량·감량 효과를 추측하지 않는다. 원재료와 완제품을 구분한다.", CategoryWriting.FoodIngredientPattern(d));
        }
        /// <summary>
        /// True only if the whole text is one bare generic word, compared case-insensitively, or
        /// equals some rule's Kind once spaces are removed. For example, "USB허브" matches Kind "USB
        /// 허브". Null or empty gives false.
        /// </summary>
        public static bool GenericName(string text)
        {
            return Regex.IsMatch(text ?? "", @"^(?:노트북|거치대|받침대|모니터|독서대|북스탠드|타이머|스톱워치|귀마개|이어플러그|스탠드|조명|손목|허리|등받이|쿠션|팜레스트|발|풋레스트|케이블|홀더|전선|장난감|정리함|기저귀|젖병|물티슈|밀폐|용기|반찬통|수납|바구니|트레이|선반|칸막이|파티션|청소솔|걸레|수세미|향기부스터|빨래|건조대|오트밀|귀리|견과류|아몬드|호두|캐슈넛|샐러드|닭가슴살)$", RegexOptions.IgnoreCase) || Rules.Any(r => r.Kind.Replace(" ", "") == (text ?? "").Replace(" ", ""));
        }
        /// <summary>
        /// An empty string means acceptable: either no rule applies or the body matches the rule's
        /// Related pattern. For example, a 타이머 body mentioning neither 타이머, 시간 nor 구간 gets the
        /// message.
        /// </summary>
        public static string RelevanceError(Draft d, string body)
        {
            ProductUse rule = Find(d);
            return rule == null || Regex.IsMatch(body ?? "", rule.Related, RegexOptions.IgnoreCase) ? "" : "상품 종류인 " + rule.Kind + "의 쓰임에 맞는 팁으로 작성해 주세요. 관계없는 정리 습관이나 다른 제품의 팁으로 바꾸지 마세요.";
        }
    }

    /// <summary>User-editable, HTTPS-only addresses.</summary>
    public sealed class SiteLinkSettings
    {
        /// <summary>
        /// Public fields, which JavaScriptSerializer reads and writes by name. These initial values
        /// are what Defaults returns and what Load falls back to.
        /// </summary>
        public string NaverUrl = "https://blog.naver.com/sample_writer";
        public string TistoryUrl = "https://samplewriter.example/";
        public string ThreadsUrl = "https://www.threads.com/@sample_writer";
        public static SiteLinkSettings Defaults() { return new SiteLinkSettings(); }
        /// <summary>
        /// Copies each field. Strings are immutable, so changing the copy never affects the source.
        /// </summary>
        public SiteLinkSettings Copy() { return new SiteLinkSettings { NaverUrl = NaverUrl, TistoryUrl = TistoryUrl, ThreadsUrl = ThreadsUrl }; }
    }

    public static class SiteLinkSettingsStore
    {
        /// <summary>
        /// Recomputed on each access and lives under the per-user local application data folder.
        /// </summary>
        public static string SettingsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThreadsWriter", "site-links.json"); } }
        /// <summary>
        /// Accepts a trimmed value of 1 to 2048 chars with no CR, LF or tab that parses as an
        /// absolute https URI. It must use the default port, so an explicit ":443" passes but other
        /// ports fail, and it must have no user info and a non-blank host. The label only appears
        /// in the error message.
        /// </summary>
        public static string ValidateAddress(string label, string value)
        {
            string text = (value ?? "").Trim(); Uri parsed;
            if (text.Length == 0 || text.Length > 2048 || text.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0 || !Uri.TryCreate(text, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsDefaultPort || parsed.UserInfo != "" || string.IsNullOrWhiteSpace(parsed.Host))
                throw new ArgumentException(label + " 주소는 사용자 정보가 없는 https:// URL로 입력해 주세요.");
            return parsed.AbsoluteUri;
        }
        /// <summary>
        /// Builds a new instance and leaves the input untouched. It throws at the first bad
        /// address, checking the Naver address first.
        /// </summary>
        public static SiteLinkSettings Validate(SiteLinkSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            return new SiteLinkSettings { NaverUrl = ValidateAddress("네이버 블로그", settings.NaverUrl), TistoryUrl = ValidateAddress("티스토리", settings.TistoryUrl), ThreadsUrl = ValidateAddress("Threads", settings.ThreadsUrl) };
        }
        public static SiteLinkSettings Load() { return Load(SettingsPath); }
        /// <summary>
        /// All or nothing: a missing file, more than 16384 chars, a null result, a parse error or
        /// any invalid address gives fresh defaults. One bad URL discards all three.
        /// </summary>
        public static SiteLinkSettings Load(string path)
        {
            SiteLinkSettings fallback = SiteLinkSettings.Defaults();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return fallback;
            try {
                string json = File.ReadAllText(path, Encoding.UTF8); if (json.Length > 16384) return fallback;
                // Keys missing from the JSON keep the initializer values of the new object, and
                // the result still goes through Validate.
                SiteLinkSettings loaded = Json.Deserialize<SiteLinkSettings>(json); return loaded == null ? fallback : Validate(loaded);
            } catch { return fallback; }
        }
        public static void Save(SiteLinkSettings settings) { Save(SettingsPath, settings); }
        /// <summary>
        /// Validation runs before touching disk, so invalid settings throw and nothing is written.
        /// The normalized addresses are saved as UTF-8 without a byte order mark, and the folder is
        /// created if it does not exist.
        /// </summary>
        public static void Save(string path, SiteLinkSettings settings)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("설정 파일 경로가 비어 있어요.", "path");
            SiteLinkSettings safe = Validate(settings); string fullPath = Path.GetFullPath(path); string directory = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(directory); File.WriteAllText(fullPath, Json.Serialize(safe), new UTF8Encoding(false));
        }
        /// <summary>
        /// One shared serializer serves both Load and Save.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
    }
}
