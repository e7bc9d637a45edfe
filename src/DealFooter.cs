/*
 * Keeps a deal post's closing notice and hashtags apart from its main text. The main text is what
 * DealPost.Build makes (product, prices, disclosure and link); the notice and the tags are copied
 * separately from the 안내·해시태그 tab. Older drafts carried them at the end of the body, as
 * DealPost.WithHashtags appended them, so Separate moves such a trailing block back into the
 * draft's dealNotice and hashtags.
 */
using System;

namespace ThreadsWriter
{
    public static class DealFooter
    {
        /// <summary>The three closing lines that a new draft uses as its notice.</summary>
        public const string DefaultNotice = DealPost.ClosingFirst + "\n\n" + DealPost.ClosingMiddle + "\n\n" + DealPost.ClosingLast;

        public static string MainText(Draft d) { return Split(d.body, d.dealNotice)[0]; }
        /// <summary>Without a draft only the default notice is recognised.</summary>
        public static string MainText(string body) { return Split(body, null)[0]; }

        /// <summary>
        /// Copy text of the footer tab: the notice (the default one when null), a blank line and
        /// the hashtags. Either part may be empty.
        /// </summary>
        public static string Text(Draft d)
        {
            string notice = (d.dealNotice ?? DefaultNotice).Replace("\r\n", "\n").Trim(), tags = (d.hashtags ?? "").Trim();
            return notice + (notice != "" && tags != "" ? "\n\n" : "") + tags;
        }

        /// <summary>
        /// Deal drafts only. A trailing hashtag block becomes the draft's hashtags and a trailing
        /// notice (the draft's own or the default one) becomes its dealNotice; the body keeps the
        /// main text and its style is remapped to it. A body without such a block is left as is.
        /// </summary>
        public static void Separate(Draft d)
        {
            if (!DealPost.Applies(d)) return;
            string[] parts = Split(d.body, d.dealNotice);
            if (parts[1] == "" && parts[2] == "") return;
            if (parts[1] != "") d.dealNotice = parts[1];
            if (parts[2] != "") d.hashtags = parts[2];
            d.body = parts[0]; d.bodyStyle = RichBody.Remap(d.bodyStyle, d.body);
        }

        /// <summary>
        /// Returns main text, notice and hashtags. The hashtags are the trailing block that
        /// DealPost.FooterHashtags finds; the notice must end the rest exactly.
        /// </summary>
        static string[] Split(string body, string notice)
        {
            string text = (body ?? "").Replace("\r\n", "\n").TrimEnd();
            string tags = DealPost.FooterHashtags(text);
            if (tags != "") text = DealPost.WithHashtags(text, "");
            string found = "";
            foreach (string n in new[] { (notice ?? "").Replace("\r\n", "\n").Trim(), DefaultNotice })
                if (n != "" && text.EndsWith(n, StringComparison.Ordinal)) { found = n; text = text.Substring(0, text.Length - n.Length).TrimEnd(); break; }
            return new[] { text, found, tags };
        }
    }
}
