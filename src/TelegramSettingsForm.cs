/*
 * Collects a Telegram bot token and chat target, lets the user list the chats the bot can see,
 * then verifies the pair and saves the verified result. Both button handlers run asynchronously on
 * the UI thread. They share one cancellation source that form closing trips, and they lock all
 * inputs while a request is in flight. The constructor takes injectable check, save and find
 * delegates and falls back to TelegramApi and TelegramSettingsStore when they are null. Null
 * initial settings fall back to the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class TelegramSettingsForm : Form
    {
        private readonly TextBox token = new TextBox();
        private readonly TextBox chat = new TextBox();
        private readonly Label status = new Label();
        /// <summary>
        /// Shared by the find and connect requests and cancelled once in FormClosing, so a pending
        /// request ends and its OperationCanceledException is swallowed silently.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Set only after check and save have both succeeded, so callers can tell a saved
        /// connection from a plain close.
        /// </summary>
        public bool WasSaved { get; private set; }

        /// <summary>
        /// Passing all nulls selects the real API calls, the real store and the stored settings.
        /// </summary>
        public TelegramSettingsForm() : this(null, null, null, null) { }

        public TelegramSettingsForm(TelegramSettings initial, Func<TelegramSettings, CancellationToken, Task<TelegramSettings>> check, Action<TelegramSettings> save, Func<string, CancellationToken, Task<TelegramChatChoice[]>> find = null)
        {
            check = check ?? TelegramApi.Check;
            save = save ?? TelegramSettingsStore.Save;
            find = find ?? TelegramApi.FindChats;
            this.Text = "텔레그램 봇 연결";
            ClientSize = new System.Drawing.Size(650, 670);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new System.Drawing.Font("맑은 고딕", 11);
            BackColor = System.Drawing.Color.White;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
            // One absolute height per row, nine in all to match RowCount; the 310-pixel row holds
            // the long instructions shown in status.
            foreach (int height in new[] { 42, 28, 36, 28, 36, 44, 36, 310, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "봇과 발송할 대화방을 연결해요", Dock = DockStyle.Fill, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) }, 0, 0);
            root.Controls.Add(new Label { Text = "봇 토큰 · BotFather에서 발급", Dock = DockStyle.Fill }, 0, 1);
            token.Name = "telegramBotToken"; token.UseSystemPasswordChar = true; token.MaxLength = 160; token.Dock = DockStyle.Fill; root.Controls.Add(token, 0, 2);
            root.Controls.Add(new Label { Text = "대화방 ID 또는 공개 채널 @이름", Dock = DockStyle.Fill }, 0, 3);
            chat.Name = "telegramChatId"; chat.MaxLength = 32; chat.Dock = DockStyle.Fill; root.Controls.Add(chat, 0, 4);
            var discover = new StudioButton { Name = "telegramFindChats", Text = "참여한 대화방 찾기", Width = 190, Height = 40 };
            root.Controls.Add(discover, 0, 5);
            var choices = new ComboBox { Name = "telegramChats", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Choosing a listed chat copies its id into the text box; connect always reads the
            // text box, so a typed id works too.
            choices.SelectedIndexChanged += delegate { var c = choices.SelectedItem as TelegramChatChoice; if (c != null) chat.Text = c.id; };
            root.Controls.Add(choices, 0, 6);
            status.Name = "telegramSettingsStatus"; status.Dock = DockStyle.Fill; status.ForeColor = StudioTheme.Ink;
            status.Text = "1. 텔레그램 @BotFather에서 봇 토큰을 발급하세요.\n2. 채널은 봇을 관리자에 추가하고 메시지 게시 권한을 주세요. 그룹은 봇을 추가하고 메시지 발송 권한을 주세요.\n3. 봇과 개인 대화를 시작하거나 그룹에 /start를 보내고, 채널에는 글을 1개 올린 뒤 ‘대화방 찾기’를 누르세요. 찾은 목록에서 대상을 직접 선택하세요. 공개 채널은 @이름을 바로 입력할 수도 있습니다.\n대화방 찾기는 메시지 내용 없이 ID와 이름만 표시합니다. 다른 웹훅이 설정된 봇은 직접 ID를 입력하세요.\n연결 확인은 메시지를 보내지 않습니다. 토큰은 이 Windows 계정에 암호화 저장합니다.";
            root.Controls.Add(status, 0, 7);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var connect = new StudioButton { Name = "telegramConnectSave", Text = "연결 확인 · 저장", Width = 185, Height = 40 };
            actions.Controls.Add(new StudioButton { Text = "닫기", Width = 90, Height = 40, DialogResult = DialogResult.Cancel });
            actions.Controls.Add(connect);
            root.Controls.Add(actions, 0, 8);

            discover.Click += async delegate
            {
                // Disables every input so neither button can start a second request and the fields
                // cannot change while it runs.
                discover.Enabled = connect.Enabled = token.Enabled = chat.Enabled = choices.Enabled = false;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the control updates
                    // below require.
                    var chats = await find(token.Text.Trim(), cancel.Token).ConfigureAwait(true);
                    // The dialog may have closed during the await; returning here avoids touching
                    // disposed controls, and the finally block makes the same check.
                    if (IsDisposed || Disposing) return;
                    // Clearing first means a repeated search replaces the list instead of
                    // appending duplicates.
                    choices.Items.Clear();
                    choices.Items.AddRange(chats);
                    status.Text = chats.Length > 0 ? "대화방 " + chats.Length + "개를 찾았어요. 목록에서 발송 대상을 직접 선택한 뒤 연결 확인을 누르세요." : "대화방이 아직 보이지 않아요. 봇을 추가한 다음 메시지나 /start를 보내고 다시 찾거나 ID를 직접 입력하세요.";
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (!IsDisposed && !Disposing) status.Text = ex.Message; }
                finally { if (!IsDisposed && !Disposing) discover.Enabled = connect.Enabled = token.Enabled = chat.Enabled = choices.Enabled = true; }
            };
            connect.Click += async delegate
            {
                discover.Enabled = false;
                connect.Enabled = false; token.Enabled = false; chat.Enabled = false; choices.Enabled = false;
                try
                {
                    // The check receives trimmed input and returns the settings to keep, including
                    // the botName and chatName shown below.
                    TelegramSettings checkedValue = await check(new TelegramSettings
                    {
                        token = token.Text.Trim(),
                        chatId = chat.Text.Trim()
                    }, cancel.Token).ConfigureAwait(true);
                    if (IsDisposed || Disposing) return;
                    // Saving happens only after a successful check; if save throws, the general
                    // catch shows its message and WasSaved stays false.
                    save(checkedValue);
                    WasSaved = true;
                    status.Text = "연결 저장: @" + checkedValue.botName + " → " + checkedValue.chatName;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (!IsDisposed && !Disposing) status.Text = ex.Message; }
                finally
                {
                    if (!IsDisposed && !Disposing) { discover.Enabled = connect.Enabled = token.Enabled = chat.Enabled = choices.Enabled = true; }
                }
            };
            try
            {
                // Runs after the handlers are wired; if loading throws, both fields stay empty and
                // status shows a re-entry hint instead of the instructions.
                TelegramSettings value = initial ?? TelegramSettingsStore.Load();
                token.Text = value.token; chat.Text = value.chatId;
            }
            catch { status.Text = "저장된 연결 정보를 읽지 못했어요. 토큰과 대화방을 다시 입력하세요."; }
            FormClosing += delegate { cancel.Cancel(); };
            // The close button was added first to the right-to-left panel, so Controls[0] is that
            // button and Escape triggers its Cancel result.
            CancelButton = actions.Controls[0] as IButtonControl;
        }
    }
}
