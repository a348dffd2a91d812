/*
 * Extends the standard item-check event data with the typed item, set once at construction, and a
 * settable Cancel flag for handlers.
 */
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    public class ItemCheckEventArgs2<T> : System.Windows.Forms.ItemCheckEventArgs
    {
        public ItemCheckEventArgs2(int index, CheckState newCheckValue, CheckState currentValue, T item) : base(index, newCheckValue, currentValue)
        {
            this.Item = item;
        }

        public T Item { get; private set; }

        public bool Cancel { get; set; }
    }
}
