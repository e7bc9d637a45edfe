// J23: Toss share links through the page's router and the stand-in Toss hosts (tests/data/toss.json):
// keys dialog, best sellers and categories, link issue, copy, import, the deal post, the ranking
// window; then the rules of tokens, per-account caches, refused items and short links.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ThreadsWriter.Tests
{
    /// <summary>
    /// Each test first writes API keys through TossApiSettingsStore, and the form reads that store,
    /// so a test that switches keys mid-way also changes what later calls in the same test use.
    /// </summary>
    public class TossTests
    {
        /// <summary>
        /// The publisher id is lowercase here, but
        /// IssuedLinkMustBeTossShortLinkForTheItemAndPublisher sends it upper-cased and still
        /// expects success, so that comparison must ignore case.
        /// </summary>
        const string Publisher = "6f1c2d3e-4a5b-4c6d-8e9f-0a1b2c3d4e5f";

        /// <summary>
        /// The default pair is the account that ends up with both the sharelink:read and
        /// sharelink:write scopes, while the toss-read pair gets only sharelink:read, as
        /// TokenIsReusedAndAskedAgainForWriteScope shows.
        /// </summary>
        static void Keys(string access = "toss-test-access", string secret = "toss-test-secret") =>
            TossApiSettingsStore.Save(new TossApiSettings { AccessKey = access, SecretKey = secret, PublisherId = Publisher });

        /// <summary>
        /// Route builds the message the page would send. The pairs are read two at a time as key
        /// and value, so ("cursor", "") becomes m["cursor"] = "", and an odd count throws on
        /// pairs[i + 1].
        /// </summary>
        static void Route(MainForm form, string action, params string[] pairs)
        {
            var m = new Dictionary<string, object> { { "kind", "action" }, { "action", action } };
            for (int i = 0; i < pairs.Length; i += 2) m[pairs[i]] = pairs[i + 1];
            // OnWebMessage returns a Task. Pumping until it completes lets its continuations run
            // on this UI thread, and GetResult then rethrows the original exception unwrapped, so
            // tests can compare its Message directly.
            var task = (Task)Ui.Call(form, "OnWebMessage", m);
            Ui.Pump(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        static void WithForm(Action<MainForm> body) => Ui.Run(() =>
        {
            // Reading Handle creates the window handle before body runs, and the using block
            // disposes the form afterwards.
            using (var form = new MainForm()) { Assert.NotEqual(IntPtr.Zero, form.Handle); body(form); } // not shown: no account check
        });

        /// Runs act while a timer drives the modal window of type T that act opens.
        static void Drive<T>(Action act, Func<T, bool> step) where T : Form
        {
            // seen holds the last status text or step exception message, and it becomes the
            // failure text of the final assert.
            bool done = false; var end = DateTime.UtcNow.AddSeconds(20); string seen = "";
            // This WinForms timer ticks on the UI thread even while act sits inside the modal
            // dialog's own message loop, which is how step can reach the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Once step has returned true, later ticks do nothing, so step never runs twice
                // after finishing.
                var w = Application.OpenForms.OfType<T>().FirstOrDefault(); if (w == null || done) return;
                // An exception from step is kept as seen instead of escaping the tick, and the
                // next tick tries again.
                try { seen = Status(w); done = step(w); } catch (Exception e) { seen = e.Message; }
                // After 20 seconds without success, the dialog is closed so that act can return
                // and the test can fail with seen.
                if (!done && DateTime.UtcNow > end) w.Close();
            };
            timer.Start(); act();
            // After act returns, messages are pumped until done is true and no T window is open,
            // for up to 30 seconds in total.
            while (!(done && !Application.OpenForms.OfType<T>().Any()) && DateTime.UtcNow < end.AddSeconds(10)) { Application.DoEvents(); Thread.Sleep(20); }
            timer.Dispose(); Assert.True(done, seen);
        }

        static string Status(Form f) => Ui.Field<Label>(f, "status").Text;
        static Dictionary<string, TossPopularItem> Items(MainForm f) => Ui.Field<Dictionary<string, TossPopularItem>>(f, "tossItems");
        static Dictionary<string, TossIssuedLink> Links(MainForm f) => Ui.Field<Dictionary<string, TossIssuedLink>>(f, "tossLinks");

        [Fact]
        public void KeysDialogFromPageTestsAndSavesEncrypted() => WithForm(form =>
        {
            // Deleting the settings file first makes the save below the only source of what Load
            // returns.
            File.Delete(TossApiSettingsStore.FilePath);
            // state 0 tests with a wrong secret, state 1 waits for the HTTP 401 status and retries
            // with the right secret, and state 2 waits for the success status and saves.
            int state = 0;
            Drive<TossApiSettingsForm>(() => Route(form, "tossApiSettings"), d =>
            {
                TextBox access = Ui.Field<TextBox>(d, "access"), secret = Ui.Field<TextBox>(d, "secret");
                if (state == 0) { access.Text = "toss-test-access"; secret.Text = "wrong"; Ui.Field<TextBox>(d, "publisher").Text = Publisher; Ui.Field<Button>(d, "test").PerformClick(); state = 1; }
                else if (state == 1 && Status(d).Contains("HTTP 401")) { Assert.Equal("토스 인증 토큰 발급 실패 (HTTP 401). API 키와 계정 승인 상태를 확인해 주세요.", Status(d)); secret.Text = "toss-test-secret"; Ui.Field<Button>(d, "test").PerformClick(); state = 2; }
                else if (state == 2 && Status(d).StartsWith("토스 쉐어링크 API 연결 성공")) { Ui.Field<Button>(d, "save").PerformClick(); return true; }
                // Returning false keeps the timer polling while a test request is still running.
                return false;
            });
            Assert.StartsWith("토스 API 설정을 저장했어요", Status(form));
            var saved = TossApiSettingsStore.Load();
            Assert.Equal(new[] { "toss-test-access", "toss-test-secret", Publisher }, new[] { saved.AccessKey, saved.SecretKey, saved.PublisherId });
            // The saved settings must carry a non-empty access token, while the raw secret must
            // not appear anywhere in the file text.
            Assert.NotEqual("", saved.AccessToken);
            Assert.DoesNotContain("toss-test-secret", File.ReadAllText(TossApiSettingsStore.FilePath));
        });

        [Fact]
        public void BestSellersPageNextPageAndCategoryRanking() => WithForm(form =>
        {
            Keys();
            // An empty cursor asks for the first page.
            Route(form, "tossPopular", "cursor", "");
            Assert.Equal(new[] { "500101", "500102", "500103", "500104" }, Items(form).Keys);
            Assert.Equal("18%", Items(form)["500101"].discount);
            // The next cursor comes straight from the API rather than from the form, so it assumes
            // the API gives the same first page the form just loaded.
            string next = TossShareLinkApi.Popular("", CancellationToken.None).Result.nextCursor;
            Route(form, "tossPopular", "cursor", next);
            // Four first-page items plus two from the next page make 6, so a request with a cursor
            // adds to the list instead of replacing it.
            Assert.Equal(6, Items(form).Count);
            Assert.True(Items(form)["500106"].soldOut);
            Route(form, "tossCategories");
            Assert.Equal("토스 카테고리를 불러왔어요.", Status(form));
            Assert.Contains(TossShareLinkApi.Categories(CancellationToken.None).Result, c => c.id == "210" && c.name == "생활 > 수납");
            Route(form, "tossCategory", "category", "100", "cursor", "");
            // The category request leaves exactly four ids, with 500102 gone and 500106 present,
            // so a first category page replaces the six best-seller items.
            Assert.Equal(new[] { "500101", "500103", "500104", "500106" }, Items(form).Keys);
        });

        [Fact]
        public void IssueCopyAndImportAnItem() => WithForm(form =>
        {
            Keys();
            Route(form, "tossPopular", "cursor", "");
            // The issued link is stored in tossLinks under the item id, and the URL must be a
            // toss.shopping short path.
            Route(form, "tossIssue", "itemId", "500102", "name", "서랍 칸막이 정리함 12개");
            string url = Links(form)["500102"].url;
            Assert.Matches("^https://toss.shopping/_m/[A-Za-z0-9]+$", url);
            Route(form, "tossCopy", "itemId", "500102");
            // Clipboard calls need an STA thread, which the Ui runner thread is.
            Assert.Equal(url, Clipboard.GetText());
            Route(form, "tossImport", "itemId", "500102");
            Assert.Equal(url, Ui.Field<TextBox>(form, "link").Text);
            Assert.Equal("서랍 칸막이 정리함 12개", Ui.Field<TextBox>(form, "product").Text);
            // The sale price is expected as a comma-grouped amount followed by the currency word,
            // as shown.
            Assert.Equal("9,900원", Ui.Field<TextBox>(form, "salePrice").Text);
        });

        [Fact]
        public void DealPostFromAnItemWithImageAndQueuedSend() => WithForm(form =>
        {
            Keys();
            var bot = new DiscordBotSettings { token = "toss-test-bot-token-0123456789", guildId = "1234567890123456", channelId = "2234567890123456", botId = "3234567890123456" };
            string queue = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "discord-queue.json");
            // Replacing the private discordFactory makes the form's dispatcher use these bot
            // settings and a queue file in a fresh GUID folder, so Jobs holds only this test's
            // send.
            typeof(MainForm).GetField("discordFactory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(form, (Func<DiscordDispatcher>)(() => new DiscordDispatcher(queue, () => bot)));
            Route(form, "tossPopular", "cursor", "");
            Route(form, "tossDeal", "itemId", "500101");
            Assert.StartsWith("간단 상품 게시글을 만들었어요. 디스코드 이미지 포함 예약:", Status(form));
            Assert.Equal(Links(form)["500101"].url, Ui.Field<TextBox>(form, "link").Text);
            Assert.Equal("곱창김 김자반 볶음 50g 6봉", Ui.Field<TextBox>(form, "product").Text);
            Assert.Contains("12,900원", Ui.Field<TextBox>(form, "body").Text);
            Assert.Contains("김자반", Ui.Field<TextBox>(form, "facts").Text); // from the product page the link leads to
            var job = Assert.Single(Ui.Field<DiscordDispatcher>(form, "discord").Jobs);
            Assert.Equal("https://shopping.toss.im/image/100101.png", job.imageSource);
            // The same product's detail without a status still gives the post.
            CoupangTests.Set(form, "tossReplaceConfirm", (Func<bool>)(() => true));
            // The wrapped fetch still loads the real page through the browser but clears
            // CommerceStatus, so the deal has to go on from the rest of the page data.
            CoupangTests.Set(form, "productFetch", (Func<string, CancellationToken, Task<ProductInfo>>)(async (u, ct) => { var p = await Logic.FetchWithBrowser(u, ct); p.CommerceStatus = null; return p; }));
            Route(form, "tossDeal", "itemId", "500102");
            Assert.StartsWith("간단 상품 게시글을 만들었어요.", Status(form));
        });

        [Fact]
        public void RankingWindowPagesAndImportsThePickedItem() => WithForm(form =>
        {
            Keys();
            // more makes sure the next-page button is clicked only once, when the first four items
            // have arrived.
            bool more = false;
            Drive<TossRankingBrowserForm>(() => Route(form, "tossRankingSite"), w =>
            {
                var list = Ui.Field<ListBox>(w, "list");
                if (!more && list.Items.Count == 4) { Ui.Field<Button>(w, "more").PerformClick(); more = true; }
                if (list.Items.Count < 6) return false;
                // Index 4 is the fifth row, the first item of the second page, which the asserts
                // below expect to be 500105.
                list.SelectedIndex = 4; Ui.Field<Button>(w, "choose").PerformClick(); return true;
            });
            // The import completes after the ranking window has closed, so the product text is
            // pumped for rather than read at once.
            Ui.Pump(() => Ui.Field<TextBox>(form, "product").Text == "압축 수납팩 10매");
            Assert.Equal(Links(form)["500105"].url, Ui.Field<TextBox>(form, "link").Text);
        });

        [Fact]
        public void TokenIsReusedAndAskedAgainForWriteScope()
        {
            Keys("toss-read-access", "toss-read-secret");
            // Task.Run followed by Wait runs each API call on the thread pool and blocks until it
            // ends; this test uses no form.
            Task.Run(() => TossShareLinkApi.CategoryPopular("200", "", CancellationToken.None)).Wait();
            var read = TossApiSettingsStore.Load();
            Assert.Equal("sharelink:read", read.TokenScope);
            Task.Run(() => TossShareLinkApi.CategoryPopular("210", "", CancellationToken.None)).Wait();
            // A second read call with the same keys must reuse the stored token rather than ask
            // for a new one.
            Assert.Equal(read.AccessToken, TossApiSettingsStore.Load().AccessToken);
            // GetAwaiter().GetResult() rethrows the API's own exception, where Wait would wrap it
            // in an AggregateException, so the message can be compared.
            var e = Assert.ThrowsAny<Exception>(() => Task.Run(() => TossShareLinkApi.Issue("500101", CancellationToken.None)).GetAwaiter().GetResult());
            Assert.Equal("링크 발급에 필요한 sharelink:write 권한이 없어요. 토스 API 승인을 확인해 주세요.", e.Message);
            Keys();
            Task.Run(() => TossShareLinkApi.CategoryPopular("200", "", CancellationToken.None)).Wait();
            // before is taken after a read-only call under the new keys, so the change after Issue
            // shows that a new token was requested for the write scope.
            string before = TossApiSettingsStore.Load().AccessToken;
            Task.Run(() => TossShareLinkApi.Issue("500104", CancellationToken.None)).Wait();
            var write = TossApiSettingsStore.Load();
            Assert.NotEqual(before, write.AccessToken);
            Assert.Equal("sharelink:read sharelink:write", write.TokenScope);
        }

        [Fact]
        public void ListsAndLinksBelongToOneAccount() => WithForm(form =>
        {
            Keys();
            Route(form, "tossPopular", "cursor", "");
            var first = Items(form)["500101"];
            Route(form, "tossIssue", "itemId", "500103", "name", "무가당 그릭요거트 450g 4개");
            Route(form, "tossPopular", "cursor", "");
            // Another first-page load under the same account must give back the very same item
            // object, which shows the list is cached per account.
            Assert.Same(first, Items(form)["500101"]);
            Keys("toss-read-access", "toss-read-secret");
            Route(form, "tossPopular", "cursor", "");
            // After switching keys, the item is a new object, so the old account's cache is not
            // reused.
            Assert.NotSame(first, Items(form)["500101"]);
            // The link for 500103 was issued under the previous account, so copying it must fail
            // and every stored link is expected to be dropped.
            var e = Assert.ThrowsAny<Exception>(() => Route(form, "tossCopy", "itemId", "500103"));
            Assert.Equal("토스 API 계정이 바뀌었어요. 현재 계정으로 내 링크를 다시 발급해 주세요.", e.Message);
            Assert.Empty(Links(form));
        });

        [Fact]
        public void SoldOutOrMismatchedItemsAreRefused() => WithForm(form =>
        {
            Keys();
            // The first page of category 120 is expected to hold the sold-out 500106 and also
            // 500104.
            Route(form, "tossCategory", "category", "120", "cursor", "");
            // A deal on a sold-out item throws before anything is issued, while tossIssue below
            // does not throw and reports the refusal in the status label instead.
            var e = Assert.ThrowsAny<Exception>(() => Route(form, "tossDeal", "itemId", "500106"));
            Assert.Equal("목록에서 판매 중인 상품을 선택해 주세요.", e.Message);
            Route(form, "tossIssue", "itemId", "500106", "name", "버터 쿠키 선물세트 1kg");
            Assert.Equal("선택 상품 확인 실패: 선택한 상품이 품절이라 자동 작성을 중단했어요.", Status(form));
            Route(form, "tossIssue", "itemId", "500104", "name", "견과 한줌 25g 60봉");
            Assert.Equal("선택 상품 확인 실패: 토스 원본과 정확히 일치하는 상품 옵션을 하나로 확인하지 못했어요. 상품을 다시 선택해 주세요.", Status(form));
            // Neither refused issue may leave a link behind.
            Assert.Empty(Links(form));
            // The API call itself also refuses 500106, without going through the form.
            e = Assert.ThrowsAny<Exception>(() => Task.Run(() => TossShareLinkApi.Issue("500106", CancellationToken.None)).GetAwaiter().GetResult());
            Assert.StartsWith("이 상품의 링크 발급이 거절됐어요.", e.Message);
        });

        [Fact]
        public void IssuedLinkMustBeTossShortLinkForTheItemAndPublisher()
        {
            // read wraps shortUrl in a success body for item 500101 with the publisher id
            // upper-cased, then checks it against the requested item id and Publisher.
            Func<string, string, TossIssuedLink> read = (shortUrl, item) => TossShareLinkApi.ReadIssued(
                "{\"resultType\":\"SUCCESS\",\"success\":{\"tacaItemId\":500101,\"publisherId\":\"" + Publisher.ToUpperInvariant() + "\",\"shortUrl\":\"" + shortUrl + "\"}}", item, Publisher);
            Assert.Equal("https://toss.shopping/_m/abc123", read("https://toss.shopping/_m/abc123", "500101").url);
            foreach (string other in new[] { "https://link.coupang.com/a/abc123", "https://toss.shopping/t/100101/" })
                Assert.Equal("발급 응답에서 토스 단축 추적 링크를 확인하지 못했어요.", Assert.ThrowsAny<Exception>(() => read(other, "500101")).Message);
            // The body names item 500101, so asking for 500102 with an otherwise valid short link
            // must be refused.
            Assert.Equal("발급 응답의 상품 또는 회원 연동 ID가 달라 링크를 적용하지 않았어요.", Assert.ThrowsAny<Exception>(() => read("https://toss.shopping/_m/abc123", "500102")).Message);
        }
    }
}
