namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    /// <summary>
    /// An item of the combos and of the entities list: Text is shown, Value holds the record id or
    /// the entity row.
    /// </summary>
    public class ComboBoxItem
    {
        public string Text;
        public object Value;

        public ComboBoxItem(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
