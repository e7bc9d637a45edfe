/*
 * Runs a modal dialog that edits share-link API credentials, tests them through an async check
 * delegate and hands the result to a persist delegate. Both delegates can be injected, or fall
 * back to TossShareLinkApi.TestConnection and TossApiSettingsStore.Save. The field working is the
 * baseline shared by the load, test and save paths: Current() builds every draft from the text
 * boxes and keeps working's token fields only while the keys still match it. A test in flight is
 * cancelled through one token source when the form closes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class TossApiSettingsForm : Form
    {
        private readonly TextBox access = new TextBox(), secret = new TextBox(), publisher = new TextBox();
        private readonly Label status = new Label();
        private readonly Button test = new Button(), save = new Button();
        /// <summary>
        /// Receives the draft settings and the dialog's cancellation token; the returned string is
        /// shown in the status label as the test result.
        /// </summary>
        private readonly Func<TossApiSettings, CancellationToken, System.Threading.Tasks.Task<string>> check;
        private readonly Action<TossApiSettings> persist;
        private readonly CancellationTokenSource connectionCancellation = new CancellationTokenSource();
        /// <summary>
        /// Settings last loaded or last successfully tested; Current() reuses their token fields
        /// while the keys are unchanged.
        /// </summary>
        private TossApiSettings working;
        /// <summary>
        /// True only after persist returned without throwing; a failed save leaves it false and
        /// keeps the dialog open.
        /// </summary>
        public bool WasSaved { get; private set; }

        /// <summary>
        /// Passing nulls makes the constructor load stored settings and use the default check and
        /// save delegates.
        /// </summary>
        public TossApiSettingsForm() : this(null, null, null) { }
        public TossApiSettingsForm(TossApiSettings initial, Func<TossApiSettings, CancellationToken, System.Threading.Tasks.Task<string>> connectionCheck, Action<TossApiSettings> saveSettings)
        {
            check = connectionCheck ?? TossShareLinkApi.TestConnection;
            persist = saveSettings ?? TossApiSettingsStore.Save;
            Text = "토스 쉐어링크 API 설정"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false; Font = new Font("맑은 고딕", 10F); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 550); BackColor = Color.White;

            // The seven rows are the heading, three input fields, the notice (which takes all
            // leftover height), the status line and the button bar.
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(table);
            table.Controls.Add(new Label { Text = "승인된 토스 쉐어링크 API 정보를 입력하세요", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            access.Name = "tossAccessKey"; secret.Name = "tossSecretKey"; publisher.Name = "tossPublisherId";
            access.AccessibleName = "토스 쉐어링크 Access Key"; access.UseSystemPasswordChar = true; secret.AccessibleName = "토스 쉐어링크 Secret Key"; secret.UseSystemPasswordChar = true;
            publisher.AccessibleName = "토스 퍼블리셔 ID";
            table.Controls.Add(Field("Access Key", access), 0, 1); table.Controls.Add(Field("Secret Key", secret), 0, 2); table.Controls.Add(Field("회원 연동 ID (링크 발급 시 필수)", publisher), 0, 3);
            table.Controls.Add(new Label { Text = "토스 정책상 API 호출 서버의 고정 출발지 IP를 어드민에 등록해야 합니다.\n이 앱은 PC에서 직접 호출하므로 허용 IP 설정에 따라 연결이 거절될 수 있어요. 키는 이 Windows 사용자 계정에만 암호화 저장됩니다.\n내 링크 발급에는 회원 연동 ID(UUID)와 sharelink:write 권한이 필요합니다.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(55,74,84), TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
            status.Name = "tossApiStatus"; status.Text = "키 입력 → 연결 테스트 → 저장 순서로 진행하세요."; status.Dock = DockStyle.Fill; status.AutoEllipsis = false; status.ForeColor = Color.FromArgb(55,74,84); status.TextAlign = ContentAlignment.MiddleLeft; status.AccessibleName = "토스 API 연결 결과"; table.Controls.Add(status, 0, 5);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            save.Name = "tossApiSave"; save.Text = "저장"; save.Width = 100; save.Height = 38;
            // An exception from persist is shown in the status label instead of closing the
            // dialog.
            save.Click += delegate { try { persist(Current()); WasSaved = true; DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { status.Text = ex.Message; } };
            test.Name = "tossApiTest"; test.Text = "연결 테스트"; test.Width = 130; test.Height = 38;
            test.Click += async delegate
            {
                // Locking the inputs and both buttons keeps the draft from changing and stops a
                // second test or a save while the check is awaited.
                test.Enabled = save.Enabled = false; access.Enabled = secret.Enabled = publisher.Enabled = false; status.Text = "토스 API 연결을 확인하는 중…";
                try
                {
                    var draft = Current();
                    // PublisherId may be blank here; only the two keys are required for a test.
                    if (string.IsNullOrWhiteSpace(draft.AccessKey) || string.IsNullOrWhiteSpace(draft.SecretKey)) throw new Exception("Access Key와 Secret Key를 모두 입력해 주세요.");
                    var result = await check(draft, connectionCancellation.Token);
                    // The form may have been closed and disposed during the await, so no control
                    // is touched afterwards.
                    if (IsDisposed || Disposing) return;
                    // Making the tested draft the new baseline lets later Current() calls keep
                    // whatever token fields it carries.
                    working = draft; status.Text = result;
                }
                catch (OperationCanceledException) { if (!IsDisposed && !Disposing) status.Text = "연결 테스트를 중단했어요."; }
                catch (Exception ex) { if (!IsDisposed && !Disposing) status.Text = ex.Message; }
                finally { if (!IsDisposed && !Disposing) { test.Enabled = save.Enabled = true; access.Enabled = secret.Enabled = publisher.Enabled = true; } }
            };
            var cancel = new Button { Name = "tossApiCancel", Text = "취소", Width = 90, Height = 38, DialogResult = DialogResult.Cancel };
            // With right-to-left flow, the first control added sits rightmost: save, then cancel,
            // then test at the left.
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); buttons.Controls.Add(test); table.Controls.Add(buttons, 0, 6);
            // Settings passed in take precedence over the store; if loading throws, empty settings
            // are used and this message replaces the default status text.
            try { working = initial ?? TossApiSettingsStore.Load(); } catch { working = new TossApiSettings(); status.Text = "저장된 설정을 읽지 못했어요. 다시 입력해 저장해 주세요."; }
            access.Text = working.AccessKey; secret.Text = working.SecretKey; publisher.Text = working.PublisherId;
            // Cancelling here makes an awaiting check end with OperationCanceledException, which
            // the test handler skips reporting once the form is disposed.
            FormClosing += delegate { connectionCancellation.Cancel(); };
            AcceptButton = save; CancelButton = cancel;
        }

        /// <summary>
        /// Stacks a 20-pixel caption row above a row where the text box fills the rest of the cell.
        /// </summary>
        private Control Field(string label, TextBox box)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(48, 64, 72) }, 0, 0);
            box.Dock = DockStyle.Fill; panel.Controls.Add(box, 0, 1);
            return panel;
        }
        private TossApiSettings Current()
        {
            // The access key is compared trimmed but the secret is not: " abc " still matches a
            // stored "abc", while a secret with a trailing space differs and clears the token.
            bool sameCredentials = working.AccessKey == access.Text.Trim() && working.SecretKey == secret.Text;
            return new TossApiSettings { AccessKey = access.Text.Trim(), SecretKey = secret.Text, PublisherId = publisher.Text.Trim(), AccessToken = sameCredentials ? working.AccessToken : "", TokenExpiresUtc = sameCredentials ? working.TokenExpiresUtc : "", TokenScope = sameCredentials ? working.TokenScope : "" };
        }
    }
}
