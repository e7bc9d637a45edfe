/*
 * Modal dialog that edits the three shortcut addresses (Naver blog, Tistory, Threads). It works on
 * a copy of the settings it is given; OK only closes the dialog once SiteLinkSettingsStore.Validate
 * accepts all three, and Settings then holds the normalised addresses. Saving is left to the
 * caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class SiteLinkSettingsDialog : Form
    {
        private readonly TextBox naver = new TextBox(), tistory = new TextBox(), threads = new TextBox();
        private readonly Label status = new Label();
        /// <summary>The validated result after OK; before that, a copy of the initial settings.</summary>
        public SiteLinkSettings Settings { get; private set; }

        public SiteLinkSettingsDialog(SiteLinkSettings initial)
        {
            Settings = (initial ?? SiteLinkSettings.Defaults()).Copy();
            Text = "바로가기 주소 설정"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false; Font = new Font("맑은 고딕", 10F); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 390); BackColor = Color.White;

            // Heading, three address fields, the status line and the button bar.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6 };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            for (int i = 0; i < 3; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(table);
            table.Controls.Add(new Label { Text = "바로가기 버튼이 열 내 사이트 주소를 입력하세요", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), ForeColor = StudioTheme.Ink, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            naver.Name = "siteLinkNaver"; naver.AccessibleName = "네이버 블로그 주소"; naver.Text = Settings.NaverUrl;
            tistory.Name = "siteLinkTistory"; tistory.AccessibleName = "티스토리 주소"; tistory.Text = Settings.TistoryUrl;
            threads.Name = "siteLinkThreads"; threads.AccessibleName = "Threads 주소"; threads.Text = Settings.ThreadsUrl;
            table.Controls.Add(Field("네이버 블로그", naver), 0, 1); table.Controls.Add(Field("티스토리", tistory), 0, 2); table.Controls.Add(Field("Threads", threads), 0, 3);
            status.Name = "siteLinkStatus"; status.Text = "https:// 주소만 사용할 수 있어요."; status.Dock = DockStyle.Fill; status.ForeColor = StudioTheme.Muted; status.TextAlign = ContentAlignment.MiddleLeft; status.AccessibleName = "주소 확인 결과";
            table.Controls.Add(status, 0, 4);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var ok = new StudioButton { Name = "siteLinkOk", Text = "확인", Width = 100, Height = 38, BackColor = StudioTheme.Accent, ForeColor = Color.White };
            // An invalid address keeps the dialog open with the store's message.
            ok.Click += delegate
            {
                try { Settings = SiteLinkSettingsStore.Validate(new SiteLinkSettings { NaverUrl = naver.Text, TistoryUrl = tistory.Text, ThreadsUrl = threads.Text }); DialogResult = DialogResult.OK; Close(); }
                catch (ArgumentException ex) { status.Text = ex.Message; status.ForeColor = Color.Firebrick; }
            };
            var cancel = new StudioButton { Name = "siteLinkCancel", Text = "취소", Width = 90, Height = 38, DialogResult = DialogResult.Cancel };
            // Right to left: OK rightmost, cancel to its left.
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel); table.Controls.Add(buttons, 0, 5);
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>Stacks a 20-pixel caption row above the text box.</summary>
        private Control Field(string label, TextBox box)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(48, 64, 72) }, 0, 0);
            box.Dock = DockStyle.Fill; box.MaxLength = 2048; panel.Controls.Add(box, 0, 1);
            return panel;
        }
    }
}
