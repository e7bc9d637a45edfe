// J25: the Fallcent and hotdeal windows in the WebView2 stand-in's play mode, on the stand-in deal
// sites and their redirect hosts (tests/data/deals.json), with the Partners API, the Aside route and
// the Discord queues behind them; then the address, redirect and selection rules.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;
using static ThreadsWriter.Tests.CoupangTests;

namespace ThreadsWriter.Tests
{
    public class DealTests : IDisposable
    {
        const string Play = "THREADS_WRITER_WEBVIEW_PLAY";
        public DealTests()
        {
            string play = Path.Combine(Path.GetTempPath(), "deals-play.json");
            File.WriteAllText(play, "{\"steps\":[]}");
            Environment.SetEnvironmentVariable(Play, play);
        }
        public void Dispose() => Environment.SetEnvironmentVariable(Play, null);

        static async Task Until(Func<bool> condition, int seconds = 60)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
                if (DateTime.UtcNow > end) throw new TimeoutException("window did not get there in time");
        }
        static string[][] Links(FallcentBrowserForm w) => (string[][])Ui.Call(w.Browser.CoreWebView2, "get_Links");
        /// The user clicks the page's link whose text contains the words.
        static void Follow(FallcentBrowserForm w, string words)
        {
            var link = Links(w).First(l => l[1] != "" && l[0].Contains(words));
            Ui.Call(w.Browser.CoreWebView2, "Follow", link[1], link[2]);
        }
        /// Runs the page's opener (the window is modal) while the steps drive the window from inside its message loop.
        static void Window(MainForm form, string opener, Func<FallcentBrowserForm, Task> steps)
        {
            Exception error = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += async delegate
            {
                var w = Application.OpenForms.OfType<FallcentBrowserForm>().FirstOrDefault(x => x.Visible);
                if (w == null) return;
                timer.Stop();
                try { await Until(() => w.Ready && Links(w).Length > 0); await steps(w); }
                catch (Exception e) { error = e; w.Close(); }
            };
            timer.Start();
            Ui.Call(form, opener);
            Ui.Pump(() => !Ui.Field<bool>(form, "fallcentBrowserOpen"), 120000);
            timer.Dispose();
            if (error != null) throw new Exception(error.Message, error);
        }

        [Fact]
        public void FallcentPickGetsTheOwnLinkThroughTheRedirectsAndTheApiAndImportsIt()
        {
            CoupangApiStore.Save(new CoupangApiSettings { AccessKey = Access, SecretKey = Secret });
            Ui.Run(() =>
            {
                using (var form = Open(out _, out _))
                {
                    Window(form, "OpenFallcentBrowser", async w =>
                    {
                        Follow(w, "서랍 칸막이");
                        await Until(() => w.Selection != null);
                        Click(w, "discoveryIssue");
                        await Until(() => Named<CheckBox>(w, "fallcentConfirmed").Enabled);
                        Named<CheckBox>(w, "fallcentConfirmed").Checked = true;
                        Click(w, "fallcentImport");
                    });
                    Assert.Equal(CoupangPartnersApi.Issue(Drawer, CancellationToken.None).Result.shortUrl, Ui.Field<TextBox>(form, "link").Text);
                    Assert.Equal("유용몰 서랍 칸막이 파티션 길이조절, 12개, 화이트", Ui.Field<TextBox>(form, "product").Text);
                    Assert.StartsWith("폴센트에서 선택한 상품을", Ui.Field<Label>(form, "status").Text);
                }
            });
        }

