/*
 * Runs one account operation at a time, either a status check or a browser sign-in, through two
 * injected delegates and shows the resulting status in the dialog's labels and buttons. Every
 * trigger (first display, the login and recheck buttons, picking the executable) goes through
 * Perform, which uses the work token source as its busy flag. While work is non-null the action
 * buttons and the close button are disabled and only the cancel button is live. A close request
 * during work is refused and deferred: it cancels the work and sets closing, and Perform's cleanup
 * then closes the form.
 */
namespace ThreadsWriter;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class AccountSetupForm : Form {
    readonly bool autoLogin;
    /// <summary>
    /// Non-null exactly while Perform is awaiting an operation; IsWorking, the reentry guard, the
    /// cancel button and FormClosing all read it.
    /// </summary>
    CancellationTokenSource? work;
    /// <summary>
    /// Set when a close was refused mid-operation, so Perform's finally block calls Close again
    /// once work is cleared.
    /// </summary>
    bool closing;
    readonly Func<CancellationToken, Task<AccountStatus>> checkAccount;
    readonly Func<CancellationToken, Task<AccountStatus>> loginAccount;
    readonly Label accountState = new();
    readonly Label location = new();
    readonly Button login = new();
    readonly Button refresh = new();
    readonly Button cancel = new();
    readonly Button done = new();
    /// <summary>
    /// Buttons disabled during an operation; Action registers its buttons here, login and refresh
    /// are added by hand, while cancel and done are toggled separately.
    /// </summary>
    readonly List<Control> actions = new();

    /// <summary>
    /// Reset to null at the start of each Perform and assigned only when the delegate returns, so
    /// it stays null after a cancel or an error.
    /// </summary>
    public AccountStatus? LastStatus {
        get;
        private set;
    }

    public bool IsWorking => work is not null;

    /// <summary>
    /// Uses the CodexSetup check and login methods; the other constructor lets callers supply their
    /// own delegates.
    /// </summary>
    public AccountSetupForm(bool startLogin) : this(startLogin, CodexSetup.CheckAsync, CodexSetup.LoginAsync) {}

