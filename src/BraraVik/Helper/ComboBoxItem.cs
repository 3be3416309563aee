/*
 * Holds an integer key together with the text shown for it.
 */
namespace BraraVik.Helper
{
    public class ComboBoxItem
    {
        public int Key { get; set; }
        public string DisplayedText { get; set; }
    }
}
