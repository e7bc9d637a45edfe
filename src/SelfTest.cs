/*
 * The --self-test mode: a quick offline check of the program's own rules (unit prices, prices,
 * plain/rich body conversion, deal post building and footer handling, links and link comments,
 * hashtags, AI and shortcut settings). No network, no AI and no files are touched. Run throws on
 * the first rule that does not hold, naming it; returning normally means PASS.
 */
using System;
using System.Linq;

namespace ThreadsWriter
{
    public static class Tests
    {
        public static void Run()
        {
            string basis;
            // Unit prices: a count, a weight scaled to 100 g, and a container that is refused.
            Check(UnitPricing.Calculate("국산 김자반 30개", "10,000원", out basis) == "1개당 약 333원" && basis.StartsWith(UnitPricing.Calculated), "UnitPricing count");
            Check(UnitPricing.Calculate("햅쌀 1.5kg", "9000", out basis) == "100g당 600원", "UnitPricing weight");
            Check(UnitPricing.Calculate("스텐 텀블러 500ml", "15000", out basis) == "" && basis == "", "UnitPricing container");
            Check(UnitPricing.Safe("1개당 약 333원") == "1개당 약 333원" && UnitPricing.Safe("<b>") == "", "UnitPricing.Safe");
            Check(DealPost.Money("28900 원") == "28,900원" && DealPost.Money(" ") == "", "DealPost.Money");
            Throws(() => DealPost.Money("2,89"), "DealPost.Money grouping");

            // Plain text and the styled body.
            Check(BodyFormatting.Plain("a **b** *c*") == "a b c" && BodyFormatting.GeneratedPlain("x **y") == "x y", "BodyFormatting.Plain");
            RichDocument plain = RichBody.Plain("첫 줄\r\n둘째 줄");
            Check(plain.paragraphs.Length == 2 && RichBody.Text(RichBody.Check(plain)) == "첫 줄\n둘째 줄", "RichBody.Plain round trip");
            Check(RichBody.Html(RichBody.Plain("<b>&")).Contains("&lt;b&gt;&amp;"), "RichBody.Html encoding");
            var styled = new RichDocument { paragraphs = new[] { new RichParagraph { align = "center", runs = new[] { new RichRun { text = "굵게", bold = true, size = 24 }, new RichRun { text = " 보통" } } } } };
            RichDocument moved = RichBody.Remap(styled, "굵게 보통 추가");
            Check(RichBody.Text(moved) == "굵게 보통 추가" && moved.paragraphs[0].runs[0].bold && moved.paragraphs[0].align == "center", "RichBody.Remap");
            Throws(() => RichBody.Check(new RichDocument { paragraphs = new[] { new RichParagraph { runs = new[] { new RichRun { text = "x", size = 50 } } } } }), "RichBody.Check size");
            Throws(() => RichBody.Check(new RichDocument { paragraphs = new[] { new RichParagraph { align = "middle" } } }), "RichBody.Check align");

            // Links and the link comment.
            const string coupang = "https://link.coupang.com/a/test";
            string url = Logic.Link(coupang).AbsoluteUri;
            Throws(() => Logic.Link("링크 아님"), "Logic.Link rejects text");
            var post = new Draft { link = coupang, product = "국산 김자반 30개" };
            string reply = Logic.Reply(post);
            Check(reply.Contains(Logic.DisclosureFor(url)) && reply.Contains(url), "Logic.Reply");

            // Deal post: build, validate, hashtag block and footer separation.
            var deal = new Draft { contentMode = "deal", link = coupang, product = "국산 김자반 30개", regularPrice = "12,000", salePrice = "10000", discountRate = "16%" };
            var built = DealPost.Build(deal);
            deal.title = built["title"]; deal.body = built["body"]; deal.unitPrice = built["unitPrice"];
            Check(deal.body.Contains("↳ 할인가 : 10,000원") && deal.body.Contains("1개당 약 333원") && DealPost.Validate(deal) == "", "DealPost.Build/Validate");
            Check(RichBody.Text(DealPost.Format(deal, deal.body)) == deal.body, "DealPost.Format");
            var broken = WritingService.Clone(deal); broken.body = broken.body.Replace(url, "");
            Check(DealPost.Validate(broken) != "", "DealPost.Validate link");
            string tagged = DealPost.WithHashtags(DealPost.WithHashtags(deal.body, "#김자반 #반찬"), "#밥도둑");
            Check(DealPost.FooterHashtags(tagged) == "#밥도둑" && !tagged.Contains("#반찬"), "DealPost.WithHashtags");
            var old = WritingService.Clone(deal); old.hashtags = ""; old.body = DealPost.WithHashtags(deal.body + "\n\n" + DealFooter.DefaultNotice, "#김자반 #반찬");
            Check(DealFooter.MainText(old) == deal.body, "DealFooter.MainText");
            DealFooter.Separate(old);
            Check(old.body == deal.body && old.hashtags == "#김자반 #반찬" && old.dealNotice == DealFooter.DefaultNotice, "DealFooter.Separate");
            Check(DealFooter.Text(old) == DealFooter.DefaultNotice + "\n\n#김자반 #반찬", "DealFooter.Text");

            // Hashtags.
            var tags = new Draft { hashtagLimit = 5, product = "국산 김자반 30개" };
            Check(HashtagSuggestions.Clean("#a #b#a x #c", tags) == "#a #b #c" && HashtagSuggestions.Clean(null, tags) == "", "HashtagSuggestions.Clean");
            Check(HashtagSuggestions.Clean(string.Join(" ", Enumerable.Range(1, 40).Select(i => "#t" + i)), tags).Split(' ').Length == 5, "HashtagSuggestions.Clean limit");
            Check(HashtagSuggestions.Suggest(tags).Contains("#김자반") && !HashtagSuggestions.Suggest(tags).Contains("#30개"), "HashtagSuggestions.Suggest");
            Check(HashtagSuggestions.AddSchema("{\"type\":\"object\",\"properties\":{},\"required\":[]}").Contains("\"required\":[\"hashtags\"]"), "HashtagSuggestions.AddSchema");

            // AI and shortcut settings.
            AiSettings ai = AiRuntime.Validate(new AiSettings { model = " GPT-6-Sol ", effort = "High" });
            Check(ai.model == "gpt-6-sol" && ai.effort == "high", "AiRuntime.Validate");
            Throws(() => AiRuntime.Validate(new AiSettings { effort = "extreme" }), "AiRuntime.Validate effort");
            Check(SiteLinkSettingsStore.Validate(SiteLinkSettings.Defaults()).NaverUrl == "https://blog.naver.com/sample_writer", "SiteLinkSettingsStore.Validate");
            Throws(() => SiteLinkSettingsStore.ValidateAddress("x", "http://example.com/"), "SiteLinkSettingsStore http");
            Throws(() => SiteLinkSettingsStore.ValidateAddress("x", "https://example.com:8443/"), "SiteLinkSettingsStore port");
        }

        static void Check(bool ok, string rule) { if (!ok) throw new Exception("self-test failed: " + rule); }

        /// <summary>Passes only when the action throws.</summary>
        static void Throws(Action action, string rule)
        {
            try { action(); } catch { return; }
            throw new Exception("self-test failed (no error): " + rule);
        }
    }
}
