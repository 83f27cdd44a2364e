namespace Localization
{
    /// <summary>
    /// A text with its translation id. No translations exist, so Translated is the given text.
    /// </summary>
    public class LString
    {
        private readonly string id;
        private readonly string text;

        public string Translated
        {
            get { return text; }
        }

        public LString(string id, string text)
        {
            this.id = id;
            this.text = text;
        }
    }
}
