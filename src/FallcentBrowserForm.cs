/*
 * Embeds a WebView2 browser on one of two deal-listing sites (chosen by the hotdeal flag), records
 * the product the user clicks, and works out that product's original store address. It does this
 * by letting the browser follow the product's purchase redirects under a strict navigation filter.
 * A selection then takes one of three paths: the user checks a link by hand (VerifyOwnLink), the
 * user has a link issued through the API (IssueOwnLink), or the automatic or batch paths
 * (PrepareAutomaticSelection, RunBatch) do the work. While `resolving` is set, the navigation
 * handlers switch from guarding the listing site to driving a redirect capture. `verification` is
 * the one busy flag shared by all long operations, and UpdateActions must run after any flag
 * changes so the buttons match the state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ThreadsWriter
{
    public sealed class FallcentBrowserForm : Form
    {
        private readonly WebView2 browser = new WebView2();
        private readonly Label browserStatus = new Label();
        private readonly Label selectedPrice = new Label();
        private readonly Label checkStatus = new Label();
        private readonly TextBox selectedName = new TextBox();
        private readonly TextBox ownLink = new TextBox();
        private readonly TextBox checkedName = new TextBox();
        private readonly CheckBox confirmed = new CheckBox();
        private readonly Button verify = new StudioButton();
        private readonly Button use = new StudioButton();
        private readonly Button stop = new StudioButton();
        /// <summary>
        /// Holds the section tab buttons plus the home button; UpdateActions enables them together,
        /// and ShowSection highlights the one whose Tag equals the section.
        /// </summary>
        private readonly List<Button> navigation = new List<Button>();
        /// <summary>
        /// Takes a link and returns the product read from it; the constructor falls back to
        /// Logic.FetchWithBrowser when none is given.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<ProductInfo>> lookup;
        /// <summary>
        /// Fixed at construction; it picks the home address, the page policy, the sections, the
        /// page scripts and which capture path runs.
        /// </summary>
        private readonly bool hotdeal;
        private readonly Button issue = new StudioButton();
        /// <summary>
        /// Non-null only while ResolveSelectedOriginal waits for a product address; while set,
        /// NavigationStarting cancels every navigation except the tracked one and completes this
        /// source.
        /// </summary>
        private TaskCompletionSource<string> resolving;
        /// <summary>
        /// Id of the navigation whose URI matched resolvingExpected; 0 means no match yet, and
        /// until one matches every navigation is cancelled.
        /// </summary>
        private ulong resolvingNavigation;
        /// <summary>
        /// URI the tracked navigation must start with; it begins as the purchase URL and is
        /// replaced by a new-window target or by the detail page's store button address.
        /// </summary>
        private string resolvingExpected = "";
        /// <summary>
        /// Set once FollowFallcentPurchase has sent the browser from the product detail page to its
        /// store button; only after that does ResolutionAllowed accept landing pages, and the
        /// follow step never runs twice for one resolution.
        /// </summary>
        private bool followedDetail;
        /// <summary>
        /// Account that issued the current link through the API. The import button refuses the link
        /// if apiAccount() now returns a different value; ResetVerified clears it, so links checked
        /// by hand skip that test.
        /// </summary>
        private string autoIssuedAccount = "";
        /// <summary>
        /// itemId and vendorItemId read from the last accepted landing page URL;
        /// CheckResolvedOption requires the final product address to carry the same non-empty
        /// values.
        /// </summary>
        private string landingItem = "";
        private string landingVendor = "";
        /// <summary>
        /// Replaceable issuing call; the default is the static API method.
        /// </summary>
        private Func<string, CancellationToken, Task<CoupangIssuedLink>> issueLink = CoupangPartnersApi.Issue;
        /// <summary>
        /// When set, ResolveSelectedOriginal returns this delegate's answer instead of driving the
        /// browser.
        /// </summary>
        private Func<FallcentSelection, CancellationToken, Task<string>> resolveForTest;
        /// <summary>
        /// Reloads the stored settings on every call, so a comparison made after the settings form
        /// saved sees the new account.
        /// </summary>
        private Func<string> apiAccount = () => CoupangApiStore.Account(CoupangApiStore.Load());
        /// <summary>
        /// Import callback; a true result closes the form.
        /// </summary>
        private readonly Func<FallcentSelection, string, ProductInfo, bool> accept;
        /// <summary>
        /// Opens an address or a file outside the form; the default uses shell execute.
        /// </summary>
        private readonly Action<string> external;
        private readonly Action<CoreWebView2> configure;
        private readonly string profile;
        /// <summary>
        /// Section asked for while the browser was not on the listing page; NavigationCompleted
        /// replays it once after the home page loads.
        /// </summary>
        private string pendingSection = "";
        /// <summary>
        /// Non-null while verify, issue, automatic preparation or a batch runs; it is the busy flag
        /// for UpdateActions and the source that the stop button and FormClosing cancel.
        /// </summary>
        private CancellationTokenSource verification;
        private bool ready;
        /// <summary>
        /// Set in FormClosing (unless a batch defers the close); every async continuation checks it
        /// before touching controls or the browser.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Guards the page-reading scripts so only one runs at a time; selection queueing and
        /// automatic preparation do nothing while it is set.
        /// </summary>
        private bool capturing;
        /// <summary>
        /// Normalized link that produced checkedInfo; the import button compares it with the
        /// current normalized box text.
        /// </summary>
        private string verifiedLink = "";
        private ProductInfo checkedInfo;
        private FallcentSelection selected;
        private readonly CheckBox automatic = new CheckBox();
        /// <summary>
        /// Keeps a second BeginInvoke from being posted before the first has run.
        /// </summary>
        private bool autoQueued;
        /// <summary>
        /// Purchase URL last tried automatically. Selection events do not try the same product
        /// again; only the retry button does, because it calls PrepareAutomaticSelection directly.
        /// </summary>
        private string autoAttempted = "";
        /// <summary>
        /// Ids of navigations cancelled on purpose once a product address was captured;
        /// NavigationCompleted swallows each one once and removes it.
        /// </summary>
        private readonly HashSet<ulong> expectedNavigationCancellations = new HashSet<ulong>();
        /// <summary>
        /// Id from the most recent NavigationStarting, used to drop the cancelled completion of an
        /// older navigation.
        /// </summary>
        private ulong latestBrowserNavigation;
        private readonly CheckBox batchMode = new CheckBox();
        private readonly ListBox basketView = new ListBox();
        private readonly FlowLayoutPanel batchPanel = new FlowLayoutPanel();
        /// <summary>
        /// Batch items in the order added, capped at 200; the batch record holds this same list, so
        /// every save writes the current statuses.
        /// </summary>
        private readonly List<DiscoveryBatchItem> basket = new List<DiscoveryBatchItem>();
        /// <summary>
        /// Visibility each side control had before batch mode hid it, restored when batch mode is
        /// turned off.
        /// </summary>
        private readonly Dictionary<Control, bool> batchHidden = new Dictionary<Control, bool>();
        private readonly Button batchRun = new StudioButton();
        private readonly Button batchPick = new StudioButton();
        private readonly Button batchRemove = new StudioButton();
        private readonly Button batchReport = new StudioButton();
        /// <summary>
        /// Batch callbacks set by ConfigureBatch; RunBatch refuses to start without begin and
        /// execute.
        /// </summary>
        private Func<Form, CancellationToken, Task<bool>> batchBegin;
        private Func<DiscoveryBatchItem, string, CancellationToken, Task> batchExecute;
        private Action<string> batchEnd;
        private Func<Draft> batchSnapshot;
        private bool batchRunning;
        private bool batchClosePending;
        private bool batchAutomaticBefore;
        /// <summary>
        /// Report file of the last batch, empty until a batch starts; the report button is enabled
        /// only while the file exists.
        /// </summary>
        private string batchReportPath = "";
        /// <summary>
        /// These site-dependent members switch on hotdeal, so both sites share one form and one
        /// flow.
        /// </summary>
        private string SiteName { get { return hotdeal ? "핫딜집" : "폴센트"; } }
        private string Home { get { return hotdeal ? HotdealPolicy.Home : FallcentPolicy.Home; } }
        private bool IsPage(string uri) { return hotdeal ? HotdealPolicy.IsPage(uri) : FallcentPolicy.IsPage(uri); }
        private string[] Sections { get { return hotdeal ? HotdealPolicy.Sections : FallcentPolicy.Sections; } }
        public WebView2 Browser { get { return browser; } }
        public bool Ready { get { return ready; } }
        public FallcentSelection Selection { get { return selected; } }
        public ProductInfo CheckedInfo { get { return checkedInfo; } }
        /// <summary>
        /// Set only when automatic preparation succeeds for the product that is still selected; the
        /// form then closes with OK, so callers read these after the dialog returns.
        /// </summary>
        public string AutomaticOriginal { get; private set; }
        public FallcentSelection AutomaticSelection { get; private set; }
        /// <summary>
        /// Callers opt in here. Without this call the automatic checkbox and the batch buttons stay
        /// hidden; the checkbox starts unchecked, so manual checking stays the default.
        /// </summary>
        public void EnableAutomaticSelection()
        {
            automatic.Visible = true;
            automatic.Checked = false;
            batchMode.Visible = batchPick.Visible = true;
            checkStatus.Text = "기본은 본인 링크 수동 확인입니다. 파트너스에서 검색·발급하고 정상 접속을 확인한 링크를 넣어 주세요. 자동 처리는 체크했을 때만 실행합니다.";
            UpdateActions();
        }
        /// <summary>
        /// Runs after every new selection. In batch mode the selection goes into the basket
        /// instead. Otherwise PrepareAutomaticSelection is posted with BeginInvoke, because the
        /// capture methods call this while `capturing` is still true and PrepareAutomaticSelection
        /// would return at once; the posted call runs after their finally has cleared it.
        /// </summary>
        private void QueueAutomaticSelection()
        {
            if (batchMode.Checked && selected != null)
            {
                // AddBatchChoice throws on an unreadable choice or on the 200-item cap; the
                // message goes to the status label instead.
                try { AddBatchChoice(selected); }
                catch (Exception exc) { checkStatus.Text = exc.Message; }
                return;
            }
            // Skips the call when automatic mode is off, work is already queued or running, or
            // this purchase URL was already tried.
            if (!automatic.Checked || closing || selected == null || autoQueued ||
                verification != null || autoAttempted == selected.purchaseUrl) return;
            autoQueued = true;
            BeginInvoke((Action)(async () =>
            {
                // Cleared before the await so a later selection can queue again while this one is
                // still running.
                autoQueued = false;
                await PrepareAutomaticSelection();
            }));
        }
        /// <summary>
        /// Resolves the selected product's store address through the browser only (the link box is
        /// ignored), checks its option id, stores the result and closes the form with OK. It takes
        /// the `verification` slot, which disables the other actions and lets the stop button
        /// cancel it.
        /// </summary>
        private async Task PrepareAutomaticSelection()
        {
            if (closing || !automatic.Checked || selected == null || verification != null || capturing) return;
            // Snapshot of the selection; a result is kept only if the same object is still
            // selected after the awaits.
            FallcentSelection current = selected;
            // Recorded before the work starts, so a failed attempt is not retried by selection
            // events either.
            autoAttempted = current.purchaseUrl;
            ResetVerified();
            var cancellation = new CancellationTokenSource();
            verification = cancellation;
            UpdateActions();
            checkStatus.Text = "선택한 상품의 원본 주소와 옵션을 확인하는 중…";
            string original = null;
            try
            {
                original = CoupangBrowserPolicy.ProductUrl(await ResolveSelectedOriginal(cancellation.Token, false));
                cancellation.Token.ThrowIfCancellationRequested();
                CoupangPartnersApi.MatchVendor(original, current.vendorItemId);
                // Returning here still runs the finally below, and AutomaticOriginal stays null,
                // so the form does not close.
                if (closing || selected != current) return;
                AutomaticOriginal = original;
                AutomaticSelection = current;
            }
            catch (OperationCanceledException)
            {
                // Tells a user stop apart from the timeout: the stop button cancels this source,
                // while the 25-second timer in ResolveSelectedOriginal cancels only its own linked
                // source. Example: no click for 25 seconds gives IsCancellationRequested false and
                // the timeout message.
                if (!closing) checkStatus.Text = cancellation.IsCancellationRequested
                    ? "자동 작업을 중단했어요. 다시 시도하거나 다른 상품을 선택하세요."
                    : "상품 이동 확인 시간이 지났어요. 자동 작업을 다시 시도해 주세요.";
            }
            catch (Exception exc) { if (!closing) checkStatus.Text = "자동 작업을 시작하지 못했어요: " + exc.Message; }
            finally
            {
                // The busy state is cleared before the close below, so the form is not closed
                // while still marked busy.
                verification = null;
                cancellation.Dispose();
                if (!closing) UpdateActions();
            }
            if (!closing && AutomaticOriginal != null)
            {
                // Closing with OK is the signal to the caller that AutomaticOriginal and
                // AutomaticSelection are filled.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        public FallcentBrowserForm(Func<string, CancellationToken, Task<ProductInfo>> lookupOwn,
            Func<FallcentSelection, string, ProductInfo, bool> import, Action<string> openExternal)
            : this(lookupOwn, import, openExternal, null, null, false) { }

        public FallcentBrowserForm(Func<string, CancellationToken, Task<ProductInfo>> lookupOwn,
            Func<FallcentSelection, string, ProductInfo, bool> import, Action<string> openExternal,
            Action<CoreWebView2> setup, string userDataFolder)
            : this(lookupOwn, import, openExternal, setup, userDataFolder, false) { }

        /// <summary>
        /// Builds the whole layout and wires the events; the browser itself starts only when the
        /// form is first shown.
        /// </summary>
        public FallcentBrowserForm(Func<string, CancellationToken, Task<ProductInfo>> lookupOwn,
            Func<FallcentSelection, string, ProductInfo, bool> import, Action<string> openExternal,
            Action<CoreWebView2> setup, string userDataFolder, bool hotdealMode)
        {
            hotdeal = hotdealMode;
            lookup = lookupOwn ?? Logic.FetchWithBrowser;
            accept = import;
            external = openExternal ?? delegate(string url)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            };
            configure = setup;
            // Each site gets its own WebView2 user data folder unless the caller passes one, so
            // the two sites keep separate browser profiles.
            profile = userDataFolder ?? Path.Combine(Logic.DataDir, hotdeal ? "hotdeal-browser-profile" : "fallcent-browser-profile");
            Text = SiteName + " 상품 탐색 · 꿀팁 글공방";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1000, 680);
            ClientSize = new Size(1280, 850);
            // Clamps the window to the primary screen's working area. Example: a 1280×850 client
            // area plus frame on a 1366×728 working area leaves the width alone and cuts the
            // height to 728.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Font = new Font("맑은 고딕", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = StudioTheme.Canvas;

            // Rows hold the title bar (58), the section tabs (sized to content), the browser and
            // side panel (remaining space) and the status line (42).
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(20) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Controls.Add(root);
            var title = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            title.Controls.Add(new Label { Text = SiteName + "에서 발견하고, 내 링크로 글쓰기", Dock = DockStyle.Fill,
                Font = new Font("맑은 고딕", 17F, FontStyle.Bold), ForeColor = StudioTheme.Ink, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            // The button name lets UpdateActions find this button again. After a save, any checked
            // link is dropped so it must be checked again under the new settings.
            title.Controls.Add(MakeButton("쿠팡 API 설정", delegate
            {
                using (var settings = new CoupangApiSettingsForm())
                {
                    settings.ShowDialog(this);
                    if (settings.WasSaved) ResetVerified();
                }
            }, "coupangApiSettingsNative", 150), 1, 0);
            title.Controls.Add(MakeButton("닫기", delegate { Close(); }, "fallcentClose", 90), 2, 0);
            root.Controls.Add(title, 0, 0);

            var tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 12) };
            foreach (string section in Sections)
            {
                string target = section;
                // Buttons are named by index (fallcentSection0, fallcentSection1, …); labels
                // longer than 12 characters get the wider 210 width.
                Button tab = MakeButton(section, async delegate { await ShowSection(target); }, "fallcentSection" + navigation.Count, section.Length > 12 ? 210 : 165);
                tab.Tag = section;
                navigation.Add(tab);
                tabs.Controls.Add(tab);
            }
            // Clears every highlight and reloads the home page; does nothing before the browser is
            // ready.
            Button home = MakeButton("처음 / 새로고침", delegate
            {
                if (!ready) return;
                foreach (Button t in navigation) { t.BackColor = Color.White; t.ForeColor = StudioTheme.Ink; }
                browser.CoreWebView2.Navigate(Home);
            }, "fallcentHome", 155);
            // The home button has no Tag, so ShowSection never highlights it.
            navigation.Add(home);
            tabs.Controls.Add(home);
            root.Controls.Add(tabs, 0, 1);

            var center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            center.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
            root.Controls.Add(center, 0, 2);
            browser.Dock = DockStyle.Fill;
            browser.Name = "fallcentWebView";
            center.Controls.Add(browser, 0, 0);

            var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(16, 4, 4, 12), BackColor = Color.White };
            center.Controls.Add(side, 1, 0);
            side.Controls.Add(Caption("선택한 상품", 12, true));
            selectedName.Name = "fallcentSelectedName";
            selectedName.ReadOnly = true;
            selectedName.Multiline = true;
            selectedName.ScrollBars = ScrollBars.Vertical;
            selectedName.Width = 276;
            selectedName.Height = 80;
            selectedName.Text = "왼쪽 사이트에서 상품을 누르세요.";
            side.Controls.Add(selectedName);
            selectedPrice.Name = "fallcentSelectedPrice";
            selectedPrice.Width = 276; selectedPrice.Height = 50;
            selectedPrice.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
            selectedPrice.ForeColor = StudioTheme.Ink;
            side.Controls.Add(selectedPrice);
            side.Controls.Add(Caption(hotdeal
                ? "위 금액은 핫딜집 참고값이에요.\n직전가 하락률을 판매 할인율로 옮기지 않아요."
                : "위 금액은 폴센트 표시 참고값이에요.\n글에는 본인 링크에서 조회한 값을 사용해요.", 9, false, 55));

            side.Controls.Add(Caption("본인 링크 / 원본 쿠팡 상품 주소", 11, true));
            ownLink.Name = "fallcentOwnLink";
            ownLink.Width = 276;
            ownLink.MaxLength = 20000;
            ownLink.AccessibleName = "본인 쿠팡파트너스 링크";
            side.Controls.Add(ownLink);
            // Adds the batch toggle and picker to the tab row and puts the batch panel at the top
            // of the side panel.
            BuildBatchControls(tabs, side);
            automatic.Name = "discoveryAutomatic";
            automatic.Text = "상품 선택 → 내 링크·글·디스코드 예약\nAPI 없이 Aside 로그인으로 자동 처리";
            automatic.Width = 276; automatic.Height = 58; automatic.Visible = false;
            automatic.CheckedChanged += delegate { UpdateActions(); };
            side.Controls.Add(automatic);
            var actions = new FlowLayoutPanel { Width = 276, Height = 48,
                WrapContents = false, Margin = new Padding(0) };
            verify.Name = "fallcentVerify";
            verify.Text = "링크 정보 확인";
            verify.Width = 134; verify.Height = 42;
            verify.Margin = new Padding(0, 0, 8, 0);
            verify.Click += async delegate { await VerifyOwnLink(); };
            issue.Name = "discoveryIssue";
            issue.Text = "내 링크 발급";
            issue.Width = 134; issue.Height = 42;
            issue.Margin = new Padding(0);
            // In automatic mode this button is the retry; it calls PrepareAutomaticSelection
            // directly, which skips the autoAttempted check done in QueueAutomaticSelection.
            issue.Click += async delegate
            {
                if (automatic.Checked) await PrepareAutomaticSelection();
                else await IssueOwnLink();
            };
            actions.Controls.Add(verify);
            actions.Controls.Add(issue);
            side.Controls.Add(actions);

            checkedName.Name = "fallcentCheckedName";
            checkedName.Multiline = true; checkedName.ReadOnly = true;
            checkedName.ScrollBars = ScrollBars.Vertical;
            checkedName.Width = 276; checkedName.Height = 100;
            checkedName.ForeColor = StudioTheme.Ink;
            checkedName.Text = "본인 링크를 조회하면 상품명을 표시해요.";
            side.Controls.Add(checkedName);
            confirmed.Name = "fallcentConfirmed";
            confirmed.Text = "내 계정에서 발급한 링크이고,\n선택한 상품·옵션과 같은지 확인했어요.";
            confirmed.Width = 276; confirmed.Height = 62;
            // Stays disabled until AdoptOwnInfo has shown a product to compare against.
            confirmed.Enabled = false;
            confirmed.CheckedChanged += delegate { UpdateActions(); };
            side.Controls.Add(confirmed);
            use.Name = "fallcentImport";
            use.Text = "글 작성창으로 가져오기";
            use.Width = 276; use.Height = 44;
            use.BackColor = StudioTheme.Accent; use.ForeColor = Color.White;
            use.Enabled = false;
            // Import needs a selection, checked info, the tick box, and box text that still
            // normalizes to the checked link; links issued through the API also need the same API
            // account. Any failure shows its message instead of importing.
            use.Click += delegate
            {
                try
                {
                    if (selected == null || checkedInfo == null || !confirmed.Checked || OwnLink() != verifiedLink)
                        throw new Exception("본인 링크의 상품을 먼저 확인해 주세요.");
                    if (autoIssuedAccount != "" && autoIssuedAccount != apiAccount())
                        throw new Exception("쿠팡 API 계정이 바뀌었어요. 내 링크를 다시 확인해 주세요.");
                    if (accept != null && accept(selected, verifiedLink, checkedInfo)) Close();
                }
                catch (Exception exc) { checkStatus.Text = exc.Message; }
            };
            side.Controls.Add(use);
            stop.Name = "fallcentStop";
            stop.Text = "조회 중단";
            stop.Width = 276; stop.Height = 36;
            stop.Visible = false;
            // Cancels whichever operation holds the shared busy source, including a batch.
            stop.Click += delegate { if (verification != null) verification.Cancel(); };
            side.Controls.Add(stop);
            side.Controls.Add(MakeButton("상품명 복사", delegate
            {
                if (selected != null) Clipboard.SetText(selected.name);
            }, "discoveryNameCopy", 276));
            side.Controls.Add(MakeButton("쿠팡파트너스 열기", delegate { external("https://partners.coupang.com/#affiliate/ws"); }, "fallcentPartners", 276));
            side.Controls.Add(MakeButton("원문을 브라우저로 열기", delegate { external(Home); }, "fallcentExternal", 276));
            checkStatus.Name = "fallcentCheckStatus";
            checkStatus.Width = 276; checkStatus.Height = 110;
            checkStatus.ForeColor = StudioTheme.Muted;
            checkStatus.Text = "상품명을 비교하고 본인 링크인지 직접 확인해 주세요. 프로그램이 쿠팡 계정 소유 여부를 인증하는 기능은 아니에요.";
            side.Controls.Add(checkStatus);
            // Any edit of the link box drops the checked state. IssueOwnLink relies on this order:
            // it writes the new link into the box first, which resets everything, and only then
            // adopts the looked-up info.
            ownLink.TextChanged += delegate { ResetVerified(); };

            browserStatus.Name = "fallcentBrowserStatus";
            browserStatus.Dock = DockStyle.Fill;
            browserStatus.ForeColor = StudioTheme.Muted;
            browserStatus.TextAlign = ContentAlignment.MiddleLeft;
            browserStatus.Text = SiteName + " 원문을 여는 중…";
            root.Controls.Add(browserStatus, 0, 3);
            // Starting on Shown puts the async WebView2 setup after the window handle exists.
            Shown += async delegate { await StartBrowser(); };
            // While a batch runs, the close is refused and turned into a stop request that
            // RunBatch completes. Otherwise `closing` is set first, so continuations woken by the
            // cancel see it.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (batchRunning)
                {
                    // The running batch owns its drafts and reservations.
                    // Ask it to stop; it closes this form once it has finished.
                    e.Cancel = true;
                    batchClosePending = true;
                    if (verification != null) verification.Cancel();
                    return;
                }
                closing = true;
                if (verification != null) verification.Cancel();
            };
            // Marks not ready before the browser is disposed, so later handlers see the flag.
            FormClosed += delegate { ready = false; browser.Dispose(); };
            UpdateActions();
        }
        /// <summary>
        /// Fixed 276 width matches the side panel's content width used by every control there.
        /// </summary>
        private Label Caption(string text, int size, bool bold, int height = 30)
        {
            return new Label { Text = text, Width = 276, Height = height, ForeColor = StudioTheme.Ink,
                Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft };
        }
        private Button MakeButton(string text, Action click, string name, int width)
        {
            StudioButton b = new StudioButton { Name = name, Text = text, Width = width, Height = 38, Margin = new Padding(0, 0, 8, 8) };
            b.Click += delegate { click(); };
            return b;
        }
        /// <summary>
        /// Creates the WebView2 environment on the profile folder, locks down its settings, hooks
        /// the navigation handlers, then marks the form ready and opens the home page. Any failure
        /// leaves ready false and shows the message.
        /// </summary>
        private async Task StartBrowser()
        {
            CoreWebView2Environment environment = null;
            try
            {
                environment = await CoreWebView2Environment.CreateAsync(null, profile);
                // The form can close during either await, so each one is followed by a closing
                // check.
                if (closing) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (closing) return;
                CoreWebView2 core = browser.CoreWebView2;
                // Host objects, web messages, dev tools, default context menus and the status bar
                // are turned off; permission requests are denied and downloads are cancelled
                // below.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e)
                {
                    e.State = CoreWebView2PermissionState.Deny;
                };
                core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e)
                {
                    e.Cancel = true;
                };
                // Works in three modes. While resolving, only the tracked navigation may go on,
                // and each redirect of it (raised again with the same id) is tested. On the
                // listing site, navigation is allowed apart from the two cases below. Off the
                // site, navigation is cancelled and a user-clicked product link becomes a
                // selection.
                EventHandler<CoreWebView2NavigationStartingEventArgs> navigationStarting = delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    latestBrowserNavigation = e.NavigationId;
                    if (resolving != null)
                    {
                        // Uri.Equals compares parsed URIs, so small formatting differences still
                        // match the expected address.
                        if (Uri.Equals(new Uri(e.Uri), new Uri(resolvingExpected))) resolvingNavigation = e.NavigationId;
                        // Until the expected navigation is seen, and for every other id
                        // afterwards, the navigation is cancelled so nothing else can disturb the
                        // capture.
                        if (resolvingNavigation == 0 || e.NavigationId != resolvingNavigation)
                        {
                            e.Cancel = true;
                            return;
                        }
                        // A redirect to a host that is not allowed ends the whole resolution with
                        // an error rather than continuing.
                        if (!ResolutionAllowed(e.Uri))
                        {
                            e.Cancel = true;
                            resolving.TrySetException(new Exception("상품 이동 주소를 허용된 원본 사이트에서 확인하지 못했어요."));
                            return;
                        }
                        try
                        {
                            // The first redirect target that ProductUrl accepts ends the chain:
                            // the navigation is cancelled and the address becomes the result.
                            string product = CoupangPartnersApi.ProductUrl(e.Uri);
                            e.Cancel = true;
                            // Recorded so that NavigationCompleted ignores this deliberate cancel
                            // instead of reporting an error.
                            expectedNavigationCancellations.Add(e.NavigationId);
                            // An option mismatch thrown here goes to the same catch as a
                            // ProductUrl failure.
                            CheckResolvedOption(product);
                            resolving.TrySetResult(product);
                        }
                        catch (Exception exc)
                        {
                            // Ignore non-final location entries; every allow-listed
                            // redirect target is still validated above.
                            if (new Uri(e.Uri).AbsolutePath.StartsWith("/vp/products/"))
                            {
                                e.Cancel = true;
                                resolving.TrySetException(exc);
                            }
                        }
                    }
                    else if (IsPage(e.Uri))
                    {
                        // In hotdeal mode the site's own link converter is blocked, and the user
                        // is pointed at the issue button.
                        if (hotdeal && new Uri(e.Uri).AbsolutePath == "/coupang_link_converter.php")
                        {
                            e.Cancel = true;
                            browserStatus.Text = "오른쪽 ‘내 링크 발급’을 눌러 본인 계정의 링크를 만드세요.";
                            return;
                        }
                        // Opening a detail page for a different product clears the current
                        // selection at once; NavigationCompleted captures the new one after the
                        // page loads.
                        if (hotdeal && HotdealPolicy.IsDetail(e.Uri) &&
                            (selected == null || !Uri.Equals(new Uri(selected.source), new Uri(e.Uri)))) { selected = null; selectedName.Text = "상품 상세를 확인하는 중…"; selectedPrice.Text = ""; ResetVerified(); }
                    }
                    else
                    {
                        e.Cancel = true;
                        // Only user-initiated product links on the default site become selections;
                        // anything else just shows a hint.
                        if (!hotdeal && e.IsUserInitiated && FallcentPolicy.IsProductLink(e.Uri)) QueueSelection(e.Uri);
                        else browserStatus.Text = SiteName + " 목록에서 상품을 선택해 주세요. 외부 이동은 원문 열기를 이용하세요.";
                    }
                };
                core.NavigationStarting += navigationStarting;
                // New windows are never opened. During resolution an allowed target becomes the
                // expected address and opens in this same view, so it can be tracked; otherwise
                // product links are selected and on-site links open in place.
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                    if (resolving != null)
                    {
                        if (ResolutionAllowed(e.Uri))
                        {
                            resolvingExpected = e.Uri;
                            core.Navigate(e.Uri);
                        }
                        else resolving.TrySetException(new Exception("상품 이동 주소를 확인하지 못했어요."));
                    }
                    else if (e.IsUserInitiated && !hotdeal && FallcentPolicy.IsProductLink(e.Uri)) QueueSelection(e.Uri);
                    else if (e.IsUserInitiated && IsPage(e.Uri))
                    {
                        if (hotdeal && new Uri(e.Uri).AbsolutePath == "/coupang_link_converter.php") browserStatus.Text = "오른쪽 ‘내 링크 발급’을 눌러 주세요.";
                        else core.Navigate(e.Uri);
                    }
                };
                core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // Deliberate cancels are removed from the set as they are swallowed, so each
                    // id is skipped only once.
                    if (closing || expectedNavigationCancellations.Remove(e.NavigationId)) return;
                    // Ignore the cancelled completion of an earlier navigation.
                    if (e.NavigationId != latestBrowserNavigation &&
                        e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                    // While resolving, a completed tracked navigation means the purchase URL
                    // landed on a page rather than redirecting away; FollowFallcentPurchase then
                    // tries the page's store button.
                    if (resolving != null)
                    {
                        if (e.IsSuccess && e.NavigationId == resolvingNavigation)
                            await FollowFallcentPurchase();
                        return;
                    }
                    if (!e.IsSuccess)
                    {
                        browserStatus.Text = "원문을 열지 못했어요: " + e.WebErrorStatus + " · 새로고침하거나 원문 열기를 이용하세요.";
                        return;
                    }
                    browserStatus.Text = "실제 " + SiteName + " 원문이에요. 상품을 누르면 오른쪽에 선택 내용이 표시돼요.";
                    // A hotdeal detail page for a product other than the selected one is read into
                    // a new selection.
                    if (hotdeal && HotdealPolicy.IsDetail(core.Source) &&
                        (selected == null || !Uri.Equals(new Uri(selected.source), new Uri(core.Source))))
                        await CaptureHotdealDetail();
                    // Cleared before the await, so the saved section is replayed exactly once.
                    if (pendingSection != "")
                    {
                        string section = pendingSection;
                        pendingSection = "";
                        await ShowSection(section);
                    }
                };
                // The caller's setup runs before ready is set and before the first navigation.
                if (configure != null) configure(core);
                ready = true;
                UpdateActions();
                core.Navigate(Home);
            }
            catch (Exception exc)
            {
                if (closing) return;
                browserStatus.Text = "탐색 창을 열지 못했어요: " + exc.Message;
                ready = false;
                UpdateActions();
            }
        }
        /// <summary>
        /// Deferred with BeginInvoke so the navigation event handler returns before the page script
        /// runs.
        /// </summary>
        private void QueueSelection(string url)
        {
            if (closing || verification != null || capturing) return;
            BeginInvoke((Action)(async () => await CaptureSelection(url)));
        }
        /// <summary>
        /// Reads the clicked product from the current listing page. It finds the anchor whose href
        /// equals the clicked URL and takes the name from its paragraph or image alt text, plus its
        /// image and a price span made of digits and commas followed by the currency word. It works
        /// only on the default site's pages and only when no other operation or capture runs.
        /// </summary>
        public async Task CaptureSelection(string url)
        {
            if (closing || !ready || verification != null || capturing ||
                !FallcentPolicy.IsPage(browser.CoreWebView2.Source)) return;
            capturing = true;
            try
            {
                // The URL is JSON-serialized so it is embedded as a quoted JavaScript string
                // literal.
                string script = "(()=>{const url=" + Logic.Json.Serialize(url) + ";const a=[...document.querySelectorAll('a[href]')].find(a=>a.href===url);if(!a)return null;const image=a.querySelector('img[alt]');const name=a.querySelector('p');const price=[...a.querySelectorAll('span')].find(s=>/^\\s*[0-9][0-9,]*\\s*원\\s*$/.test(s.innerText));return {name:name?.innerText||image?.alt||'',image:image?.src||'',price:price?.innerText||'',discoveryUrl:a.href,source:location.href};})()";
                string raw = await browser.CoreWebView2.ExecuteScriptAsync(script);
                FallcentSelection parsed = FallcentPolicy.ReadSelection(raw, url);
                if (closing) return;
                // The new selection replaces the old one, and the checked link from the old one is
                // dropped.
                selected = parsed;
                selectedName.Text = selected.name;
                selectedPrice.Text = selected.price == ""
                    ? "폴센트 가격 표시 확인 불가"
                    : "폴센트 표시: " + selected.price;
                ResetVerified();
                browserStatus.Text = "상품을 선택했어요. 본인 쿠팡파트너스 링크의 상품을 확인해 주세요.";
                QueueAutomaticSelection();
            }
            catch (Exception exc)
            {
                if (!closing) browserStatus.Text = exc.Message;
            }
            finally { capturing = false; }
        }
        /// <summary>
        /// Scrolls or switches the listing to a named section. If the browser is not on the listing
        /// path, the section is saved and the home page is loaded; NavigationCompleted calls this
        /// again.
        /// </summary>
        public async Task ShowSection(string section)
        {
            if (closing || !ready || !Sections.Contains(section) || verification != null) return;
            string path = hotdeal ? "/쿠팡최저가" : "/product/recommend";
            // The path is unescaped and trailing slashes are trimmed before comparing; for example
            // "/product/recommend/" becomes "/product/recommend" and matches.
            if (!IsPage(browser.CoreWebView2.Source) ||
                Uri.UnescapeDataString(new Uri(browser.CoreWebView2.Source).AbsolutePath).TrimEnd('/') != path)
            {
                pendingSection = section;
                browser.CoreWebView2.Navigate(Home);
                return;
            }
            try
            {
                // Hotdeal mode clicks the button whose first text line equals the section; the
                // default site scrolls to the matching h2 and then back up 80 pixels.
                string expression = hotdeal
                    ? "(()=>{const text=" + Logic.Json.Serialize(section) + ";const b=[...document.querySelectorAll('button')].find(b=>b.innerText.trim().split(/\\r?\\n/)[0].trim()===text);if(!b)return false;b.click();b.scrollIntoView({block:'center'});return true;})()"
                    : "(()=>{const text=" + Logic.Json.Serialize(section) + ";const heading=[...document.querySelectorAll('h2')].find(h=>h.innerText.trim()===text);if(!heading)return false;heading.scrollIntoView({block:'start',behavior:'instant'});window.scrollBy(0,-80);return true;})()";
                string result = await browser.CoreWebView2.ExecuteScriptAsync(expression);
                // ExecuteScriptAsync returns JSON, so a JavaScript true arrives as the text
                // "true".
                if (closing) return;
                browserStatus.Text = result == "true" ? section + " 위치로 이동했어요." : "해당 목록을 아직 찾지 못했어요. 화면 로딩 후 다시 누르거나 원문에서 확인해 주세요.";
                if (result == "true") foreach (Button b in navigation) { var active = Convert.ToString(b.Tag) == section; b.BackColor = active ? StudioTheme.Soft : Color.White; b.ForeColor = active ? StudioTheme.Accent : StudioTheme.Ink; }
            }
            catch (Exception exc) { if (!closing) browserStatus.Text = exc.Message; }
        }
        /// <summary>
        /// Reads a hotdeal detail page: the h1 name, the purchase anchor pointing at the converter
        /// path, a price from #cpvCurrentPrice or the first visible price-shaped text in the card,
        /// and vendorItemId from the anchor's query.
        /// </summary>
        public async Task CaptureHotdealDetail()
        {
            if (closing || !ready || verification != null || capturing || !hotdeal) return;
            capturing = true;
            try
            {
                string origin = browser.CoreWebView2.Source;
                FallcentSelection parsed = HotdealPolicy.Read(await browser.CoreWebView2.ExecuteScriptAsync(HotdealPolicy.DetailScript), origin);
                // The source address is compared before and after the script, so a page change
                // during the await discards the result.
                if (closing || origin != browser.CoreWebView2.Source) return;
                selected = parsed;
                selectedName.Text = selected.name;
                selectedPrice.Text = selected.price == "" ? "핫딜집 가격 표시 확인 불가" : "핫딜집 표시: " + selected.price;
                ResetVerified();
                browserStatus.Text = "상품을 선택했어요. 내 링크를 발급하거나 본인 링크를 넣어 확인하세요.";
                QueueAutomaticSelection();
            }
            catch (Exception exc) { if (!closing) browserStatus.Text = exc.Message; }
            finally { capturing = false; }
        }
        /// <summary>
        /// Used by the manual issue path, which also accepts a store address typed into the link
        /// box.
        /// </summary>
        private async Task<string> ResolveOriginal(CancellationToken token)
        {
            return await ResolveSelectedOriginal(token, true);
        }
        /// <summary>
        /// Store hosts always pass. Other hosts pass only on the default site after the detail
        /// step, and only when PurchaseLanding returns an address; that address's item ids are then
        /// saved for CheckResolvedOption.
        /// </summary>
        private bool ResolutionAllowed(string uri)
        {
            if (CoupangPartnersApi.ResolutionHost(uri)) return true;
            // Fallcent product-page buttons are own tracking/deferred pages.
            // Only their final product-detail destination may reach Coupang.
            string url = hotdeal || !followedDetail ? "" : FallcentPolicy.PurchaseLanding(uri);
            if (url == "") return false;
            landingItem = CoupangPartnersApi.Query(url, "itemId");
            landingVendor = CoupangPartnersApi.Query(url, "vendorItemId");
            return true;
        }
        /// <summary>
        /// Checks the final product address against the selection's vendorItemId and the saved
        /// landing ids. Example: a landing page with vendorItemId=123 followed by a product address
        /// with vendorItemId=456 throws, so the option cannot change on the way.
        /// </summary>
        private void CheckResolvedOption(string product)
        {
            CoupangPartnersApi.MatchVendor(product, selected.vendorItemId);
            if ((landingItem != "" && CoupangPartnersApi.Query(product, "itemId") != landingItem) ||
                (landingVendor != "" && CoupangPartnersApi.Query(product, "vendorItemId") != landingVendor))
                throw new Exception("상품 이동 중 선택한 옵션이 바뀌어 중단했어요.");
        }
        /// <summary>
        /// On the default site the purchase URL opens a product detail page rather than
        /// redirecting. This reads its h1 name, the option paragraph after it and the single
        /// visible store button, checks them against the selection, and sends the same tracked
        /// resolution on to the button's address.
        /// </summary>
        private async Task FollowFallcentPurchase()
        {
            if (hotdeal || followedDetail) return;
            var pending = resolving;
            if (pending == null || pending.Task.IsCompleted || closing)
                return;
            string current = browser.CoreWebView2.Source;
            // Runs only on a product detail path such as "/product/abc123/".
            if (!FallcentPolicy.IsPage(current) ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    new Uri(current).AbsolutePath, "^/product/[A-Za-z0-9]+/?$")) return;
            try
            {
                const string script = "(()=>{const a=[...document.querySelectorAll('a[href]')].filter(a=>a.getClientRects().length&&a.textContent.trim()==='쿠팡 바로가기');const h=document.querySelector('h1');return {name:h?.innerText||'',option:h?.nextElementSibling?.tagName==='P'?h.nextElementSibling.innerText:'',href:a.length===1?a[0].href:''};})()";
                Dictionary<string, string> result = Logic.Json.Deserialize<Dictionary<string, string>>(
                    await browser.CoreWebView2.ExecuteScriptAsync(script));
                // After the await, the resolution must still be the same unfinished one on the
                // same page, or the result is dropped.
                if (closing || followedDetail || resolving != pending || pending.Task.IsCompleted || current != browser.CoreWebView2.Source) return;
                // A missing field or a name and option that do not match the selection fails the
                // resolution instead of following the button.
                if (result == null || !result.ContainsKey("name") || !result.ContainsKey("href") ||
                    !FallcentPolicy.MatchesDetail(selected.name, result["name"], result.ContainsKey("option") ? result["option"] : ""))
                    throw new Exception("폴센트 상세의 상품명·옵션이 선택한 상품과 달라요.");
                string next = result["href"];
                Uri destination;
                // The button address must be absolute, pass ResolutionHost, and be either a short
                // link with a /s/ code of 1 to 4096 characters or one of the listed store link
                // hosts.
                if (!Uri.TryCreate(next, UriKind.Absolute, out destination) ||
                    !CoupangPartnersApi.ResolutionHost(next) ||
                    ((destination.Host != "fcnt.link" || !System.Text.RegularExpressions.Regex.IsMatch(destination.AbsolutePath, "^/s/[A-Za-z0-9_-]{1,4096}$")) &&
                    destination.Host != "link.coupang.com" && destination.Host != "coupa.ng" && destination.Host != "www.coupang.com" && destination.Host != "coupang.com"))
                    throw new Exception("폴센트 상세의 쿠팡 바로가기 주소를 확인하지 못했어요.");
                // Both are set before Navigate so the NavigationStarting raised for this address
                // is tracked as the new resolving navigation.
                followedDetail = true;
                resolvingExpected = next;
                // Follow in the same WebView2 navigation.
                browser.CoreWebView2.Navigate(next);
            }
            catch (Exception exc)
            {
                // Fails only the resolution this call started, not a newer one.
                if (resolving == pending) pending.TrySetException(exc);
            }
        }
        /// <summary>
        /// Produces the selected product's store address. A direct store URL typed in the box (when
        /// allowManual is true) is used without navigation; otherwise the browser opens the
        /// purchase URL and the navigation handlers complete `pending`. The wait gives up after 25
        /// seconds or on the caller's token.
        /// </summary>
        private async Task<string> ResolveSelectedOriginal(CancellationToken token, bool allowManual)
        {
            string manual = allowManual ? ownLink.Text.Trim() : "";
            // Only https addresses on the store's own domain skip the browser; short or partner
            // links still go through redirect capture.
            if (manual.StartsWith("https://www.coupang.com/", StringComparison.OrdinalIgnoreCase) ||
                manual.StartsWith("https://coupang.com/", StringComparison.OrdinalIgnoreCase))
            {
                manual = CoupangPartnersApi.ProductUrl(manual);
                CoupangPartnersApi.MatchVendor(manual, selected.vendorItemId);
                return manual;
            }
            if (resolveForTest != null) return await resolveForTest(selected, token);
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the WebView2 event handler that completes this source.
            var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // All resolution state is reset and `resolving` is set last, before Navigate, so the
            // handlers see a complete state from the first event.
            resolvingNavigation = 0;
            resolvingExpected = selected.purchaseUrl;
            followedDetail = false; landingItem = landingVendor = "";
            resolving = pending;
            string previous = browser.CoreWebView2.Source;
            try
            {
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    cancellation.CancelAfter(TimeSpan.FromSeconds(25));
                    // Either cancellation cancels the pending task, and the await then throws
                    // OperationCanceledException to the caller.
                    using (cancellation.Token.Register(delegate { pending.TrySetCanceled(); }))
                    {
                        browser.CoreWebView2.Navigate(selected.purchaseUrl);
                        return await pending.Task;
                    }
                }
            }
            finally
            {
                resolving = null;
                resolvingExpected = "";
                resolvingNavigation = 0;
                // The browser goes back to the page the user was on, except during a batch, which
                // opens the next product itself.
                if (!closing && !batchRunning) browser.CoreWebView2.Navigate(previous);
            }
        }
        /// <summary>
        /// Accepts looked-up info only when it has a name and, when the selection has a
        /// vendorItemId, when the info's source carries the same id or none. Example: selected 123
        /// with source vendorItemId=456 throws, and a source without that query parameter is
        /// accepted.
        /// </summary>
        private void AdoptOwnInfo(string link, ProductInfo info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.Name))
                throw new Exception("본인 링크의 상품명을 확인하지 못했어요.");
            if (selected.vendorItemId != "")
            {
                string source = CoupangPartnersApi.Query(info.Source ?? "", "vendorItemId");
                if (source != "" && source != selected.vendorItemId)
                    throw new Exception("조회한 상품 옵션이 핫딜집 선택 항목과 달라 적용하지 않았어요.");
            }
            // Unit prices are added before the info is stored, so the import receives the enriched
            // object.
            UnitPricing.Enrich(info);
            checkedInfo = info;
            verifiedLink = link;
            checkedName.Text = "본인 링크 상품:\r\n" + info.Name +
                (string.IsNullOrWhiteSpace(info.SelectedOption) ? "" : "\r\n옵션: " + info.SelectedOption) +
                (info.SalePrice == "" ? "" : "\r\n조회 판매가: " + info.SalePrice);
            confirmed.Enabled = true;
            checkStatus.Text = "상품명·옵션을 비교하고 확인란을 선택하세요. 가져오기에는 본인 링크 조회값만 사용합니다.";
        }

        /// <summary>
        /// Validates the stored API settings, resolves the store address (a typed store URL is
        /// allowed), issues a link with the API, checks that the link matches that address and the
        /// current account, then looks the link up and adopts it. The account is checked again
        /// after the lookup in case the settings changed meanwhile.
        /// </summary>
        private async Task IssueOwnLink()
        {
            if (selected == null || verification != null) return;
            ResetVerified();
            var cancellation = new CancellationTokenSource();
            verification = cancellation;
            UpdateActions();
            checkStatus.Text = "원본 상품 주소를 확인하고 본인 API 키로 링크를 발급하는 중…";
            try
            {
                CoupangApiStore.Validate(CoupangApiStore.Load());
                string original = CoupangPartnersApi.ProductUrl(await ResolveOriginal(cancellation.Token));
                CoupangPartnersApi.MatchVendor(original, selected.vendorItemId);
                CoupangIssuedLink issued = await issueLink(original, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (closing) return;
                if (issued.originalUrl != original || issued.account != apiAccount())
                    throw new Exception("링크 발급 계정 또는 원본 주소가 달라 적용하지 않았어요.");
                // The issued short URL is normalized like typed input, so the import comparison
                // against OwnLink() matches.
                string own = FallcentPolicy.OwnLink(issued.shortUrl);
                // Setting the text fires TextChanged and resets the checked state; the adoption
                // below comes after it on purpose.
                ownLink.Text = own;
                ProductInfo info = await lookup(own, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (closing) return;
                if (issued.account != apiAccount())
                    throw new Exception("조회 중 API 계정이 변경됐어요. 링크를 다시 발급해 주세요.");
                AdoptOwnInfo(own, info);
                // Stored only after adoption succeeds, so a failed run leaves no account bound to
                // the link.
                autoIssuedAccount = issued.account;
                checkStatus.Text = "본인 API 키로 링크를 발급했어요. 상품·옵션 확인 후 가져오세요.";
            }
            catch (OperationCanceledException)
            {
                if (!closing) checkStatus.Text = cancellation.IsCancellationRequested
                    ? "링크 발급을 중단했어요."
                    : "원본 상품 이동 확인 시간이 지났어요. 원본 쿠팡 상세 주소나 본인 링크를 직접 넣어 주세요.";
            }
            catch (Exception exc) { if (!closing) checkStatus.Text = exc.Message; }
            finally
            {
                verification = null; cancellation.Dispose();
                if (!closing) UpdateActions();
            }
        }
        private string OwnLink()
        {
            return FallcentPolicy.OwnLink(ownLink.Text);
        }
        /// <summary>
        /// Drops everything tied to a checked link. It runs on a new selection, on a link edit,
        /// after a settings save and at the start of each operation.
        /// </summary>
        private void ResetVerified()
        {
            checkedInfo = null; verifiedLink = ""; autoIssuedAccount = ""; confirmed.Checked = false; confirmed.Enabled = false;
            checkedName.Text = "본인 링크를 조회하면 상품명을 표시해요.";
            UpdateActions();
        }
        /// <summary>
        /// The single place that computes enabled state from ready, busy, the selection and the two
        /// check boxes.
        /// </summary>
        private void UpdateActions()
        {
            bool busy = verification != null;
            foreach (Button b in navigation) b.Enabled = ready && !busy;
            // Batch mode disables the single-item issue button, and automatic mode hides the
            // manual steps by disabling verify, the link box and import.
            issue.Enabled = selected != null && !busy && !batchMode.Checked;
            issue.Text = automatic.Checked ? "자동 작업 재시도" : "내 링크 발급";
            verify.Enabled = selected != null && !busy && !automatic.Checked;
            ownLink.Enabled = !busy && !automatic.Checked;
            automatic.Enabled = !busy && !batchMode.Checked;
            browser.Enabled = !busy;
            use.Enabled = !busy && checkedInfo != null && confirmed.Checked && !automatic.Checked;
            stop.Visible = busy;
            // The settings button is not kept in a field, so it is found by the name given in the
            // constructor.
            Control settings = this.Controls.Find("coupangApiSettingsNative", true).FirstOrDefault();
            if (settings != null) settings.Enabled = !busy;
            UpdateBatchActions();
        }
        /// <summary>
        /// Looks up the normalized link in the box and adopts the result for the user to compare;
        /// the typed link itself is not changed.
        /// </summary>
        private async Task VerifyOwnLink()
        {
            if (selected == null || verification != null) return;
            ResetVerified();
            var cancellation = new CancellationTokenSource();
            verification = cancellation;
            UpdateActions();
            checkStatus.Text = "본인 링크의 상품 정보를 확인하는 중…";
            try
            {
                string submitted = OwnLink();
                ProductInfo info = await lookup(submitted, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (closing) return;
                AdoptOwnInfo(submitted, info);
            }
            catch (OperationCanceledException)
            {
                if (!closing) checkStatus.Text = "조회를 중단했어요. 선택한 상품은 유지돼요.";
            }
            catch (Exception exc) { if (!closing) checkStatus.Text = exc.Message; }
            finally
            {
                verification = null; cancellation.Dispose(); if (!closing) UpdateActions();
            }
        }
        /// <summary>
        /// ToArray gives callers a separate array, though the items in it are the same objects the
        /// batch updates.
        /// </summary>
        public IEnumerable<DiscoveryBatchItem> BatchItems { get { return basket.ToArray(); } }
        public bool BatchRunning { get { return batchRunning; } }
        public string BatchReportPath { get { return batchReportPath; } }
        /// <summary>
        /// begin can decline with false, execute does the per-item work with the resolved store
        /// address, end receives the summary text, and snapshot is stored in the batch record.
        /// </summary>
        public void ConfigureBatch(Func<Form, CancellationToken, Task<bool>> begin,
            Func<DiscoveryBatchItem, string, CancellationToken, Task> execute,
            Action<string> end, Func<Draft> snapshot)
        {
            batchBegin = begin;
            batchExecute = execute;
            batchEnd = end;
            batchSnapshot = snapshot;
        }
        private void BuildBatchControls(FlowLayoutPanel tabs, FlowLayoutPanel side)
        {
            batchMode.Name = "discoveryBatchMode";
            batchMode.Text = "여러 상품 담기";
            batchMode.Width = 155; batchMode.Height = 38; batchMode.Visible = false;
            // Turning batch mode on remembers and forces automatic mode, and hides every side
            // control except the batch panel, the stop button and the status label. Turning it off
            // restores both from what was saved.
            batchMode.CheckedChanged += delegate
            {
                if (batchMode.Checked)
                {
                    batchAutomaticBefore = automatic.Checked;
                    automatic.Checked = true;
                    foreach (Control control in batchPanel.Parent.Controls)
                        if (!ReferenceEquals(control, batchPanel) &&
                            !ReferenceEquals(control, stop) && !ReferenceEquals(control, checkStatus))
                        {
                            batchHidden[control] = control.Visible; control.Visible = false;
                        }
                }
                else
                {
                    automatic.Checked = batchAutomaticBefore;
                    foreach (var pair in batchHidden) pair.Key.Visible = pair.Value;
                    batchHidden.Clear();
                }
                batchPanel.Visible = batchMode.Checked; UpdateActions();
            };
            tabs.Controls.Add(batchMode);
            batchPick.Name = "discoveryBatchPick";
            batchPick.Text = "목록에서 여러 개 선택";
            batchPick.Width = 195; batchPick.Height = 38;
            batchPick.Visible = false;
            batchPick.Click += async delegate { await PickBatchFromPage(); };
            tabs.Controls.Add(batchPick);

            batchPanel.Width = 276; batchPanel.Height = 305;
            batchPanel.FlowDirection = FlowDirection.TopDown;
            batchPanel.WrapContents = false;
            batchPanel.Visible = false;
            side.Controls.Add(batchPanel);
            // Index 0 puts the batch panel at the top of the side panel, above the selection
            // controls it hides.
            side.Controls.SetChildIndex(batchPanel, 0);
            batchPanel.Controls.Add(Caption("담은 순서대로 처리해요", 11, true));
            basketView.Name = "discoveryBasket";
            basketView.Width = 276; basketView.Height = 135;
            basketView.HorizontalScrollbar = true;
            basketView.IntegralHeight = false;
            batchPanel.Controls.Add(basketView);
            batchRun.Name = "discoveryBatchRun";
            batchRun.Text = "담은 상품 일괄 진행";
            batchRun.Width = 276; batchRun.Height = 44;
            batchRun.BackColor = StudioTheme.Accent;
            batchRun.ForeColor = Color.White;
            batchRun.Click += async delegate { await RunBatch(); };
            batchPanel.Controls.Add(batchRun);
            var row = new FlowLayoutPanel { Width = 276, Height = 42, WrapContents = false };
            batchRemove.Name = "discoveryBatchRemove";
            batchRemove.Text = "선택 삭제";
            batchRemove.Width = 108; batchRemove.Height = 36;
            batchRemove.Click += delegate
            {
                // The list box rows mirror `basket` in order because RefreshBasket rebuilds them
                // from it, so the same index removes the right item.
                int i = basketView.SelectedIndex;
                if (i >= 0) { basket.RemoveAt(i); RefreshBasket(); }
            };
            row.Controls.Add(batchRemove);
            batchReport.Name = "discoveryBatchReport";
            batchReport.Text = "결과 파일 열기";
            batchReport.Width = 150; batchReport.Height = 36;
            batchReport.Click += delegate { if (File.Exists(batchReportPath)) external(batchReportPath); };
            row.Controls.Add(batchReport);
            batchPanel.Controls.Add(row);
            batchPanel.Controls.Add(Caption("상품을 눌러 추가하거나 목록 선택을 이용하세요.\n실패·중단한 항목은 다시 실행할 수 있어요.", 9, false, 42));
        }
        private void UpdateBatchActions()
        {
            bool busy = verification != null;
            batchMode.Enabled = ready && !busy;
            batchPick.Enabled = ready && !busy;
            basketView.Enabled = batchRemove.Enabled = !busy;
            // Queued, duplicate and skipped count as finished. Example: statuses queued and failed
            // enable the run button; all queued disables it.
            batchRun.Enabled = ready && !busy && basket.Any(delegate(DiscoveryBatchItem i)
            { return i.status != "queued" && i.status != "duplicate" && i.status != "skipped"; });
            batchReport.Enabled = !busy && File.Exists(batchReportPath);
        }
        /// <summary>
        /// Rebuilds the list from the basket and keeps the selected row in range. Example: row 4
        /// selected and 4 items left selects row 3; no selection (-1) selects row 0.
        /// </summary>
        private void RefreshBasket()
        {
            int selected = basketView.SelectedIndex;
            basketView.Items.Clear();
            foreach (DiscoveryBatchItem i in basket) basketView.Items.Add(i);
            if (basket.Count > 0) basketView.SelectedIndex = Math.Max(0, Math.Min(selected, basket.Count - 1));
            batchRun.Text = "담은 상품 " + basket.Count + "개 일괄 진행";
            if (!closing) UpdateBatchActions();
        }
        /// <summary>
        /// Normalizes the choice (which may throw), ignores a duplicate key silently, enforces the
        /// 200 cap, and switches batch mode on.
        /// </summary>
        public void AddBatchChoice(FallcentSelection choice)
        {
            choice = DiscoveryBatchPolicy.ReadChoice(choice, hotdeal);
            if (basket.Any(delegate (DiscoveryBatchItem i)
            { return DiscoveryBatchPolicy.Key(i.selection) == DiscoveryBatchPolicy.Key(choice); })) return;
            if (basket.Count >= 200) throw new Exception("한 번에 최대 200개까지 담을 수 있어요.");
            basket.Add(new DiscoveryBatchItem { selection = choice });
            // CheckedChanged fires only when the value actually changes, so adding to a basket
            // that is already on does not hide controls again.
            batchMode.Checked = true;
            RefreshBasket();
        }
        /// <summary>
        /// Reads every visible product link on the current listing page, shows them in a picker,
        /// and adds the picked ones to the basket.
        /// </summary>
        private async Task PickBatchFromPage()
        {
            if (!ready || verification != null) return;
            // A WinForms synchronization context is installed when none is present, so
            // continuations after the await run on the UI thread.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                // Default site: visible links to the short-link origin with exactly one path
                // segment (for example "/abc" splits into "" and "abc") that contain a paragraph
                // or an image with alt text, capped at 200.
                const string strict = "(()=>[...document.querySelectorAll('a[href]')].filter(a=>a.getClientRects().length&&new URL(a.href).origin==='https://fcnt.link'&&new URL(a.href).pathname.split('/').length===2&&a.querySelector('p,img[alt]')).slice(0,200).map(a=>({name:a.querySelector('p')?.innerText||a.querySelector('img[alt]')?.alt||'',image:a.querySelector('img')?.src||'',price:[...a.querySelectorAll('span')].find(s=>/^[0-9][0-9,]*원$/.test(s.innerText.replaceAll(' ','').trim()))?.innerText||'',source:location.href,discoveryUrl:a.href,purchaseUrl:a.href,vendorItemId:''})))()";
                // Hotdeal: same-origin links under the listing path whose path ends in -v followed
                // by digits; those digits become vendorItemId, so "-v123/" gives "123".
                const string hot = "(()=>[...document.querySelectorAll('a[href]')].filter(a=>a.getClientRects().length&&new URL(a.href).origin===location.origin&&decodeURIComponent(new URL(a.href).pathname).startsWith('/쿠팡최저가/')&&/-v[0-9]+[/]?$/.test(new URL(a.href).pathname)).slice(0,200).map(a=>({name:a.querySelector('h2,h3')?.innerText||a.querySelector('img[alt]')?.alt||a.innerText.trim().split(String.fromCharCode(10))[0],price:'',image:'',source:location.href,discoveryUrl:a.href,purchaseUrl:'',vendorItemId:decodeURIComponent(new URL(a.href).pathname).match(/-v([0-9]+)[/]?$/)?.[1]||''})))()";
                string script = hotdeal ? hot : strict;
                string origin = browser.CoreWebView2.Source;
                FallcentSelection[] parsed = Logic.Json.Deserialize<FallcentSelection[]>(
                    await browser.CoreWebView2.ExecuteScriptAsync(script));
                if (closing || origin != browser.CoreWebView2.Source) return;
                if (parsed == null || parsed.Length == 0)
                    throw new Exception("현재 화면에 선택 가능한 상품 목록이 없어요. ‘처음 / 새로고침’에서 목록을 열어 주세요.");
                // Entries that fail normalization are skipped, and duplicates by key are dropped
                // before the picker opens.
                var choices = new List<FallcentSelection>();
                foreach (FallcentSelection raw in parsed)
                {
                    try
                    {
                        FallcentSelection value = DiscoveryBatchPolicy.ReadChoice(raw, hotdeal);
                        if (!choices.Any(delegate (FallcentSelection x)
                        { return DiscoveryBatchPolicy.Key(x) == DiscoveryBatchPolicy.Key(value); })) choices.Add(value);
                    }
                    catch { }
                }
                using (var picker = new DiscoveryPickForm(choices))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK)
                    {
                        // Only picks not already in the basket are counted, and the cap is checked
                        // before any are added, so the basket is never filled partway.
                        int requested = picker.SelectedItems.Count(delegate (FallcentSelection i)
                        { return !basket.Any(delegate (DiscoveryBatchItem b)
                        { return DiscoveryBatchPolicy.Key(b.selection) == DiscoveryBatchPolicy.Key(i); }); });
                        if (basket.Count + requested > 200) throw new Exception("한 번에 최대 200개까지 담을 수 있어요. 선택 수를 줄여 주세요.");
                        foreach (FallcentSelection item in picker.SelectedItems) AddBatchChoice(item);
                    }
                }
                checkStatus.Text = "담은 상품 " + basket.Count + "개 · 일괄 진행을 누르면 내 링크와 글·디스코드 예약을 차례로 만들어요.";
            }
            catch (Exception exc) { if (!closing) checkStatus.Text = exc.Message; }
        }
        /// <summary>
        /// The default site's choices already carry a purchase URL and are returned as they are. A
        /// hotdeal choice is opened in the browser, and the detail read from the page must keep the
        /// vendorItemId seen in the list. The temporary handlers are always removed in the finally.
        /// </summary>
        private async Task<FallcentSelection> ResolveBatchChoice(FallcentSelection choice, CancellationToken ct)
        {
            if (!hotdeal) return choice;
            var pending = new TaskCompletionSource<bool>();
            ulong navigationId = 0;
            // Tracks the navigation whose URI equals the choice's detail address.
            EventHandler<CoreWebView2NavigationStartingEventArgs> start = delegate (object s, CoreWebView2NavigationStartingEventArgs e)
            {
                if (Uri.Equals(new Uri(e.Uri), new Uri(choice.discoveryUrl))) navigationId = e.NavigationId;
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> complete = delegate (object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (navigationId == 0 || e.NavigationId != navigationId) return;
                // A successful load whose vendor id does not match leaves the wait running, until
                // a matching completion or the 25-second timeout.
                if (!e.IsSuccess) pending.TrySetException(new Exception("상품 상세 이동 실패: " + e.WebErrorStatus));
                else if (HotdealPolicy.Vendor(browser.CoreWebView2.Source) == choice.vendorItemId)
                    pending.TrySetResult(true);
            };
            browser.CoreWebView2.NavigationStarting += start;
            browser.CoreWebView2.NavigationCompleted += complete;
            try
            {
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cancellation.CancelAfter(TimeSpan.FromSeconds(25));
                    using (cancellation.Token.Register(delegate { pending.TrySetCanceled(); }))
                    {
                        browser.CoreWebView2.Navigate(choice.discoveryUrl);
                        await pending.Task;
                    }
                }
                // The outer token is checked again because the linked timeout alone does not say
                // whether the user stopped.
                ct.ThrowIfCancellationRequested();
                FallcentSelection selection = HotdealPolicy.Read(await browser.CoreWebView2.ExecuteScriptAsync(HotdealPolicy.DetailScript), browser.CoreWebView2.Source);
                // A different option on the detail page fails this item rather than posting the
                // wrong product.
                if (selection.vendorItemId != choice.vendorItemId) throw new Exception("담은 상품의 옵션과 상세 옵션이 달라요.");
                return selection;
            }
            finally
            {
                browser.CoreWebView2.NavigationStarting -= start;
                browser.CoreWebView2.NavigationCompleted -= complete;
            }
        }
        /// <summary>
        /// Processes every unfinished basket item in order. For each it resolves the choice, gets
        /// the store address through redirect capture and hands both to the execute callback. Each
        /// outcome is mapped to a status, and the report file is saved before and after every item.
        /// </summary>
        public async Task RunBatch()
        {
            if (batchRunning || verification != null || !ready) return;
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Same finished rule as UpdateBatchActions, so failed, stopped and cancelled items run
            // again on the next start.
            DiscoveryBatchItem[] todo = basket.Where(delegate(DiscoveryBatchItem i)
            { return i.status != "queued" && i.status != "duplicate" && i.status != "skipped"; }).ToArray();
            if (todo.Length == 0) return;
            if (batchBegin == null || batchExecute == null)
            {
                checkStatus.Text = "일괄 처리 연결을 확인하지 못했어요. 창을 닫고 다시 열어 주세요.";
                return;
            }
            var cancellation = new CancellationTokenSource();
            verification = cancellation; batchRunning = true; UpdateActions();
            DiscoveryBatchRecord record = null;
            string summary = "일괄 작업을 시작하지 않았어요.";
            DiscoveryBatchItem current = null;
            int position = 0;
            // Every 300 ms the status shows the position and the current item's stage, so changes
            // made to item.stage during the awaits show up.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate
            {
                if (!closing && current != null)
                    checkStatus.Text = position + " / " + todo.Length + " · " + current.selection.name + "\n" + current.stage;
            };
            timer.Start();
            // Writes the record as JSON through DiscordFiles.Atomic; before the record exists it
            // does nothing.
            Action save = delegate
            {
                if (record != null) DiscordFiles.Atomic(batchReportPath,
                    Encoding.UTF8.GetBytes(Logic.Json.Serialize(record)));
            };
            try
            {
                // A false answer ends the run here with a summary; the finally still runs.
                if (!await batchBegin(this, cancellation.Token))
                {
                    summary = "일괄 시작을 취소했어요. 기존 글과 예약은 유지돼요.";
                    return;
                }
                cancellation.Token.ThrowIfCancellationRequested();
                // items refers to the live basket list, so later saves write the updated statuses
                // without copying.
                record = new DiscoveryBatchRecord
                {
                    source = SiteName,
                    startedAt = DateTimeOffset.Now.ToString("o"),
                    before = batchSnapshot == null ? null : batchSnapshot(),
                    items = basket
                };
                // A timestamp plus a GUID keeps report names unique even for two batches started
                // within one second.
                batchReportPath = Path.Combine(Logic.DataDir, "discovery-batches",
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json");
                save();
                for (int n = 0; n < todo.Length; n++)
                {
                    DiscoveryBatchItem item = todo[n]; current = item; position = n + 1;
                    // Checked after current and position are set, so a stop between items ends the
                    // loop without touching the next item.
                    if (cancellation.IsCancellationRequested) break;
                    item.status = "working"; item.stage = "상품 주소 확인";
                    item.message = "";
                    RefreshBasket();
                    checkStatus.Text = (n + 1) + " / " + todo.Length + " · " + item.selection.name +
                        "\n상품·옵션과 원본 주소를 확인하는 중…";
                    try
                    {
                        save();
                        // The resolved selection replaces the basket entry and the form's
                        // selection, so later steps and the report use the detail page's data.
                        selected = await ResolveBatchChoice(item.selection, cancellation.Token);
                        item.selection = selected;
                        selectedName.Text = selected.name;
                        // Manual links are not allowed here, and because batchRunning is set the
                        // browser is not sent back after each resolution.
                        item.originalUrl = CoupangBrowserPolicy.ProductUrl(
                            await ResolveSelectedOriginal(cancellation.Token, false));
                        cancellation.Token.ThrowIfCancellationRequested();
                        CoupangPartnersApi.MatchVendor(item.originalUrl, selected.vendorItemId);
                        await batchExecute(item, item.originalUrl, cancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A user stop marks this item cancelled and ends the loop; a cancel with
                        // the user token untouched is the 25-second timeout and fails only this
                        // item.
                        if (cancellation.IsCancellationRequested)
                        { item.status = "cancelled"; item.message = "사용자가 중단했어요."; break; }
                        item.status = "failed";
                        item.message = "상품 주소 확인 시간이 지났어요. 이 항목만 다시 실행해 주세요.";
                    }
                    catch (CoupangProductRestrictedException exc)
                    { item.status = "skipped"; item.message = exc.Message; }
                    catch (DiscoveryBatchStopException exc)
                    {
                        item.status = "failed"; item.message = exc.Message;
                        // A stop exception fails this item and marks every later item stopped, so
                        // they are left for a later run.
                        foreach (DiscoveryBatchItem rest in todo.Skip(n + 1))
                        {
                            rest.status = "stopped";
                            rest.message = "링크 발급·계정 상태를 먼저 확인한 뒤 다시 실행하세요.";
                        }
                        break;
                    }
                    catch (Exception exc) { if (item.status != "queued") { item.status = "failed"; item.message = exc.Message; } }
                    finally { RefreshBasket(); }
                    save();
                }
                // After a user stop, items still pending or working are marked cancelled so none
                // is left looking in progress.
                if (cancellation.IsCancellationRequested)
                {
                    foreach (DiscoveryBatchItem i in todo.Where(delegate(DiscoveryBatchItem x)
                    { return x.status == "pending" || x.status == "working"; }))
                    { i.status = "cancelled"; i.message = "아직 처리하지 않고 중단했어요."; }
                }
                // Counts cover the whole basket, not only this run. Example: queued, queued,
                // failed, stopped gives 2 scheduled, 0 existing, 0 restricted, 1 failed and 1
                // stopped or waiting.
                summary = "일괄 결과 · 예약 " + basket.Count(delegate(DiscoveryBatchItem i) { return i.status == "queued"; }) +
                    "개 / 기존 예약 " + basket.Count(delegate(DiscoveryBatchItem i) { return i.status == "duplicate"; }) +
                    "개 / 발급 제한 " + basket.Count(delegate(DiscoveryBatchItem i) { return i.status == "skipped"; }) +
                    "개 / 실패 " + basket.Count(delegate(DiscoveryBatchItem i) { return i.status == "failed"; }) +
                    "개 / 중단·대기 " + basket.Count(delegate(DiscoveryBatchItem i) { return i.status == "cancelled" || i.status == "stopped"; }) +
                    "개. 결과 파일에서 상품별 원인과 생성 글을 확인하세요.";
            }
            catch (OperationCanceledException) { summary = "일괄 작업을 중단했어요. 이미 저장된 디스코드 예약은 유지돼요."; }
            catch (Exception exc) { summary = "일괄 처리 중지: " + exc.Message + " 이미 저장된 예약은 디스코드 목록에서 확인하세요."; }
            finally
            {
                // The timer stops first, then the finish time is written and saved; a save error
                // is appended to the summary instead of being thrown.
                timer.Stop(); timer.Dispose();
                if (record != null)
                {
                    record.finishedAt = DateTimeOffset.Now.ToString("o");
                    try { save(); } catch (Exception exc) { summary += " 결과 파일 저장 실패: " + exc.Message; }
                }
                if (batchEnd != null) batchEnd(summary);
                // The busy flags are cleared before the controls refresh, so UpdateActions
                // re-enables everything.
                batchRunning = false; verification = null; cancellation.Dispose();
                if (!closing)
                {
                    RefreshBasket(); UpdateActions();
                    checkStatus.Text = summary;
                }
                // A close requested during the batch happens only after its state is cleared.
                if (batchClosePending && !IsDisposed)
                {
                    batchClosePending = false; Close();
                }
            }
        }
    }
}