    public AccountSetupForm(bool startLogin, Func<CancellationToken, Task<AccountStatus>> check, Func<CancellationToken, Task<AccountStatus>> authenticate) {
        checkAccount = check;
        loginAccount = authenticate;
        autoLogin = startLogin;
        Text = "ChatGPT 로그인 · 처음 사용하기";
        Font = new Font("맑은 고딕", 10);
        BackColor = Color.FromArgb(244, 246, 250);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(790, 690);
        MinimumSize = new Size(730, 690);
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 8 };
        Controls.Add(root);
        // Fixed heights for rows 0–6, then row 7 takes the rest; the row indices in the
        // Controls.Add calls below must match this order.
        foreach (var height in new[] { 48, 55, 68, 190, 54, 65, 68 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(new Label { Text = "이 PC에서 ChatGPT 연결하기", Font = new Font(Font.FontFamily, 18, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        root.Controls.Add(new Label { Text = "처음 한 번만 설치하고 로그인하면 돼요.\n이미 설치되어 있으면 바로 2번으로 이동해 주세요.", Dock = DockStyle.Fill }, 0, 1);
        accountState.Dock = DockStyle.Fill;
        accountState.AccessibleName = "ChatGPT 연결 상태";
        accountState.Text = "설치와 계정 상태를 확인하는 중…";
        root.Controls.Add(accountState, 0, 2);

        var installBox = new GroupBox { Text = "1. Codex 설치", Dock = DockStyle.Fill, Padding = new Padding(12) };
        var installLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        installLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        installLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        installLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        installBox.Controls.Add(installLayout);
        installLayout.Controls.Add(new Label { Text = "설치 명령 복사 → PowerShell 열기 → 붙여넣고 Enter\n설치창의 안내를 마친 뒤 아래 ‘설치·계정 다시 확인’을 눌러 주세요.", Dock = DockStyle.Fill }, 0, 0);
        var command = new TextBox { Text = "irm https://chatgpt.com/codex/install.ps1 | iex", ReadOnly = true, Dock = DockStyle.Fill, AccessibleName = "Codex 공식 설치 명령", Font = new Font("Consolas", 10) };
        installLayout.Controls.Add(command, 0, 1);
        var installActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        installActions.Controls.Add(Action("설치 명령 복사", delegate {
            // Same text as the read-only box above; both must be changed together.
            Clipboard.SetText("irm https://chatgpt.com/codex/install.ps1 | iex");
            accountState.Text = "복사했어요. PowerShell 창에 붙여넣고 Enter를 눌러 주세요.";
        }, 145));
        installActions.Controls.Add(Action("PowerShell 열기", delegate { CodexSetup.OpenPowerShell(); }, 155));
        installActions.Controls.Add(Action("공식 설치 안내", delegate { CodexSetup.OpenGuide("https://learn.chatgpt.com/docs/codex/cli"); }, 145));
        installLayout.Controls.Add(installActions, 0, 2);
        root.Controls.Add(installBox, 0, 3);

        location.Dock = DockStyle.Fill;
        location.Font = new Font(Font.FontFamily, 8);
        location.ForeColor = Color.DimGray;
        location.AutoEllipsis = true;
        location.AccessibleName = "찾은 Codex 경로";
        root.Controls.Add(location, 0, 4);

        var loginActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        login.Text = "2. ChatGPT 로그인";
        login.Width = 200;
        Style(login);
        login.BackColor = Color.FromArgb(39, 88, 206);
        login.ForeColor = Color.White;
        login.Click += async delegate { await Perform(true); };
        actions.Add(login);
        loginActions.Controls.Add(login);
        refresh.Text = "설치·계정 다시 확인";
        refresh.Width = 185;
        Style(refresh);
        refresh.Click += async delegate { await Perform(false); };
        actions.Add(refresh);
        loginActions.Controls.Add(refresh);
        // An async delegate passed as EventHandler returns at its first await, so Action's
        // try/catch cannot see later failures; this handler keeps its own try/catch for that
        // reason.
        loginActions.Controls.Add(Action("설치 파일 직접 선택", async delegate {
            try {
                using var dialog = new OpenFileDialog { Filter = "Codex 실행 파일 (codex.exe)|codex.exe", Title = "설치된 codex.exe 선택" };
                // A cancelled dialog leaves the saved location and the status untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                CodexSetup.SaveLocation(dialog.FileName);
                await Perform(false);
            } catch (Exception error) {
                accountState.Text = error.Message;
            }
        }, 185));
        root.Controls.Add(loginActions, 0, 5);

        root.Controls.Add(new Label { Text = "로그인 버튼을 누르면 공식 브라우저 인증 화면이 열려요.\n별도 API 키 없이 ChatGPT 계정의 Codex 사용 한도를 사용해요.\n비밀번호·인증 코드는 공식 화면에만 입력하세요.", Font = new Font(Font.FontFamily, 9), Dock = DockStyle.Fill }, 0, 6);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        done.Text = "닫기";
        done.Width = 160;
        Style(done);
        done.Click += delegate { Close(); };
        footer.Controls.Add(done);
        cancel.Text = "로그인 중단";
        cancel.Width = 135;
        Style(cancel);
        cancel.Enabled = false;
        // Cancel is enabled only while Perform runs; the outcome is reported by Perform's
        // OperationCanceledException branch.
        cancel.Click += delegate { if (work is not null) work.Cancel(); };
        footer.Controls.Add(cancel);
        root.Controls.Add(footer, 0, 7);
        // The first operation starts once the window is visible; the constructor flag chooses
        // login or a plain check.
        Shown += async delegate { await Perform(autoLogin); };
        FormClosing += delegate(object? sender, FormClosingEventArgs e) {
            if (work is not null) {
                // The close is refused and the work is cancelled; once work is null, Perform calls
                // Close again and this check passes.
                e.Cancel = true;
                closing = true;
                work.Cancel();
                accountState.Text = "로그인 작업을 종료하는 중…";
            }
        };
    }

    /// <summary>
    /// AccessibleName copies Text, so every caller sets Text before calling Style.
    /// </summary>
    static void Style(Button button) {
        button.Height = 36;
        button.Margin = new Padding(0, 3, 8, 3);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.White;
        button.AccessibleName = button.Text;
    }

    /// <summary>
    /// Wraps the handler so a synchronous exception becomes the status message instead of escaping
    /// the click event, and registers the button for disabling.
    /// </summary>
    Button Action(string text, EventHandler handler, int width) {
        var button = new Button { Text = text, Width = width };
        Style(button);
        button.Click += delegate(object? sender, EventArgs e) {
            try { handler(sender, e); }
            catch (Exception error) { accountState.Text = error.Message; }
        };
        actions.Add(button);
        return button;
    }

    async Task Perform(bool startLogin) {
        // A second trigger while busy returns at once without waiting or queuing.
        if (work is not null) return;
        LastStatus = null;
        work = new CancellationTokenSource();
        foreach (var control in actions) control.Enabled = false;
        cancel.Enabled = true;
        // Disabling done leaves only the window's own close, which FormClosing handles.
        done.Enabled = false;
        accountState.ForeColor = Color.FromArgb(24, 37, 62);
        accountState.Text = startLogin ? "브라우저에서 ChatGPT 로그인을 마쳐 주세요. 최대 5분 동안 기다릴게요." : "설치와 계정 상태를 확인하는 중…";
        try {
            var status = startLogin ? await loginAccount(work.Token) : await checkAccount(work.Token);
            LastStatus = status;
            // The form may have been disposed during the await; LastStatus is still kept but no
            // control is touched.
            if (IsDisposed) return;
            accountState.Text = status.Message;
            accountState.ForeColor = status.Ready ? Color.DarkGreen : Color.FromArgb(130, 70, 10);
            // An empty Executable means nothing was found, so the hint to pick codex.exe manually
            // replaces the path.
            location.Text = status.Executable == "" ? "설치 후 다시 확인해도 찾지 못하면 ‘설치 파일 직접 선택’을 사용해 주세요." : "찾은 Codex: " + status.Executable;
            done.Text = status.Ready ? "3. 글쓰기로 돌아가기" : "닫기";
        } catch (OperationCanceledException) {
            // The text colour stays the neutral one set at the start, not the success or warning
            // colour.
            accountState.Text = "로그인을 중단했어요. 다시 눌러 시작할 수 있어요.";
        } catch (Exception error) {
            accountState.Text = error.Message;
        } finally {
            work.Dispose();
            // Cleared before re-enabling, so IsWorking is false and the Close below is not refused
            // again by FormClosing.
            work = null;
            if (!IsDisposed) {
                foreach (var control in actions) control.Enabled = true;
                cancel.Enabled = false;
                done.Enabled = true;
                if (closing) Close();
            }
        }
    }
}