        [Fact]
        public void HotdealAutomaticPickLandsADealInTheEditorAndBothQueues()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Open(out var main, out var blog))
                {
                    Window(form, "OpenHotdealBrowser", async w =>
                    {
                        Named<CheckBox>(w, "discoveryAutomatic").Checked = true;
                        Follow(w, "다우니");
                    });
                    string link = Ui.Field<TextBox>(form, "link").Text;
                    Assert.Matches("^https://link\\.coupang\\.com/a/", link);
                    Assert.StartsWith("핫딜집 선택 상품으로 내 쿠팡 링크와 상품정보로", Ui.Field<Label>(form, "status").Text);
                    Assert.Contains(link, string.Join("\n", main.Jobs.Single().parts));
                    Assert.Contains(link, string.Join("\n", blog.Jobs.Single().parts));
                }
            });
        }

        [Fact]
        public void BatchStartedFromTheWindowEndsAtTheOfficialInstallRefusal()
        {
            Ui.Run(() =>
            {
                using (var form = Open(out var main, out var blog))
                {
                    DiscoveryBatchItem[] items = null;
                    Window(form, "OpenFallcentBrowser", async w =>
                    {
                        OnDialog<DiscoveryPickForm>(p =>
                        {
                            var list = Named<CheckedListBox>(p, "discoveryChoices");
                            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
                            return Click(p, "discoveryChoicesAdd");
                        });
                        Click(w, "discoveryBatchPick");
                        await Until(() => w.BatchItems.Any());
                        Click(w, "discoveryBatchRun");
                        await Until(() => !w.BatchRunning);
                        items = w.BatchItems.ToArray();
                        w.Close();
                    });
                    Assert.StartsWith("일괄 처리 중지: 정식 설치 앱에서만 자동 예약할 수 있어요.", Ui.Field<Label>(form, "status").Text);
                    Assert.All(items, i => Assert.Equal("pending", i.status));
                    Assert.Empty(main.Jobs); Assert.Empty(blog.Jobs);
                }
            });
        }

        /// The batch's item step, called directly with the state its begin step sets (the tests begin behind that step's check).
        [Fact]
        public void BatchItemStepQueuesTheOwnLinkPostAndStopsAtARestrictedProduct()
        {
            SignIn();
            Ui.Run(() =>
            {
                using (var form = Open(out var main, out _))
                {
                    Set(form, "discoveryBatchWork", new CancellationTokenSource()); Set(form, "discoveryBatchAccount", Account); Set(form, "discoveryBatchBefore", Ui.Call(form, "Current"));
                    Action<DiscoveryBatchItem, string> step = (item, original) =>
                    {
                        var task = (Task)Ui.Call(form, "CompleteDiscoveryBatchItem", item, original);
                        Ui.Pump(() => task.IsCompleted, 90000); task.GetAwaiter().GetResult();
                    };
                    var drawer = new DiscoveryBatchItem();
                    step(drawer, Drawer);
                    Assert.Equal("queued", drawer.status);
                    Assert.Equal(main.Jobs.Single().id, drawer.jobId);
                    Assert.Contains(drawer.affiliateUrl, string.Join("\n", main.Jobs.Single().parts));
                    var restricted = Assert.Throws<CoupangProductRestrictedException>(() => step(new DiscoveryBatchItem(), "https://www.coupang.com/vp/products/5511223344?itemId=14400112233&vendorItemId=80011223344"));
                    Assert.Contains("제한된 상품", restricted.Message);
                    Assert.Single(main.Jobs);
                }
            });
        }

        [Fact]
        public void DealSiteAddressesPassOnlyOnTheirExactHttpsHosts()
        {
            Assert.True(FallcentPolicy.IsPage("https://FALLCENT.com/product/recommend/"));
            Assert.False(FallcentPolicy.IsPage("https://www.fallcent.com/"));
            Assert.True(FallcentPolicy.IsProductLink("https://fcnt.link/c8Ke2"));
            Assert.False(FallcentPolicy.IsProductLink("https://fcnt.link/s/c8Ke2"));
            Assert.False(HotdealPolicy.IsPage("https://hotdeal.zip:8443/쿠팡최저가"));
            Assert.Equal("86235120977", HotdealPolicy.Vendor("https://hotdeal.zip/%EC%BF%A0%ED%8C%A1%EC%B5%9C%EC%A0%80%EA%B0%80/drawer-v86235120977/"));
            Assert.Equal("", HotdealPolicy.Vendor("https://hotdeal.zip/쿠팡최저가/drawer-v1234567890123456789/"));
            Assert.True(HotdealPolicy.IsPurchase("https://hotdeal.zip/coupang_link_converter.php?productId=1&vendorItemId=77", "77"));
            Assert.False(HotdealPolicy.IsPurchase("https://hotdeal.zip/coupang_link_converter.php?vendorItemId=78", "77"));
        }

        [Fact]
        public void RedirectChainUnwrapsOnlyTheSitesLandingToACoupangOption()
        {
            string land = "https://link.coupang.com/re/AFFSDP?pageKey=7412390184&itemId=19118837415&vendorItemId=86235120977";
            Assert.Equal(land, FallcentPolicy.PurchaseLanding("https://api.adjoin.co.kr/cou/land.php?code=fallcent_c8Ke2&land=" + Uri.EscapeDataString(land)));
            Assert.Equal("", FallcentPolicy.PurchaseLanding("https://api.adjoin.co.kr/cou/land.php?code=other&land=" + Uri.EscapeDataString(land)));
            Assert.Equal("", FallcentPolicy.PurchaseLanding("https://api.adjoin.co.kr/cou/land.php?code=fallcent&land=" + Uri.EscapeDataString("https://click.dealtrack.kr/re/AFFSDP?pageKey=1")));
            Assert.Equal("", FallcentPolicy.PurchaseLanding("https://api.adjoin.co.kr/cou/land.php?code=fallcent&land=" + Uri.EscapeDataString(land.Replace("itemId=19118837415", "itemId=x1"))));
            Assert.True(CoupangPartnersApi.ResolutionHost("https://fcnt.link/s/c8Ke2"));
            Assert.False(CoupangPartnersApi.ResolutionHost("https://click.dealtrack.kr/go"));
            CoupangPartnersApi.MatchVendor(Drawer, "86235120977");
            Assert.Throws<Exception>(() => CoupangPartnersApi.MatchVendor(Drawer, "86235120978"));
        }

        [Fact]
        public void SelectionsMatchTheirDetailPageAndPurchaseLink()
        {
            Assert.True(FallcentPolicy.MatchesDetail("유용몰 서랍 칸막이, 12개, 화이트", " 유용몰  서랍 칸막이 ", "12개,  화이트"));
            Assert.False(FallcentPolicy.MatchesDetail("유용몰 서랍 칸막이, 24개", "유용몰 서랍 칸막이", "12개, 화이트"));
            string page = "https://hotdeal.zip/%EC%BF%A0%ED%8C%A1%EC%B5%9C%EC%A0%80%EA%B0%80/drawer-v77/";
            string json(string vendor, string buy) => "{\"name\":\"서랍 칸막이\",\"price\":\"11,900원\",\"source\":\"" + page + "\",\"vendorItemId\":\"" + vendor + "\",\"purchaseUrl\":\"https://hotdeal.zip/coupang_link_converter.php?vendorItemId=" + buy + "\"}";
            var read = HotdealPolicy.Read(json("77", "77"), page);
            Assert.Equal(page, read.discoveryUrl); Assert.Equal("11,900원", read.price);
            Assert.Throws<Exception>(() => HotdealPolicy.Read(json("77", "78"), page));
            string choice = "{\"name\":\"서랍 칸막이\",\"source\":\"https://fallcent.com/product/recommend/\",\"discoveryUrl\":\"https://fcnt.link/c8Ke2\",\"purchaseUrl\":\"https://evil.example/\"}";
            Assert.Equal("https://fcnt.link/c8Ke2", FallcentPolicy.ReadSelection(choice, "https://fcnt.link/c8Ke2").purchaseUrl);
            Assert.Throws<Exception>(() => FallcentPolicy.ReadSelection(choice, "https://fcnt.link/dW7nY"));
            Assert.Equal("hotdeal:77", DiscoveryBatchPolicy.Key(read));
        }
    }
}
