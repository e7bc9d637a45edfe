/*
 * Downloads a product image through the injected delegate, letterboxes it into a 320×240 white
 * bitmap, shows it above a status label, and keeps a PNG data URI of that bitmap. SetUrl cancels
 * any earlier load, clears the picture and starts a new LoadImage task. Each load owns its own
 * token source, and that source is kept in `active`. A load's result is dropped unless it is still
 * the active request for the current url. A hidden control defers loading until it becomes
 * visible, unless LoadWhenHidden is set. WritingCandidate and EditRequest only hold draft
 * suggestion fields and a request over one part of a draft.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ThreadsWriter
{
    public sealed class ProductPreview : UserControl
    {
        readonly PictureBox picture;
        readonly Label state;
        readonly Func<string, CancellationToken, Task<ProductImage>> download;
        /// <summary>
        /// Token source of the running load, or null when none runs; only the load that owns it
        /// sets it back to null.
        /// </summary>
        CancellationTokenSource active;
        readonly System.Collections.Generic.List<Task> pending = new System.Collections.Generic.List<Task>();
        string url = "", cachedUrl = "";
        ProductImage cached;
        public bool LoadWhenHidden;
        string previewData = "";
        public string PreviewStatus { get { return state.Text; } }
        public string PreviewData() { return previewData; }
        /// <summary>
        /// A cancelled load stays counted here until its task finishes, so this can remain true
        /// briefly after a cancel.
        /// </summary>
        public bool IsLoading { get { return active != null || System.Linq.Enumerable.Any(pending, delegate(Task task) { return !task.IsCompleted; }); } }
        /// <summary>
        /// Returns an image only when value matches the target of the last successful download; any
        /// other value, including an empty one, gives null.
        /// </summary>
        public ProductImage Cached(string value) { return value == cachedUrl ? cached : null; }

        public ProductPreview(Func<string, CancellationToken, Task<ProductImage>> downloader)
        {
            download = downloader;
            picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = "상품 이미지 미리보기"
            };
            state = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("맑은 고딕", 8F),
                AccessibleName = "이미지 미리보기 상태"
            };
            Dock = DockStyle.Fill;
            Margin = new Padding(10, 0, 0, 4);
            BackColor = Color.White;
            BorderStyle = BorderStyle.None;
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(3)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.Controls.Add(picture, 0, 0);
            layout.Controls.Add(state, 0, 1);
            Controls.Add(layout);
            state.Text = "링크를 불러오면 상품 이미지가 보여요";
            // Runs a load that was deferred while hidden, but not if one is already running or the
            // current url is already cached.
            VisibleChanged += delegate
            {
                if (Visible && url != "" && active == null && cachedUrl != url) SetUrl(url);
            };
        }

        void ClearImage()
        {
            previewData = "";
            // The image is detached from the box before it is disposed, so the box never holds a
            // disposed bitmap.
            var previous = picture.Image;
            picture.Image = null;
            if (previous != null) previous.Dispose();
        }

        public void SetUrl(string value)
        {
            if (IsDisposed) return;
            url = Logic.ImageUrl(value);
            // The old load then either sees its cancelled token or finds that it is no longer
            // `active`, so it drops its result.
            if (active != null) active.Cancel();
            cached = null;
            cachedUrl = "";
            ClearImage();
            if (url == "") { state.Text = "링크를 불러오면 상품 이미지가 보여요"; return; }
            if (!Visible && !LoadWhenHidden) { state.Text = "이미지 불러오기 대기"; return; }
            var request = new CancellationTokenSource();
            active = request;
            state.Text = "이미지 불러오는 중…";
            // Completed tasks are pruned here, so the list holds only loads that may still be
            // running.
            pending.RemoveAll(delegate(Task task) { return task.IsCompleted; });
            pending.Add(LoadImage(url, request));
        }

        async Task LoadImage(string target, CancellationTokenSource request)
        {
            try
            {
                var image = await download(target, request.Token);
                // Discards a result whose download finished without observing the cancel.
                request.Token.ThrowIfCancellationRequested();
                if (IsDisposed || active != request || url != target) return;
                cached = image;
                cachedUrl = target;
                using (var input = new System.IO.MemoryStream(image.Bytes))
                using (var source = Image.FromStream(input, false, true))
                {
                    var scaled = new Bitmap(320, 240);
                    using (var graphics = Graphics.FromImage(scaled))
                    {
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The scale factor is the smaller of the two fits. For a 100×400 image it
                        // is min(3.2, 0.6) = 0.6, so the image is drawn 60×240 at x = 130. Smaller
                        // images are scaled up.
                        var ratio = Math.Min(320 / (float)source.Width, 240 / (float)source.Height);
                        var width = source.Width * ratio;
                        var height = source.Height * ratio;
                        graphics.DrawImage(source, (320 - width) / 2, (240 - height) / 2, width, height);
                    }
                    // This also empties previewData, which is rebuilt just below from the new
                    // bitmap.
                    ClearImage();
                    picture.Image = scaled;
                    using (var preview = new System.IO.MemoryStream())
                    {
                        scaled.Save(preview, System.Drawing.Imaging.ImageFormat.Png);
                        previewData = "data:image/png;base64," + Convert.ToBase64String(preview.ToArray());
                    }
                }
                // Shows the dimensions carried by the downloaded ProductImage, not those of the
                // scaled bitmap.
                state.Text = image.Width + " × " + image.Height;
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (!IsDisposed && active == request && url == target)
                {
                    ClearImage();
                    // `cached` is set before decoding, so a non-null value means the download
                    // succeeded and only decoding or drawing failed.
                    state.Text = cached == null ? "미리보기 실패 · 이미지 열기" : "이 형식은 이미지 열기로 확인";
                }
            }
            finally
            {
                if (active == request) active = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Waits for every tracked load, including ones already cancelled, so their finally blocks
        /// have run when this completes.
        /// </summary>
        public async Task StopAsync()
        {
            if (active != null) active.Cancel();
            await Task.WhenAll(pending.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A load still running then finds IsDisposed or its cancelled token and stops
                // without touching the controls.
                if (active != null) active.Cancel();
                ClearImage();
                cached = null;
            }
            base.Dispose(disposing);
        }
    }

    public sealed class WritingCandidate
    {
        public string label = "", title = "", body = "", linkReply = "", conversationReply = "", practicalAction = "", hashtags = "";
        public BodyHighlight[] bodyHighlights = new BodyHighlight[0];
    }

    public sealed class EditRequest
    {
        public Draft draft;
        public string target = "body";
        public string operation = "rewrite";
        public int start, length;

        public string Original
        {
            get
            {
                // Any target other than "title" or "conversationReply" reads the body.
                if (target == "title") return draft.title;
                if (target == "conversationReply") return draft.conversationReply;
                return draft.body;
            }
        }
        /// <summary>
        /// A length of zero or less selects the whole text. Otherwise start and length must lie
        /// within Original, or Substring throws.
        /// </summary>
        public string Selected { get { return length <= 0 ? Original : Original.Substring(start, length); } }
    }
}
