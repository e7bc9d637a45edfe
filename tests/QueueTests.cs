// J26 Telegram, J27 Discord and J29 tray: the panels' jobs through the form against the stand-in
// server (tests/data/queues.json), then the dispatchers' rules with injected clocks and APIs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    public class QueueTests
    {
        const string TgToken = "7100000001:AAQueueTestBotSecretValue_0001", DcToken = "MTQueueTestBot.DiscordToken_abcdefghijklmnop";
        const string Guild = "1272000000000000001", Url = "https://link.coupang.com/a/queue01";
        /// <summary>
        /// Settings handed to dispatchers built directly in the tests, so no settings dialog or
        /// settings file is involved.
        /// </summary>
        static readonly TelegramSettings Bound = new TelegramSettings { token = TgToken, chatId = "-1007100000002", botId = "7100000001" };
        static readonly DiscordBotSettings Bot = new DiscordBotSettings { token = DcToken, guildId = Guild, channelId = "1273000000000000003", botId = "1271000000000000001" };
        /// <summary>
        /// Clock shared with every dispatcher through `() =&gt; now` lambdas. Assigning a later
        /// value is how each test moves time forward. xUnit builds a new instance per test, so each
        /// test starts from the current UTC time.
        /// </summary>
        DateTimeOffset now = DateTimeOffset.UtcNow;

        static string Temp(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
        /// <summary>
        /// Writes a private instance field found on the object's runtime type. It fails when no
        /// field has that name, so a renamed field breaks the test loudly.
        /// </summary>
        static void Set(object o, string name, object value) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        static T Named<T>(Control c, string name) where T : Control => Ui.All(c).OfType<T>().First(x => x.Name == name);
        /// <summary>
        /// Builds a draft in the same shape the panel produces. `linkReply` is derived from a draft
        /// that holds only the link, and `format` defaults to "short".
        /// </summary>
        static Draft Post(string body, string format = "short") => new Draft { link = Url, product = "수납 박스", format = format, body = body, linkReply = Logic.Reply(new Draft { link = Url }) };
        static List<Dictionary<string, object>> Stored(string host, string path)
        {
            // Reads back, as a JSON list, what the local server recorded for a host and path. The
            // tests compare this with the parts each job sent.
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(web.DownloadString(OutsideHosts.Origin + "/_/" + host + path));
        }
        /// Sends the page message "action" (or "field:value") to the form's router and waits for it.
        static void Act(MainForm form, string action, params string[] pairs)
        {
            // Only a colon after the first character makes a field message.
            int colon = action.IndexOf(':');
            var m = colon > 0 ? new Dictionary<string, object> { ["kind"] = "field", ["field"] = action.Substring(0, colon), ["value"] = action.Substring(colon + 1) }
                              : new Dictionary<string, object> { ["kind"] = "action", ["action"] = action };
            // Extra arguments are key, value pairs added to the message. An odd count would read
            // past the end of the array.
            for (int i = 0; i < pairs.Length; i += 2) m[pairs[i]] = pairs[i + 1];
            // The router is async and the test runs on the UI thread. Messages are pumped until
            // the task finishes instead of blocking, which would deadlock.
            var task = (Task)Ui.Call(form, "OnWebMessage", m);
            Ui.Pump(() => task.IsCompleted);
            // Rethrows any exception from the handler so the test fails on it.
            task.GetAwaiter().GetResult();
        }
        /// Drives the next modal dialog of type T from a timer that runs inside its message loop.
        static void OnDialog<T>(Action<T> drive) where T : Form
        {
            // `ShowDialog` blocks the caller, so the driver must be registered before the action
            // that opens the dialog. The timer then fires inside the modal loop every 100 ms until
            // a visible T appears.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Stops polling first so the driver runs only once per dialog.
                timer.Stop(); drive(f);
                // If the driver leaves the dialog open, it is closed after 20 seconds so the test
                // cannot hang forever.
                var guard = new System.Windows.Forms.Timer { Interval = 20000 };
                guard.Tick += delegate { guard.Stop(); if (!f.IsDisposed) f.Close(); };
                guard.Start();
            };
            timer.Start();
        }
        /// Starts the form as the program does (no sign-in check) and waits until it is idle.
        static MainForm Open(Func<string, CancellationToken, Task<ProductImage>> images = null)
        {
            // The account check always reports signed-out. Images default to the real downloader
            // unless a test passes its own.
            var form = new MainForm(ct => Task.FromResult(new AccountStatus { Kind = AccountKind.SignedOut }), _ => { }, images ?? ProductImages.DownloadAsync, null);
            form.EnableWebStudio(false, false, false);
            form.Show();
            // The form is treated as idle once it is visible and its `work` token source is
            // cleared.
            Ui.Pump(() => form.Visible && Ui.Field<CancellationTokenSource>(form, "work") == null);
            return form;
        }
        /// Queues two drafts through the panel (one at a time, one after the last), moves the clock
        /// past both and returns what the stand-in holds for the target.
        string[] QueueTwoAndSend(MainForm form, string panel, Func<Row[]> jobs, string host, string path)
        {
            Act(form, "link:" + Url); Act(form, "product:수납 박스"); Act(form, "linkReply:" + Logic.Reply(new Draft { link = Url }));
            Act(form, "body:글 하나");
            // The time is ten minutes ahead, written in UTC+9 to the minute. Dropping seconds can
            // pull it up to a minute earlier, but it stays in the future.
            string at = now.AddMinutes(10).ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-ddTHH:mm");
            // The first draft uses mode "at", so it is scheduled at that time. The "minutes" value
            // is passed but asserted only through the second draft.
            Act(form, panel + "Add", "at", at, "mode", "at", "minutes", "45");
            Act(form, "body:글 둘");
            Act(form, panel + "Add", "at", at, "mode", "interval", "minutes", "45");
            var queued = jobs();
            Assert.Equal(45, (queued[1].At - queued[0].At).TotalMinutes);
            // For each job, moves the clock 5 s past its time and pumps until it reads "sent".
            // `jobs()` is re-read on every pump because the dispatcher replaces its rows.
            foreach (int i in new[] { 0, 1 }) { now = queued[i].At.AddSeconds(5); Ui.Pump(() => jobs()[i].Status == "sent"); }
            // Telegram records keep the message in "text" and Discord records keep it in
            // "content".
            var texts = Stored(host, path).Select(x => (string)(x.ContainsKey("text") ? x["text"] : x["content"])).ToArray();
            // Only the last two records are compared, because other tests may have written earlier
            // ones. This holds because each short body yields a single part, in queue order.
            Assert.Equal(queued.SelectMany(j => j.Parts), texts.Skip(texts.Length - 2));
            return texts;
        }
        /// <summary>
        /// Common view of a job from either dispatcher, so `QueueTwoAndSend` serves both panels.
        /// `scheduledAt` is stored as a string and parsed here.
        /// </summary>
        sealed class Row { public DateTimeOffset At; public string Status; public string[] Parts; public Row(string at, string status, string[] parts) { At = DateTimeOffset.Parse(at); Status = status; Parts = parts; } }

        [Fact]
        public void TelegramPanelSavesSettingsQueuesTwoDraftsAndSendsThemInOrder()
        {
            Ui.Run(() =>
            {
                using (var form = Open())
                {
                    // Replaces the form's factory so its dispatcher uses a fresh queue file and
                    // the test clock. Settings are null here, so the form's saved settings must
                    // supply the bot.
                    Set(form, "telegramFactory", (Func<TelegramDispatcher>)(() => new TelegramDispatcher(Temp("telegram-queue.json"), null, () => now)));
                    OnDialog<TelegramSettingsForm>(dialog =>
                    {
                        Named<TextBox>(dialog, "telegramBotToken").Text = TgToken;
                        var chats = Named<ComboBox>(dialog, "telegramChats");
                        Named<Button>(dialog, "telegramFindChats").PerformClick();
                        var wait = new System.Windows.Forms.Timer { Interval = 100 };
                        // Polls until "Find chats" has filled the list, then picks the only
                        // supergroup. `Single` throws if there are none or several. Saving happens
                        // only after a chat is chosen.
                        wait.Tick += delegate { if (chats.Items.Count == 0) return; wait.Stop(); chats.SelectedItem = chats.Items.Cast<TelegramChatChoice>().Single(c => c.type == "supergroup"); Named<Button>(dialog, "telegramConnectSave").PerformClick(); };
                        wait.Start();
                    });
                    Act(form, "telegramOpen");
                    Act(form, "telegramSettings");
                    // Waits until the settings file exists and the form has cleared its
                    // dialog-open flag.
                    Ui.Pump(() => File.Exists(TelegramSettingsStore.FilePath) && !Ui.Field<bool>(form, "telegramSettingsOpen"));
                    var saved = TelegramSettingsStore.Load();
                    // The chat name is taken from the chosen chat, not typed by the user.
                    Assert.Equal(new[] { "-1007100000002", "7100000001", "공구 알림방" }, new[] { saved.chatId, saved.botId, saved.chatName });
                    // The token text must not appear in the file as plain UTF-8.
                    Assert.DoesNotContain(TgToken, Encoding.UTF8.GetString(File.ReadAllBytes(TelegramSettingsStore.FilePath)));
                    var engine = Ui.Field<TelegramDispatcher>(form, "telegram");
                    QueueTwoAndSend(form, "telegram", () => engine.Jobs.Select(j => new Row(j.scheduledAt, j.status, j.parts)).ToArray(), "api.telegram.org", "/_stand-in/messages?chat=-1007100000002");
                }
            });
        }

        [Fact]
        public void TelegramRestartMakesSendingUnknownAndOverdueMissed()
        {
            // The queue file and the crash copy live in different new folders.
            string file = Temp("q.json"), crash = Temp("crash.json");
            Directory.CreateDirectory(Path.GetDirectoryName(crash));
            // The send copies the queue file as a crash at that moment would leave it.
            using (var q = new TelegramDispatcher(file, () => Bound, () => now, (s, ct) => Task.FromResult(s), (s, text, ct) => { File.Copy(file, crash); return Task.FromResult("1"); }))
            {
                q.Add(Post("가"), now.AddMinutes(5), false, 60);
                q.Add(Post("나"), now.AddMinutes(20), false, 60);
                now = now.AddMinutes(5);
                // The injected send copies the queue file while the first job is mid-send, so the
                // copy shows the state a crash at that moment would leave on disk.
                q.Tick().Wait();
            }
            now = now.AddMinutes(30);
            // Thirty minutes later the copy is reopened with no send function, as a restart would
            // load it.
            using (var q = new TelegramDispatcher(crash, () => Bound, () => now))
            {
                // The job that was mid-send can't be known to have arrived, so it becomes
                // "unknown". The second, now past due, becomes "missed".
                Assert.Equal(new[] { "unknown", "missed" }, q.Jobs.Select(j => j.status));
                // Loading such a queue does not arm sending.
                Assert.False(q.Armed);
                // An unknown job cannot be cancelled.
                Assert.Throws<Exception>(() => q.Cancel(q.Jobs[0].id));
                // Rescheduling a missed job to a future time puts it back in the queue.
                q.Reschedule(q.Jobs[1].id, now.AddMinutes(10));
                Assert.Equal("queued", q.Jobs[1].status);
            }
        }

        [Fact]
        public void TelegramWaitsOutRateLimitAndMarksChangedEchoUnknown()
        {
            int calls = 0;
            // The first send throws a rate limit asking for 30 seconds, and later sends return id
            // "7".
            using (var q = new TelegramDispatcher(Temp("q.json"), () => Bound, () => now, (s, ct) => Task.FromResult(s),
                (s, text, ct) => ++calls == 1 ? throw new TelegramApiException("limit", true, 30) : Task.FromResult("7")))
            {
                q.Add(Post("다"), now.AddMinutes(1), false, 60);
                now = now.AddMinutes(1); q.Tick().Wait();
                Assert.Equal("queued", q.Jobs[0].status);
                // After the limit the job stays queued and the dispatcher stays armed.
                Assert.True(q.Armed);
                // 20 s after the limit is still inside the 30 s wait, so no second call is made.
                now = now.AddSeconds(20); q.Tick().Wait();
                Assert.Equal(1, calls);
                // At 31 s the wait is over and the retry sends.
                now = now.AddSeconds(11); q.Tick().Wait();
                Assert.Equal("sent", q.Jobs[0].status);
            }
            // Telegram keeps a text without its surrounding whitespace, so a part cut hard at 1900
            // characters right after a space comes back different.
            using (var q = new TelegramDispatcher(Temp("q.json"), () => Bound, () => now))
            {
                // The body is 1899 characters, a space, then 50 more. A hard cut at 1900 ends the
                // first part with that space.
                q.Add(Post(new string('가', 1899) + " " + new string('나', 50), "blog"), now.AddMinutes(1), false, 60);
                now = now.AddMinutes(1); q.Tick().Wait();
                // With no send function injected, the echoed text differs from the part, so the
                // job is marked "unknown".
                Assert.Equal("unknown", q.Jobs[0].status);
                // `nextPart` stays 0: the unconfirmed first part is not counted as sent, and the
                // queue disarms.
                Assert.Equal(0, q.Jobs[0].nextPart);
                Assert.False(q.Armed);
            }
        }

        /// <summary>
        /// Registers a driver that fills token, server and channel and saves. As with `OnDialog`,
        /// it must run before the action that opens the dialog.
        /// </summary>
        static void SaveDiscordDialog(string channel) => OnDialog<DiscordBotSettingsForm>(dialog =>
        {
            Named<TextBox>(dialog, "discordBotToken").Text = DcToken;
            Named<TextBox>(dialog, "discordGuildId").Text = Guild;
            Named<TextBox>(dialog, "discordChannelId").Text = channel;
            Named<Button>(dialog, "discordConnectSave").PerformClick();
        });

        [Fact]
        public void DiscordPanelSavesSettingsPlansAndSendsTwoDrafts()
        {
            Ui.Run(() =>
            {
                using (var form = Open())
                {
                    // Null settings again mean the form's saved Discord settings apply.
                    Set(form, "discordFactory", (Func<DiscordDispatcher>)(() => new DiscordDispatcher(Temp("discord-queue.json"), null, () => now)));
                    SaveDiscordDialog("1273000000000000001");
                    Act(form, "discordOpen", "profile", "main");
                    Act(form, "discordSettings");
                    Ui.Pump(() => File.Exists(DiscordSettingsStore.FilePath) && !Ui.Field<bool>(form, "discordSettingsOpen"));
                    // The channel name is looked up from the saved channel id, not entered.
                    Assert.Equal("핫딜", DiscordSettingsStore.Load().channelName);
                    var engine = Ui.Field<DiscordDispatcher>(form, "discord");
                    Act(form, "discordPlanSave", "minutes", "45", "at", "");
                    Assert.Equal(45, engine.IntervalMinutes);
                    QueueTwoAndSend(form, "discord", () => engine.Jobs.Select(j => new Row(j.scheduledAt, j.status, j.parts)).ToArray(), "discord.com", "/_stand-in/channels/1273000000000000001/messages");
                }
            });
        }

        static byte[] Png(System.Drawing.Color color)
        {
            using (var bitmap = new System.Drawing.Bitmap(6, 4)) using (var stream = new MemoryStream())
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png); return stream.ToArray();
            }
        }

        [Fact]
        public void DealPostRegistersInHashtagChannelAndIsSentWithItsImage()
        {
            byte[] png = Png(System.Drawing.Color.SteelBlue);
            Ui.Run(() =>
            {
                // Every image URL resolves to this PNG without any download.
                using (var form = Open((url, ct) => Task.FromResult(ProductImages.Inspect(png, url))))
                {
                    // This dispatcher reads the blog settings and builds its text with
                    // `DiscordText.WithHashtags`. The null arguments leave sending to its own
                    // defaults.
                    Set(form, "discordBlogFactory", (Func<DiscordDispatcher>)(() => new DiscordDispatcher(Temp("discord-blog-queue.json"), MainForm.BlogDiscordSettings, () => now, null, null, null, DiscordText.WithHashtags)));
                    SaveDiscordDialog("1273000000000000002");
                    Act(form, "discordOpen", "profile", "blog");
                    Act(form, "discordSettings");
                    // Waits until the blog settings hold the new channel, not the main profile's.
                    Ui.Pump(() => !Ui.Field<bool>(form, "discordSettingsOpen") && MainForm.BlogDiscordSettings().channelId == "1273000000000000002");
                    foreach (var f in new[] { "contentMode:deal", "link:" + Url, "product:수납 박스", "regularPrice:32000", "salePrice:24900", "hashtags:#수납 #정리" }) Act(form, f);
                    // The image address is set on the text box directly, not through a page
                    // message.
                    Ui.Field<TextBox>(form, "imageAddress").Text = "https://thumbnail.coupangcdn.com/queue/box.png";
                    // Generating a deal post queues exactly one job, which `Single` below asserts.
                    Act(form, "generate");
                    var engine = Ui.Field<DiscordDispatcher>(form, "discordBlog");
                    var job = engine.Jobs.Single();
                    now = DateTimeOffset.Parse(job.scheduledAt).AddSeconds(5);
                    Ui.Pump(() => engine.Jobs[0].status == "sent");
                    var stored = Stored("discord.com", "/_stand-in/channels/1273000000000000002/messages");
                    // Keeps only as many trailing records as the job has parts.
                    stored = stored.Skip(stored.Count - job.parts.Length).ToList();
                    Assert.Equal(job.parts, stored.Select(x => (string)x["content"]));
                    Assert.Contains("#수납", job.parts.Last());
                    // The attachment is on the first message. JavaScriptSerializer returns JSON
                    // arrays as `ArrayList`.
                    var image = (Dictionary<string, object>)((ArrayList)stored[0]["attachments"])[0];
                    Assert.Equal(new object[] { "product.png", png.Length }, new[] { image["filename"], image["size"] });
                }
            });
        }

        /// <summary>
        /// Echoes a post as if the bot wrote it in the configured channel, with the same content
        /// and nonce and a fixed id.
        /// </summary>
        static Task<DiscordSent> Posted(DiscordBotSettings s, string text, string nonce, CancellationToken ct) =>
            Task.FromResult(new DiscordSent { id = "1274000000000000001", channelId = s.channelId, authorId = s.botId, content = text, nonce = nonce });

        [Fact]
        public void DiscordReadBackMismatchIsUnverifiedAndStopsForSafety()
        {
            string file = Temp("d.json");
            // The read-back check always returns false, so every sent message fails verification.
            using (var q = new DiscordDispatcher(file, () => Bot, () => now, (s, ct) => Task.FromResult(s), Posted, (s, id, text, nonce, ct) => Task.FromResult(false)))
            {
                q.Add(Post("라"), now.AddMinutes(1), false, 60);
                now = now.AddMinutes(1); q.Tick().Wait();
                var job = q.Jobs[0];
                Assert.Equal("unverified", job.status);
                // The message id is kept even though the content could not be confirmed.
                Assert.Equal(new[] { "1274000000000000001" }, job.messageIds);
                // A failed read-back trips a safety stop and disarms. Scheduling and cancelling
                // then throw until it is cleared.
                Assert.True(q.SafetyStopped); Assert.False(q.Armed);
                Assert.Throws<Exception>(() => q.AutomaticAt());
                Assert.Throws<Exception>(() => q.Cancel(job.id));
            }
            // The stop is saved in the queue file and survives a restart. Only `Start` clears it
            // and re-arms.
            using (var q = new DiscordDispatcher(file, () => Bot, () => now))
            {
                Assert.True(q.SafetyStopped); Assert.False(q.Armed);
                q.Start();
                Assert.False(q.SafetyStopped); Assert.True(q.Armed);
            }
        }

        [Fact]
        public void DiscordRefusesImagesOver8MBAndStopsOnAChangedStoredImage()
        {
            string file = Temp("d.json");
            using (var q = new DiscordDispatcher(file, () => Bot, () => now, (s, ct) => Task.FromResult(s), Posted, (s, id, text, nonce, ct) => Task.FromResult(true)))
            {
                // A 9 MiB buffer is over the 8MB limit. The written header bytes let
                // `ProductImages.Inspect` accept it as an image.
                var big = new byte[9 * 1024 * 1024];
                Encoding.ASCII.GetBytes("RIFF").CopyTo(big, 0); BitConverter.GetBytes(big.Length - 8).CopyTo(big, 4);
                Encoding.ASCII.GetBytes("WEBPVP8X").CopyTo(big, 8); big[24] = 99; big[27] = 99;
                var error = Assert.Throws<Exception>(() => q.Add(Post("마"), now.AddMinutes(1), false, 60, ProductImages.Inspect(big, "https://img.example/big.webp")));
                Assert.Contains("8MB", error.Message);
                // A rejected image adds no job.
                Assert.Empty(q.Jobs);
                var job = q.Add(Post("바"), now.AddMinutes(1), false, 60, ProductImages.Inspect(Png(System.Drawing.Color.White), "https://img.example/a.png"));
                // The stored image is named after the job id, in a discord-media folder beside the
                // queue file.
                Assert.Equal(job.id + ".png", job.imageFile);
                // Overwrites the stored image with different bytes before the job is due.
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(file), "discord-media", job.imageFile), Png(System.Drawing.Color.Red));
                now = now.AddMinutes(1); q.Tick().Wait();
                // The change is caught before anything is posted: no message ids, the job fails,
                // and the queue stops.
                Assert.Equal("failed", q.Jobs[0].status);
                Assert.Empty(q.Jobs[0].messageIds);
                Assert.True(q.SafetyStopped);
            }
        }

        [Fact]
        public void DiscordTextSplitsAt1900PreferringLateParagraphBreaks()
        {
            // 1000 + 2 + 1500 = 2502 characters is over 1900. The split lands on the paragraph
            // break, which is dropped, giving 1000 and 1500.
            Assert.Equal(new[] { 1000, 1500 }, DiscordText.Split(new string('가', 1000) + "\n\n" + new string('나', 1500)).Select(p => p.Length));
            // A break at 500 is too early, so the text is cut hard at 1900. The rest is 2102 −
            // 1900 = 202.
            Assert.Equal(new[] { 1900, 202 }, DiscordText.Split(new string('가', 500) + "\n\n" + new string('나', 1600)).Select(p => p.Length));
            // The emoji's surrogate pair spans 1899–1900. Cutting at 1900 would split it, so the
            // first part ends at 1899.
            var emoji = DiscordText.Split(new string('다', 1899) + "😀" + new string('라', 10));
            Assert.Equal(1899, emoji[0].Length); Assert.StartsWith("😀", emoji[1]);
            var d = Post(new string('사', 1000), "blog"); d.title = "제목";
            // The title leads, followed by a blank line. A 1000-character body fits in one part.
            Assert.StartsWith("제목\n\n사", DiscordText.FromDraft(d).Single());
        }

        [Fact]
        public void CloseHidesToTrayAndTheTrayMenuOpensPausesAndExits()
        {
            Ui.Run(() =>
            {
                // No `using` here: the tray's Exit item disposes the form.
                var form = Open();
                Set(form, "telegramFactory", (Func<TelegramDispatcher>)(() => new TelegramDispatcher(Temp("t.json"), () => Bound, () => now)));
                Set(form, "discordFactory", (Func<DiscordDispatcher>)(() => new DiscordDispatcher(Temp("d.json"), () => Bot, () => now)));
                Set(form, "discordBlogFactory", (Func<DiscordDispatcher>)(() => new DiscordDispatcher(Temp("b.json"), () => Bot, () => now)));
                // Closing hides the form to the tray instead of disposing it.
                form.Close();
                Assert.False(form.IsDisposed); Assert.False(form.Visible);
                var menu = Ui.Field<ContextMenuStrip>(form, "trayMenu");
                menu.Items["trayOpen"].PerformClick();
                Assert.True(form.Visible);
                // The Ensure methods build the dispatchers from the replaced factories, and
                // `Start` arms each one.
                var telegram = (TelegramDispatcher)Ui.Call(form, "EnsureTelegram"); telegram.Start();
                var discord = (DiscordDispatcher)Ui.Call(form, "EnsureDiscord"); discord.Start();
                var blog = (DiscordDispatcher)Ui.Call(form, "EnsureBlogDiscord"); blog.Start();
                // After all three pause items are clicked, no dispatcher is left armed.
                foreach (var name in new[] { "trayPause", "telegramTrayPause", "naverTrayPause" }) menu.Items[name].PerformClick();
                Assert.False(telegram.Armed || discord.Armed || blog.Armed);
                // Exit really closes the form, and the pump waits until it is disposed.
                menu.Items["trayExit"].PerformClick();
                Ui.Pump(() => form.IsDisposed);
            });
        }
    }
}
