// J24: Coupang links. The Partners API keys dialog and issuing (stand-in api-gateway.coupang.com),
// the panel's Aside route (stubs/aside, src/web/coupang-browser.js and the stand-in partners site,
// tests/data/coupang.json), then the rules both rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    /// <summary>
    /// Tests for link issuing: the key dialog and the API client, the panel's browser route through
    /// web messages, and the rules that accept or refuse an issued link.
    /// </summary>
    public class CoupangTests
    {
        /// <summary>
        /// Account is the id that the confirm delegate in Open accepts and that the browser check
        /// is expected to store.
        /// </summary>
        internal const string Access = "3f1c2a9e-7b4d-4e0a-9c51-2d8e6f0b7a13", Secret = "9a88df12ec23bc1013784c79733e1eb59df10202", Account = "AF4815162";
        internal const string Drawer = "https://www.coupang.com/vp/products/7412390184?itemId=19118837415&vendorItemId=86235120977";
        internal static readonly DiscordBotSettings Bot = new DiscordBotSettings { token = "MTQueueTestBot.DiscordToken_abcdefghijklmnop", guildId = "1272000000000000001", channelId = "1273000000000000001", botId = "1271000000000000001" };

        /// <summary>
        /// Writes a private instance field by reflection; a wrong name makes GetField return null,
        /// and then SetValue throws.
        /// </summary>
        internal static void Set(object o, string name, object value) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        internal static T Named<T>(Control c, string name) where T : Control => Ui.All(c).OfType<T>().First(x => x.Name == name);
        /// <summary>
        /// Returns true so a dialog step can end with a click in a single boolean expression.
        /// </summary>
        internal static bool Click(Control c, string button) { Named<Button>(c, button).PerformClick(); return true; }
        /// Calls step on every tick while a window of type T is shown, until it returns true (closes it after 90 s).
        internal static void OnDialog<T>(Func<T, bool> step) where T : Form
        {
            // The timer is only stopped and never disposed; it keeps ticking with no effect until
            // a window of type T is visible.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var end = DateTime.UtcNow.AddSeconds(90);
            timer.Tick += delegate
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                // step runs first on each tick; the timer stops once step returns true or the 90 s
                // deadline has passed, and the window is closed only in the second case.
                if (f != null && (step(f) || DateTime.UtcNow > end)) { timer.Stop(); if (DateTime.UtcNow > end) f.Close(); }
            };
            timer.Start();
        }
        /// The user signs in to ChatGPT (the AI tool writes the hashtags) and to the partners site in the Aside browser.
        internal static void SignIn()
        {
            // The AI tool is logged in first, because issuing also writes hashtags through it.
            CodexSetup.LoginAsync(CancellationToken.None).GetAwaiter().GetResult();
            string code = "var t=await openTab('https://partners.coupang.com/login');await t.fill('#email','writer@example.com');await t.fill('#password','partners-pass');await t.click('#loginButton');await closeTab(t);";
            // The browser script is quoted into a single argument to the repl command; the process
            // must end within 30 s with exit code 0.
            using (var p = Process.Start(new ProcessStartInfo(NaverGateway.AsidePath, "repl " + Logic.Quote(code)) { UseShellExecute = false }))
            { Assert.True(p.WaitForExit(30000)); Assert.Equal(0, p.ExitCode); }
        }
        /// A shown main form (classic screen) whose Discord queues are files of this test.
        internal static MainForm Open(out DiscordDispatcher main, out DiscordDispatcher blog)
        {
            // The account check passed in always reports SignedOut, so the form starts without
            // calling the AI tool.
            var form = new MainForm(ct => Task.FromResult(new AccountStatus { Kind = AccountKind.SignedOut }));
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Both dispatchers keep their queues in files in a fresh temporary folder and share
            // the same bot settings and clock.
            DiscordDispatcher d = new DiscordDispatcher(Path.Combine(dir, "d.json"), () => Bot, () => DateTimeOffset.UtcNow), b = new DiscordDispatcher(Path.Combine(dir, "b.json"), () => Bot, () => DateTimeOffset.UtcNow);
            Set(form, "discordFactory", (Func<DiscordDispatcher>)(() => d)); Set(form, "discordBlogFactory", (Func<DiscordDispatcher>)(() => b));
            // Replacing the browser account is always confirmed, while the found-account question
            // is accepted only for Account.
            Set(form, "coupangBrowserReplaceConfirm", (Func<bool>)(() => true)); Set(form, "discoveryAccountConfirm", (Func<string, bool>)(a => a == Account));
            form.Show();
            Ui.Pump(() => Ui.Field<CancellationTokenSource>(form, "work") == null);
            main = d; blog = b; return form;
        }
        static void Act(MainForm form, string action, params string[] pairs)
        {
            // The pairs are read as key and value in turn, so an odd count throws when the last
            // key has no value.
            var m = new Dictionary<string, object> { ["kind"] = "action", ["action"] = action };
            for (int i = 0; i < pairs.Length; i += 2) m[pairs[i]] = pairs[i + 1];
            // OnWebMessage is called by reflection and returns a Task, which is pumped for up to
            // 90 s.
            var task = (Task)Ui.Call(form, "OnWebMessage", m);
            // Any failure while waiting is rethrown with the action and the form's status text,
            // which usually explains the failure.
            try { Ui.Pump(() => task.IsCompleted, 90000); } catch { throw new Exception(action + ": " + Ui.Field<Label>(form, "status").Text); }
        }

        [Fact]
        public void KeysDialogTestsAndSavesEncryptedKeysThatIssueTheUsersOwnLink()
        {
            Ui.Run(() =>
            {
                using (var form = Open(out _, out _))
                {
                    bool tested = false;
                    OnDialog<CoupangApiSettingsForm>(d =>
                    {
                        // After the test click, each tick waits for the status to report the test
                        // link and then saves, which ends the step.
                        if (tested) return Named<Label>(d, "coupangApiStatus").Text.Contains("테스트 링크 발급을 확인했어요") && Click(d, "coupangApiSave");
                        // The secret is padded with spaces; because Load returns it exactly, the
                        // dialog must trim it before saving.
                        Named<TextBox>(d, "coupangAccessKey").Text = Access; Named<TextBox>(d, "coupangSecretKey").Text = " " + Secret + " ";
                        // The first pass clicks test, sets tested, and returns false, so the next
                        // ticks take the branch above.
                        return !(tested = Click(d, "coupangApiTest"));
                    });
                    // Opens the key dialog, which the timer set up above drives until it is saved.
                    Ui.Call(form, "ConfigureCoupangApi");
                    Assert.StartsWith("쿠팡파트너스 API 설정을 저장했어요", Ui.Field<Label>(form, "status").Text);
                }
            });
            // The saved file must not hold the secret as plain UTF-8 text, yet Load still gives
            // back the exact secret.
            Assert.DoesNotContain(Secret, Encoding.UTF8.GetString(File.ReadAllBytes(CoupangApiStore.FilePath)));
            Assert.Equal(Secret, CoupangApiStore.Load().SecretKey);
            // The query is reordered, an extra parameter is added, and there is a fragment; the
            // original address must still come back as Drawer.
            var link = CoupangPartnersApi.Issue("https://www.coupang.com/vp/products/7412390184?vendorItemId=86235120977&src=share&itemId=19118837415#review", CancellationToken.None).Result;
            Assert.Equal(Drawer, link.originalUrl);
            Assert.Matches("^https://link\\.coupang\\.com/a/[A-Za-z0-9_-]+$", link.shortUrl);
            // Opening the short link through the browser fetch has to end on the product address.
            Assert.Equal(Drawer, Logic.FetchWithBrowser(link.shortUrl, CancellationToken.None).Result.Source);
            // Issuing the same product again must return the same short link.
            Assert.Equal(link.shortUrl, CoupangPartnersApi.Issue(Drawer, CancellationToken.None).Result.shortUrl);
        }

        [Fact]
        public void PanelChecksTheAsideAccountAndComposesAQueuedDealWithTheIssuedLink()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Open(out _, out var blog))
                {
                    Act(form, "coupangBrowserOpen");
                    Act(form, "coupangBrowserCheck");
                    Assert.Equal(Account, CoupangBrowserStore.Load());
                    // The text before the address has to be ignored; the assertions below check
                    // that a link was issued and that the product, price, tags and queued blog job
                    // came with it.
                    Act(form, "coupangBrowserCreate", "originalUrl", "쿠팡 추천 https://www.coupang.com/vp/products/7412390184?itemId=19118837415&vendorItemId=86235120977");
                    string link = Ui.Field<TextBox>(form, "link").Text;
                    Assert.Matches("^https://link\\.coupang\\.com/a/", link);
                    Assert.Equal("유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트", Ui.Field<TextBox>(form, "product").Text);
                    Assert.Contains("11,900원", Ui.Field<TextBox>(form, "body").Text);
                    Assert.StartsWith("#", Ui.Field<TextBox>(form, "hashtags").Text);
                    // The blog queue has to hold exactly one job, and one of its parts must
                    // contain the issued link.
                    Assert.Contains(link, string.Join("\n", blog.Jobs.Single().parts));
                    Act(form, "coupangBrowserCopy");
                    Assert.Equal(link, Clipboard.GetText());

                    Act(form, "coupangBrowserCreate", "originalUrl", "https://www.coupang.com/vp/products/5511223344?itemId=14400112233&vendorItemId=80011223344");
                    Assert.StartsWith("쿠팡파트너스에서 링크 발급이 제한된 상품이에요.", Ui.Field<Label>(form, "status").Text);
                    // A refused product leaves the link issued earlier in the link box.
                    Assert.Equal(link, Ui.Field<TextBox>(form, "link").Text);
                }
            });
        }

        [Fact]
        public void ApiSignsDatePostAndPathWithTheSecretAndTakesOnlyACoupangLinkForTheSameAddress()
        {
            var keys = new CoupangApiSettings { AccessKey = "access-key-1234", SecretKey = "secret-key-1234" };
            // The fixed time 2024-01-02 03:04:05 UTC appears as signed-date 240102T030405Z, so the
            // signature is built from a known date.
            Assert.Equal("CEA algorithm=HmacSHA256, access-key=access-key-1234, signed-date=240102T030405Z, signature=17855f84a831613885eb1cd64685ec20e6a275ee229b35297bd7b76e2dacf12f",
                CoupangPartnersApi.Authorization(keys, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
            // Builds a response with a success code and one entry, so only the original and short
            // addresses vary between the cases below.
            string answer(string original, string link) => "{\"rCode\":\"0\",\"data\":[{\"originalUrl\":\"" + original + "\",\"shortenUrl\":\"" + link + "\"}]}";
            Assert.Equal("https://link.coupang.com/a/bcd123", CoupangPartnersApi.ReadResponse(answer(Drawer, "https://link.coupang.com/a/bcd123"), Drawer).shortUrl);
            // A short link on another host is refused even when the original address matches.
            Assert.Contains("쿠팡파트너스 링크가 아니에요", Assert.Throws<Exception>(() => CoupangPartnersApi.ReadResponse(answer(Drawer, "https://toss.shopping/_m/abc"), Drawer)).Message);
            // A matching short link is refused when the original product address differs from the
            // requested one.
            Assert.Contains("원본 상품 주소가 달라", Assert.Throws<Exception>(() => CoupangPartnersApi.ReadResponse(answer("https://www.coupang.com/vp/products/1", "https://link.coupang.com/a/bcd123"), Drawer)).Message);
        }

        [Fact]
        public void BrowserResultIsTakenOnlyForTheSameAccountProductAndACoupangShortLink()
        {
            Assert.True(CoupangBrowserPolicy.IsAccount("AF12345"));
            // "AF" followed by five digits passes, while four digits are refused.
            Assert.False(CoupangBrowserPolicy.IsAccount("AF1234"));
            Assert.True(CoupangBrowserPolicy.SameProduct("https://www.coupang.com/vp/products/7412390184", Drawer));
            // A host without "www" and a different vendorItemId make the addresses count as
            // different products.
            Assert.False(CoupangBrowserPolicy.SameProduct(Drawer, "https://coupang.com/vp/products/7412390184?itemId=19118837415&vendorItemId=1"));
            Assert.False(CoupangBrowserPolicy.SameProduct(Drawer, "https://www.coupang.com/vp/products/6621450932?itemId=19118837415&vendorItemId=86235120977"));
            // Every verified flag is set to true, so only the account, the short link and the
            // product decide the result of Check.
            CoupangBrowserResult issued(string account, string link) => new CoupangBrowserResult { kind = "issued", cleanupVerified = true, accountVerified = true, originalVerified = true, resultVerified = true,
                account = account, originalUrl = Drawer, shortUrl = link, sourceUrl = "https://partners.coupang.com/affiliate/ws/link-to-any-page" };
            // Passes by not throwing.
            CoupangBrowserPolicy.Check(issued(Account, "https://link.coupang.com/a/bcd123"), Account, Drawer, false);
            // A different account, a short link on another host, or another product each make
            // Check throw.
            Assert.Throws<Exception>(() => CoupangBrowserPolicy.Check(issued("AF2342342", "https://link.coupang.com/a/bcd123"), Account, Drawer, false));
            Assert.Throws<Exception>(() => CoupangBrowserPolicy.Check(issued(Account, "https://coupa.ng/bcd123"), Account, Drawer, false));
            Assert.Throws<Exception>(() => CoupangBrowserPolicy.Check(issued(Account, "https://link.coupang.com/a/bcd123"), Account, "https://www.coupang.com/vp/products/6621450932", false));
        }
    }
}
