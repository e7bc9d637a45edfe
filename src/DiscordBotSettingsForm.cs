/*
 * Collects a Discord bot token, server id and channel id, verifies them through an injectable
 * check, and saves what the check returns. The single connect handler locks the inputs, awaits the
 * check on the UI thread and closes the dialog with an OK result on success. A cancellation source
 * that form closing trips ends a pending check. Null delegates fall back to DiscordBotApi.Check
 * and DiscordSettingsStore.Save, and null initial settings fall back to the stored ones.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class DiscordBotSettingsForm : Form
    {
        private readonly TextBox token = new TextBox();
        private readonly TextBox guild = new TextBox();
        private readonly TextBox channel = new TextBox();
        private readonly Label status = new Label();
        /// <summary>
        /// Cancelled in FormClosing, so a check still running when the dialog closes stops and its
        /// cancellation is ignored.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        public bool WasSaved { get; private set; }

        /// <summary>
        /// All nulls select the real check, the real store and the stored settings.
        /// </summary>
        public DiscordBotSettingsForm() : this(null, null, null) { }

        public DiscordBotSettingsForm(DiscordBotSettings initial,
            Func<DiscordBotSettings, CancellationToken, Task<DiscordBotSettings>> check,
            Action<DiscordBotSettings> save)
        {
            check = check ?? DiscordBotApi.Check;
            save = save ?? DiscordSettingsStore.Save;
            Text = "핫딜알리미 · 디스코드 연결 설정"; ClientSize = new System.Drawing.Size(600, 510);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; Font = new System.Drawing.Font("맑은 고딕", 11);
            BackColor = System.Drawing.Color.White;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9 };
            // Nine absolute row heights, one per row; the 150-pixel row holds the multi-line
            // status text.
            foreach (int height in new[] { 42, 28, 36, 28, 36, 28, 36, 150, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "내 봇과 발송할 서버·채널을 연결해요", Dock = DockStyle.Fill, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) }, 0, 0);
            root.Controls.Add(new Label { Text = "봇 토큰 · Bot Token", Dock = DockStyle.Fill }, 0, 1);
            token.Name = "discordBotToken"; token.UseSystemPasswordChar = true; token.MaxLength = 256; token.Dock = DockStyle.Fill; root.Controls.Add(token, 0, 2);
            root.Controls.Add(new Label { Text = "서버 ID", Dock = DockStyle.Fill }, 0, 3);
            // Ids are capped at 22 characters, while the token allows 256.
            guild.Name = "discordGuildId"; guild.MaxLength = 22; guild.Dock = DockStyle.Fill; root.Controls.Add(guild, 0, 4);
            root.Controls.Add(new Label { Text = "게시 채널 ID", Dock = DockStyle.Fill }, 0, 5);
            channel.Name = "discordChannelId"; channel.MaxLength = 22; channel.Dock = DockStyle.Fill; root.Controls.Add(channel, 0, 6);
            status.Name = "discordSettingsStatus"; status.Dock = DockStyle.Fill; status.ForeColor = StudioTheme.Ink;
            status.Text = "Developer Portal → Bot → Reset Token에서 발급하세요.\n현재 Windows 사용자 계정에 암호화 저장하며 AI에 보내지 않아요.\n‘연결 확인·저장’은 봇과 채널을 조회하며 메시지를 보내지 않아요.\n메시지 발송 권한은 저장 후 ‘테스트 발송’으로 확인하세요.";
            root.Controls.Add(status, 0, 7);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var connect = new StudioButton { Name = "discordConnectSave", Text = "연결 확인 · 저장", Width = 185, Height = 40 };
            actions.Controls.Add(new StudioButton { Text = "닫기", Width = 90, Height = 40, DialogResult = DialogResult.Cancel });
            actions.Controls.Add(connect); root.Controls.Add(actions, 0, 8);
            connect.Click += async delegate
            {
                // Locks the button and all three fields so the request cannot be repeated and its
                // input cannot be edited mid-flight.
                connect.Enabled = false; token.Enabled = guild.Enabled = channel.Enabled = false;
                try
                {
                    DiscordBotSettings checkedValue = await check(new DiscordBotSettings
                    {
                        token = token.Text.Trim(),
                        guildId = guild.Text.Trim(),
                        channelId = channel.Text.Trim()
                    }, cancel.Token).ConfigureAwait(true);
                    // Stops if the dialog was closed during the await, before any save or control
                    // update.
                    if (IsDisposed || Disposing) return;
                    // Saves the value returned by check rather than the raw input, and only after
                    // check has succeeded.
                    save(checkedValue);
                    WasSaved = true;
                    status.Text = "연결 확인·저장 완료: " + checkedValue.botName + " → #" + checkedValue.channelName;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (!IsDisposed && !Disposing) status.Text = ex is HttpRequestException ? "디스코드에 연결하지 못했어요. 인터넷 연결을 확인하세요." : ex.Message; }
                finally { if (!IsDisposed && !Disposing) { connect.Enabled = token.Enabled = guild.Enabled = channel.Enabled = true; } }
            };
            try
            {
                // Loaded after the handler is attached; a throw here lands in the catch below.
                DiscordBotSettings value = initial ?? DiscordSettingsStore.Load();
                token.Text = value.token; guild.Text = value.guildId; channel.Text = value.channelId;
            }
            catch
            {
                // After a failed load, the id boxes get placeholder text while the token box stays
                // empty, so pressing connect without edits sends those placeholders to the check.
                guild.Text = "YOUR_DISCORD_GUILD_ID"; channel.Text = "YOUR_DISCORD_CHANNEL_ID";
                status.Text = "기존 연결 설정을 읽지 못했어요. 토큰과 ID를 다시 입력해 주세요.";
            }
            // Controls[0] is the close button that was added first, so Escape maps to its Cancel
            // result.
            FormClosing += delegate { cancel.Cancel(); }; CancelButton = actions.Controls[0] as IButtonControl;
        }
    }
}
