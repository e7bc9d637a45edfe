/*
 * The styled body as the web page and the saved draft carry it: paragraphs of text runs. Public
 * fields with defaults so JavaScriptSerializer reads and writes them by name and a missing key
 * keeps the plain style (left aligned, 18 px, ink colour). RichBody.Check validates them.
 */
namespace ThreadsWriter
{
    public sealed class RichDocument { public RichParagraph[] paragraphs = new RichParagraph[0]; }
    /// <summary>align is one of left, center, right or justify.</summary>
    public sealed class RichParagraph { public string align = "left"; public RichRun[] runs = new RichRun[0]; }
    /// <summary>One piece of text without line breaks; size 12 to 48, colour as #RRGGBB.</summary>
    public sealed class RichRun { public string text = ""; public bool bold, italic, underline; public int size = 18; public string color = "#25232e"; }
}
