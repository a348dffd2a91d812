/*
 * Keeps an editable list of strings: text typed in the box is trimmed and appended with Add, and
 * selected entries are removed with Remove. Button states follow the input, since Add is enabled
 * only for non-blank text and Remove only while something is selected. The List property copies
 * the items out and replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;

using Quarelix.Core.UI;

namespace Quarelix.NüHelp
{
    public class ListPanel : Pane
    {
        TextBox tb = new TextBox();
        Button btnAdd = new Button() { Text = "Add", AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false },
            btnRemove = new Button() { Text = "Remove", AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };

        ListBox listBox = new ListBox() { SelectionMode = SelectionMode.MultiExtended };

        public ListPanel()
        {
            Pane p0 = new Pane(0, tb, btnAdd, btnRemove);

            RCLayout layout = new RCLayout(1);
            layout.esf(listBox);
            layout[p0].fillX = 1;
            setLayout(layout);

            add(p0);
            add(listBox);

            // Selecting an item copies its text into the box. With no selection, SelectedItem is
            // null and the box becomes empty. Either change runs the TextChanged handler that
            // updates Add.
            listBox.SelectedIndexChanged += delegate
            {
                btnRemove.Enabled = listBox.SelectedItems.Count > 0;
                tb.Text = "" + listBox.SelectedItem;
            };
            tb.TextChanged += delegate
            {
                string str = tb.Text.Trim();
                btnAdd.Enabled = str.Length > 0;
            };
            btnAdd.Click += btn_Click;
            btnRemove.Click += btn_Click;
        }

        private void btn_Click(object src, EventArgs e)
        {
            if (src == btnAdd)
            {
                // Duplicates are not checked, so the same text can be added more than once;
                // clearing the box afterwards disables Add again.
                listBox.Items.Add(tb.Text.Trim());
                tb.Text = "";
            }
            else if (src == btnRemove)
            {
                // The selection is copied first because removing items changes SelectedItems,
                // which would otherwise be enumerated while it changes.
                object[] array = listBox.SelectedItems.Cast<object>().ToArray();
                foreach (object o in array) listBox.Items.Remove(o);
            }
        }

        /// <summary>
        /// The getter returns a new list, so changes to it do not reach the list box. The setter
        /// clears the list box and refills it from value, which must not be null.
        /// </summary>
        public System.Collections.IList List
        {
            get
            {
                return listBox.Items.Cast<object>().ToList();
            }
            set
            {
                listBox.Items.Clear();
                foreach (object o in value) listBox.Items.Add(o);
            }
        }
    }
}
