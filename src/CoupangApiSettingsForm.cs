/*
 * Builds a fixed-size dialog for entering, testing and saving two API keys. The constructor takes
 * optional initial values and test and save delegates; null delegates fall back to
 * CoupangPartnersApi.Test and CoupangApiStore.Save. Both buttons hand their delegate a fresh
 * trimmed snapshot from Current(). The test runs asynchronously with the inputs locked and can be
 * cancelled by closing the form. The dialog returns OK only when the save delegate completes
 * without throwing.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class CoupangApiSettingsForm : Form
    {
        private readonly TextBox access;
        private readonly TextBox secret;
        private readonly Label status;
        /// <summary>
        /// One token source shared by every test run; FormClosing cancels it so a pending test
        /// stops when the dialog closes.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        /// <summary>
        /// Set to true only after the save delegate returned without an exception.
        /// </summary>
        public bool WasSaved { get; private set; }

        /// <summary>
        /// Passing three nulls makes the stored keys and both default delegates apply.
        /// </summary>
        public CoupangApiSettingsForm() : this(null, null, null) { }

        public CoupangApiSettingsForm(
            CoupangApiSettings initial,
            Func<CoupangApiSettings, CancellationToken, Task<string>> check,
            Action<CoupangApiSettings> save)
        {
            check = check ?? CoupangPartnersApi.Test;
            save = save ?? CoupangApiStore.Save;
            Text = "쿠팡파트너스 API 설정";
            ClientSize = new Size(560, 410);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("맑은 고딕", 10);
            BackColor = Color.White;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 };
            // Seven absolute row heights, one per row: heading, label, access box, label, secret
            // box, status and buttons. They sum to 350, plus 48 of padding, which fits the
            // 410-pixel client height.
            foreach (int height in new[] { 40, 25, 34, 25, 34, 140, 52 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Tools → 파트너스 API에서 발급한 키", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            layout.Controls.Add(new Label { Text = "Access Key", Dock = DockStyle.Fill }, 0, 1);
            access = new TextBox { Name = "coupangAccessKey", UseSystemPasswordChar = true, Dock = DockStyle.Fill };
            layout.Controls.Add(access, 0, 2);
            layout.Controls.Add(new Label { Text = "Secret Key", Dock = DockStyle.Fill }, 0, 3);
            secret = new TextBox { Name = "coupangSecretKey", UseSystemPasswordChar = true, Dock = DockStyle.Fill };
            layout.Controls.Add(secret, 0, 4);
            status = new Label
            {
                Name = "coupangApiStatus",
                Dock = DockStyle.Fill,
                Text = "최종 승인된 파트너스 계정의 키를 사용하세요. WING 판매자 키는 사용할 수 없어요.\n키는 현재 Windows 사용자 계정에 암호화 저장됩니다.\n연결 테스트는 공식 예시 페이지의 테스트 제휴 링크를 1회 발급합니다."
            };
            layout.Controls.Add(status, 0, 5);
            // Right-to-left flow puts the first control added on the right, so the order is Save,
            // then Cancel, then the test button at the left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var saveButton = new Button { Name = "coupangApiSave", Text = "저장", Width = 90, Height = 36 };
            var test = new Button { Name = "coupangApiTest", Text = "연결 테스트", Width = 130, Height = 36 };
            var cancelButton = new Button { Text = "취소", Width = 80, Height = 36, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(test);
            layout.Controls.Add(buttons, 0, 6);
            saveButton.Click += delegate
            {
                // WasSaved and the OK result are set only if save does not throw; on failure the
                // message is shown and the dialog stays open.
                try { save(Current()); WasSaved = true; DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            test.Click += async delegate
            {
                // Locks both buttons and both key boxes so the keys cannot change and no save or
                // second test starts while the check is pending.
                test.Enabled = saveButton.Enabled = access.Enabled = secret.Enabled = false;
                try
                {
                    string result = await check(Current(), cancel.Token);
                    // The form may have closed and been disposed during the await, so the label is
                    // touched only while it still exists.
                    if (!IsDisposed && !Disposing) status.Text = result;
                }
                catch (OperationCanceledException) { if (!IsDisposed) status.Text = "테스트를 중단했어요."; }
                catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
                finally { if (!IsDisposed) test.Enabled = saveButton.Enabled = access.Enabled = secret.Enabled = true; }
            };
            try
            {
                // An explicit initial value wins; the store is read only when none is given. If
                // loading throws, both boxes stay empty and only the status text changes.
                var loaded = initial ?? CoupangApiStore.Load();
                access.Text = loaded.AccessKey;
                secret.Text = loaded.SecretKey;
            }
            catch { status.Text = "저장된 키를 읽지 못했어요. 다시 입력해 주세요."; }
            // Runs on every close path (Save, Cancel or the window button) and stops any in-flight
            // test.
            FormClosing += delegate { cancel.Cancel(); };
            // Lets Esc trigger the Cancel button, whose DialogResult closes the dialog.
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Trim removes leading and trailing whitespace from pasted keys; each call builds a new
        /// settings object.
        /// </summary>
        private CoupangApiSettings Current()
        {
            return new CoupangApiSettings
            {
                AccessKey = access.Text.Trim(),
                SecretKey = secret.Text.Trim()
            };
        }
    }
}
