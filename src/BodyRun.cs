/*
 * Holds one styled run of body text: its string plus bold and italic flags.
 */
namespace ThreadsWriter
{
    public sealed class BodyRun
    {
        public string Text;
        public bool Bold;
        public bool Italic;
        public BodyRun(string text, bool bold, bool italic)
        {
            Text = text; Bold = bold; Italic = italic;
        }
    }
}
