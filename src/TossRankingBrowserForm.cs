/*
 * The Toss ranking window: lists the share-link API's best sellers page by page and returns the
 * item the user picks as SelectedId and SelectedName. The caller issues the link and imports it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ThreadsWriter
{
    /// <summary>
    /// Shows a paged list of popular items fetched from TossShareLinkApi.Popular and, when the user
    /// picks one, stores its id and name and sets DialogResult to OK. The first page loads when the
    /// form is shown and each further page on the 'more' button, with the cursor from each page
    /// feeding the next request. Closing the form cancels the token that every load shares.
    /// </summary>
    public sealed class TossRankingBrowserForm : Form
    {
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 28, Text = "토스 인기상품을 불러오는 중…" };
        private readonly Button more = new Button { Text = "더 보기", Enabled = false }, choose = new Button { Text = "이 상품 가져오기", Width = 140 };
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// An empty cursor asks for the first page; each loaded page replaces it with its
        /// nextCursor.
        /// </summary>
        private string cursor = "";
        public string SelectedId { get; private set; } = "";
        public string SelectedName { get; private set; } = "";

        public TossRankingBrowserForm()
        {
            Text = "토스 인기상품 순위"; Width = 640; Height = 560; StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(choose); buttons.Controls.Add(more);
            Controls.Add(list); Controls.Add(status); Controls.Add(buttons);
            more.Click += async delegate { await LoadPage(); };
            choose.Click += delegate { Choose(); };
            list.DoubleClick += delegate { Choose(); };
            Shown += async delegate { await LoadPage(); };
            // Cancelling lets a pending Popular call stop, and LoadPage ignores the resulting
            // OperationCanceledException.
            FormClosed += delegate { closing.Cancel(); };
        }

        private async System.Threading.Tasks.Task LoadPage()
        {
            // Disabled during the request so a second click cannot fetch the same cursor twice;
            // only a successful page turns it back on, so after an error it stays off.
            more.Enabled = false;
            try
            {
                var page = await TossShareLinkApi.Popular(cursor, closing.Token);
                // The await can resume after the window was closed and disposed, and touching its
                // controls then would throw.
                if (IsDisposed) return;
                foreach (var item in page.items) list.Items.Add(new Row(item));
                cursor = page.nextCursor; more.Enabled = page.hasNext;
                status.Text = list.Items.Count == 0 ? "표시할 상품이 없어요." : "상품을 고른 뒤 ‘이 상품 가져오기’를 눌러 주세요.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
        }

        private void Choose()
        {
            // Reached from both the button and a double-click; with nothing selected it only
            // updates the status line.
            var row = list.SelectedItem as Row; if (row == null) { status.Text = "상품을 먼저 골라 주세요."; return; }
            SelectedId = row.Item.id; SelectedName = row.Item.name; DialogResult = DialogResult.OK;
        }

        private sealed class Row
        {
            public readonly TossPopularItem Item;
            public Row(TossPopularItem item) { Item = item; }
            /// <summary>
            /// List text of a row, for example rank 3, name "X" and price 12900 give "3. X ·
            /// 12900".
            /// </summary>
            public override string ToString() { return Item.rank + ". " + Item.name + " · " + Item.salePrice; }
        }
    }
}
