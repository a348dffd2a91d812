/*
 * Keeps a check-on-click menu open after one of its items is clicked, so several checks can be
 * toggled in one visit. The table maps each registered drop-down to the item last clicked in it,
 * starting with the drop-down itself, and Closing reads that entry to decide.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections;

namespace Quarelix.Core.UI {
    public static class ToolStripDropDownEx {

        private static Hashtable htMenu = new Hashtable();

        public static void PreventCloseOnCheckChanged(this ToolStripDropDown menu) {
            menu.Closing += menu_Closing;
            menu.ItemClicked += menu_ItemClicked;
            menu.Disposed += (sender, e) =>
            {
                htMenu.Remove(menu);
            };
            htMenu[menu] = menu;
        }

        static void menu_ItemClicked(object sender, ToolStripItemClickedEventArgs e) {
            ToolStripItem ti = e.ClickedItem;
            // For an item in a submenu, the owner item's DropDown is the list that holds the
            // clicked item; otherwise the item's own strip is used.
            ToolStripMenuItem ownerMenu = ti.OwnerItem as ToolStripMenuItem;
            ToolStripDropDown td = null;
            if (ownerMenu != null)
                td = ownerMenu.DropDown;
            else
                td = ti.Owner as ToolStripDropDown;
            if (td != null && htMenu.ContainsKey(td))
                htMenu[td] = ti;      
        }

        static void menu_Closing(object sender, ToolStripDropDownClosingEventArgs e) {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) {
                // Until a menu item has been clicked, the stored value is the drop-down itself, so
                // the cast yields null and the close goes ahead.
                ToolStripMenuItem item = htMenu[sender] as ToolStripMenuItem;
                if (item != null && item.CheckOnClick)
                    e.Cancel = true;
            }
        }
    }
}
