/*
 * Holds the state of the main studio window and builds it through a chain of constructor
 * overloads. The fields keep the form's input boxes, pickers, labels and buttons, flags for its
 * current mode, and delegate fields through which it reaches outside operations such as account
 * checks, image download and path choice, candidate choice and product or link lookups. The
 * shorter constructors each fill in one default and forward to a longer overload, so every public
 * constructor ends in the six-argument overload. Delegates marked readonly can be set only during
 * construction, while the other delegate fields can still be replaced after the form exists.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A compile-time constant, so its value is copied into every place that reads it, and a
        /// change takes effect only after rebuilding those places.
        /// </summary>
        private const string StudioUrl = "https://studio.threads-writer.example/index.html";
        private RichDocument bodyStyle;
        private TextBox imageAddress = new();
        private TextBox link = new();
        private TextBox product = new();
        private TextBox facts = new();
        private TextBox empathyTopic = new();
        private TextBox recommendedTitle = new();
        private TextBox body = new();
        private TextBox reply = new();
        private TextBox conversation = new();
        private TableLayoutPanel titlePanel;
        private RowStyle titleRow;
        private ProductPreview imagePreview;
        private ComboBox category = new();
        private ComboBox format = new();
        private ComboBox tone = new();
        private ComboBox contentMode = new();
        private TextBox ingredients = new();
        private Button generate;
        private Button lookup;
        private Button cancel;
        private Button open;
        private Button save;
        private Button loginButton;
        private Button installButton;
        private Button accountButton;
        private Button imageSave;
        /// <summary>
        /// This is a field rather than a local so that the token of a running operation stays
        /// reachable from other members of the form, not only from the method that started it.
        /// </summary>
        private CancellationTokenSource work;
        private bool dirty;
        private bool loading;
        private bool closePending;
        /// <summary>
        /// These readonly delegates come in through the constructor parameters. Assigning them
        /// after construction would not compile, so they keep the same target for the form's whole
        /// lifetime.
        /// </summary>
        private readonly Func<CancellationToken, Task<AccountStatus>> checkConnection;
        private readonly Action<string> openImage;
        private readonly Func<string, CancellationToken, Task<ProductImage>> downloadImage;
        private readonly Func<ProductImage, string, string> chooseImagePath;
        private readonly IWritingService writing;
        private Draft undoWriting;
        private ComboBox editTarget;
        private Button batchButton;
        private Button compareButton;
        private Button undoButton;
        private readonly Func<WritingCandidate[], bool, WritingCandidate> chooseCandidate;
        private ToolTip writingToolTip;
        private FlowLayoutPanel formatTools;
        private RowStyle formatToolsRow;
        private Button formatToggle;
        private bool formatExpanded;
        private TabControl writingPages;
        private TabControl inputTabs;
        private TabPage productTab;
        private TabPage settingsTab;
        private TableLayoutPanel settingsFields;
        private TableLayoutPanel footer;
        private Control empathyTopicField;
        private Control formatField;
        private Control toneField;
        private Label settingsHint;
        private SiteLinkSettings siteLinkSettings;
        private Button[] siteLinkButtons;
        private Button hashtagGenerate;
        private Button hashtagCopy;
        private ProgressBar activity;
        private Label hashtagHint;
        private bool tagsNeedRefresh;
        private WebView2 webStudio;
        private Panel webLoading;
        private System.Windows.Forms.Timer webPulse;
        private bool webReady;
        private bool webCommand;
        private long webAck;
        private TableLayoutPanel productFieldsLayout;
        private Control dealFieldsPanel;
        private PlannerDocument plannerDocument;
        private bool tossApiSettingsOpen;
        private Func<bool> tossReplaceConfirm;
        private bool tossRankingOpen;
        private bool unitPriceAuto;
        private bool unitPriceUpdating;
        private bool fallcentBrowserOpen;
        private Func<FallcentBrowserForm> fallcentFactory;
        private Func<FallcentBrowserForm> hotdealFactory;
        private bool coupangSettingsOpen;
        private TelegramDispatcher telegram;
        private System.Windows.Forms.Timer telegramTimer;
        private bool telegramPanelOpen;
        private bool telegramSettingsOpen;
        private Func<TelegramDispatcher> telegramFactory;
        private Func<TelegramSettingsForm> telegramSettingsFactory;
        private Func<bool> confirmTelegramTest;
        private DiscordDispatcher discord;
        private System.Windows.Forms.Timer discordTimer;
        private bool discordPanelOpen;
        private bool discordSettingsOpen;
        private DiscordDispatcher discordBlog;
        private Func<DiscordDispatcher> discordBlogFactory;
        private Func<DiscordDispatcher> discordFactory;
        private Func<DiscordBotSettingsForm> discordSettingsFactory;
        private Func<bool> confirmDiscordTest;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayPause;
        private ToolStripMenuItem telegramTrayPause;
        private ToolStripMenuItem naverTrayPause;
        private bool trayExitRequested;
        private bool trayNoticeShown;
        private bool trayCleaned;
        private bool updateDialogOpen;
        private Func<AppUpdateForm> updateDialogFactory;
        private NaverDispatcher naver;
        private System.Windows.Forms.Timer naverTimer;
        private bool naverPanelOpen;
        private Func<NaverDispatcher> naverFactory;
        private Func<bool> confirmNaverAbsent;
        private bool coupangBrowserPanelOpen;
        private Func<bool> coupangBrowserReplaceConfirm;
        private Func<string, bool> discoveryAccountConfirm;
        private CancellationTokenSource discoveryBatchWork;
        private Draft discoveryBatchBefore;

        /// <summary>
        /// Uses CodexSetup.CheckAsync and Logic.OpenImage as method-group defaults. The full path
        /// is MainForm() to (check, opener), then to (check, opener, ProductImages.DownloadAsync,
        /// null), then to the six-argument overload with a new WritingService and null. Every body
        /// in this chain is empty, so all setup happens in that last overload.
        /// </summary>
        public MainForm() : this(CodexSetup.CheckAsync, Logic.OpenImage)
        {
        }

        /// <summary>
        /// Lets a caller supply only the account check. The image opener still defaults to
        /// Logic.OpenImage.
        /// </summary>
        public MainForm(Func<CancellationToken, Task<AccountStatus>> check) : this(check, Logic.OpenImage)
        {
        }

        /// <summary>
        /// Adds ProductImages.DownloadAsync as the downloader and passes null for the path chooser.
        /// Callers who need to choose a path must use the four-argument overload.
        /// </summary>
        public MainForm(Func<CancellationToken, Task<AccountStatus>> check, Action<string> imageOpener)
            : this(check, imageOpener, ProductImages.DownloadAsync, null)
        {
        }

        /// <summary>
        /// Each form created through this overload gets its own new WritingService instance rather
        /// than sharing one with other forms. The last argument is passed as null. A constructor
        /// initializer runs before its own body, so the six-argument overload has finished before
        /// this empty body executes.
        /// </summary>
        public MainForm(
            Func<CancellationToken, Task<AccountStatus>> check,
            Action<string> imageOpener,
            Func<string, CancellationToken, Task<ProductImage>> downloader,
            Func<ProductImage, string, string> choosePath)
            : this(check, imageOpener, downloader, choosePath, new WritingService(), null)
        {
        }
    }
}
