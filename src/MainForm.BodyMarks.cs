/*
 * Adds or removes emphasis markers around each selected line of the body, copies the formatted
 * body to the clipboard as rich data or HTML, and builds the form's layout pieces. MarkBody
 * rewrites the selection in place and selects the result again, so a second call with the same
 * marker undoes the first. CopyFormattedBody checks the length, picks the source text and tries a
 * remapped rich document before falling back to plain formatting helpers. The builders share the
 * form's ink and accent colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        void MarkBody(string marker) {
            if (body.ReadOnly) return;
            if (body.SelectionLength == 0) {
                status.Text = "본문에서 강조할 문장을 먼저 드래그해 주세요.";
                body.Focus();
                return;
            }
            int start = body.SelectionStart;
            string selected = body.SelectedText;
            // The pattern matches each run of characters without a line break, so line breaks stay
            // in place and every line is wrapped on its own.
            string replacement = Regex.Replace(selected, @"[^\r\n]+", match => {
                string line = match.Value;
                string trimmed = line.Trim();
                if (trimmed.Length == 0) return line;
                // The trimmed text starts with a non-space character, so its first occurrence
                // comes right after the leading whitespace; that whitespace and the trailing part
                // are put back around the wrapped text.
                int leadingLength = line.IndexOf(trimmed, StringComparison.Ordinal);
                // With marker "**", "**hi**" (length 6 > 4) loses its markers and becomes "hi".
                // "****" (length 4) is not longer than two markers, so it is wrapped into
                // "******".
                string wrapped = trimmed.StartsWith(marker, StringComparison.Ordinal) &&
                    trimmed.EndsWith(marker, StringComparison.Ordinal) && trimmed.Length > marker.Length * 2 ?
                    trimmed.Substring(marker.Length, trimmed.Length - marker.Length * 2) : marker + trimmed + marker;
                return line.Substring(0, leadingLength) + wrapped + line.Substring(leadingLength + trimmed.Length);
            });
            body.SelectedText = replacement;
            // The replacement is selected again, so calling MarkBody a second time with the same
            // marker works on the edited text.
            body.Select(start, replacement.Length);
            body.Focus();
            status.Text = "선택한 부분에 서식을 적용했어요. 미리보기에서 확인해 주세요.";
        }
        void CopyFormattedBody(bool htmlOnly) {
            // Every failure in this block ends with its message shown in the status bar, including
            // the two checks below and any clipboard error.
            try {
                if (String.IsNullOrWhiteSpace(body.Text)) throw new Exception("복사할 본문이 없어요.");
                // CRLF pairs are counted as one character before the length is compared with the
                // limit for the current post.
                if ((body.Text ?? "").Replace("\r\n", "\n").Length > Logic.BodyLimit(Current())) throw new Exception("본문 글자 수를 줄인 뒤 복사해 주세요.");
                string source = DealPost.Applies(Current()) ? DealFooter.MainText(Current()) : body.Text;
                // If Remap returns null, the plain source text goes through the BodyFormatting
                // helpers instead.
                RichDocument rich = RichBody.Marks(RichBody.Remap(bodyStyle, source));
                if (rich != null) {
                    string html = RichBody.Html(rich);
                    if (htmlOnly) Clipboard.SetText(html);
                    else Clipboard.SetDataObject(BodyFormatting.RichClipboardData(rich), true);
                } else if (htmlOnly) {
                    Clipboard.SetText(BodyFormatting.HtmlFragment(source));
                } else {
                    Clipboard.SetDataObject(BodyFormatting.ClipboardData(source), true);
                }
                status.Text = htmlOnly ? "HTML을 복사했어요. 티스토리의 HTML 모드에 붙여넣으세요." :
                    "네이버용 서식을 복사했어요. 네이버 본문에 Ctrl+V로 붙여넣으세요.";
            } catch (Exception ex) { status.Text = ex.Message; }
        }
        Control Section(string text, string hint) {
            // The title row is fixed at 28 pixels and the hint label takes all the remaining
            // height.
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stack.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill,
                Font = new Font("맑은 고딕", 13, FontStyle.Bold), ForeColor = ink }, 0, 0);
            stack.Controls.Add(new Label { Text = hint, Dock = DockStyle.Fill,
                Font = new Font("맑은 고딕", 9), ForeColor = StudioTheme.Muted }, 0, 1);
            return stack;
        }
        Control Field(string label, Control input, int height) {
            TableLayoutPanel stack = new TableLayoutPanel { Dock = DockStyle.Fill, Height = height, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stack.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = ink }, 0, 0);
            input.Dock = DockStyle.Fill; input.Margin = new Padding(0, 0, 0, 7);
            if (input is ComboBox box) { box.FlatStyle = FlatStyle.Flat; box.BackColor = Color.White; }
            // InputSurface is told whether the input is a multiline TextBox.
            stack.Controls.Add(InputSurface(input, input is TextBox textBox && textBox.Multiline), 0, 1);
            return stack;
        }
        FlowLayoutPanel ButtonRow(params Control[] controls) {
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            row.Controls.AddRange(controls); return row;
        }
        /// <summary>
        /// Layout events are merged into one deferred resize. The queued flag stops further posts
        /// while one is pending, because changing the row height starts another layout.
        /// </summary>
        static void FitToolbar(FlowLayoutPanel tools, RowStyle row) {
            bool queued = false;
            tools.Layout += delegate {
                if (queued || !tools.Visible || !tools.IsHandleCreated || tools.IsDisposed) return;
                queued = true;
                // BeginInvoke runs the measurement after the current layout pass, which is why a
                // created handle is required above.
                tools.BeginInvoke(new Action(() => {
                    queued = false;
                    if (tools.IsDisposed || !tools.Visible) return;
                    int bottom = 0;
                    foreach (Control control in tools.Controls) bottom = Math.Max(bottom, control.Bottom + control.Margin.Bottom);
                    // Example: the lowest child bottom is 70 with a 3-pixel bottom margin, padding
                    // is 0 and the vertical margin is 6, so the row height becomes max(38, 73) + 6
                    // = 79.
                    int desired = Math.Max(38, bottom + tools.Padding.Bottom) + tools.Margin.Vertical;
                    // Changes of one pixel or less are ignored, so small rounding differences
                    // don't start another layout.
                    if (Math.Abs(row.Height - desired) > 1) row.Height = desired;
                }));
            };
        }
        void Primary(Button button) {
            button.BackColor = accent; button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = accent;
            // The bold font is built from the form's own Font.
            button.Font = new Font(Font, FontStyle.Bold);
        }
    }
}
