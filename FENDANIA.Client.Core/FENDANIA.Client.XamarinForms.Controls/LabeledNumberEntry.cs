/*
 * Puts a NumberEntry under a LabeledView label and exposes it as Entry, so the quantity and its
 * limits are set on the inner entry. Focus hides the base method and focuses that entry.
 */
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// A labelled NumberEntry.
    /// </summary>
    public class LabeledNumberEntry : LabeledView
    {
        public NumberEntry Entry { get; }

        public bool SelectAllOnFocus
        {
            get => Entry.SelectAllOnFocus;
            set => Entry.SelectAllOnFocus = value;
        }

        public LabeledNumberEntry() : this(new NumberEntry())
        {
        }

        private LabeledNumberEntry(NumberEntry entry) : base(entry)
        {
            Entry = entry;
        }

        public new bool Focus()
        {
            return Entry.Focus();
        }
    }
}
