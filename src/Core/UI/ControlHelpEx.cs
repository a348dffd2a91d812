/*
 * Resolves a help topic for a control and opens it in a compiled help file via Help.ShowHelp.
 * Topic URLs come from IHelpURL controls or are attached to a control by HelpURL. ShowHelp walks
 * up from the control to find a topic, then follows the form's owner chain to an IHelpFile. The
 * first time each help file is opened, its window is moved over the form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Quarelix.Core.Utils;

namespace Quarelix.Core.UI
{
    public static class ControlHelpEx
    {
        static Hashtable htHelpURLs = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        static Hashtable htWasOpened = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        static Hashtable htDummyForm = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns the URL stored before this call, so passing a url replaces it and yields the old
        /// one. The Disposed handler is attached only on the first store, so each control's entry
        /// is removed once when it is disposed.
        /// </summary>
        public static string HelpURL(this Control c, string url = null)
        {
            string val = htHelpURLs[c] as string;
            if (url != null)
            {
                if (!htHelpURLs.ContainsKey(c))
                    c.Disposed += delegate { htHelpURLs.Remove(c); };

                htHelpURLs[c] = url;
            }

            return val;
        }

        #region public instance members

        public static void ShowHelp(this Control c)
        {
            Form form = c == null ? null : c.FindForm();
            string url = null;

            // A TabPage is swapped for its first child, then that child's first child, down to a
            // control with no children.
            if (c is TabPage)
                while (c.Controls.Count > 0)
                    c = c.Controls[0];

            // Climbs parents until a topic is found; an IHelpURL value wins over a stored URL.
            for (; c != null; c = c.Parent)
            {
                if (c is IHelpURL)
                    url = ((IHelpURL)c).HelpURL;

                if (string.IsNullOrEmpty(url))
                    url = HelpURL(c);

                if (!string.IsNullOrEmpty(url))
                {
                    form = c.FindForm();
                    break;
                }
                else if (c is Form2)
                {
                    // A Form2 continues the search from its Source control; a null Source ends the
                    // search with no topic.
                    c = ((Form2)c).Source as Control;
                    if (c == null)
                    {
                        break;
                    }
                }
            }

            string helpFilePath = null;
            for (Form f = form; f != null; f = f.Owner)
            {
                if (f is IHelpFile)
                {
                    helpFilePath = ((IHelpFile)f).HelpFile;
                    break;
                }
            }

            if (string.IsNullOrEmpty(helpFilePath))
                throw new ArgumentException("No help file is available.");

            // A path under the executable's directory is preferred over one resolved against the
            // current directory.
            FileInfo fi2 = new FileInfo(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), helpFilePath));
            FileInfo fi1 = new FileInfo(helpFilePath);
            FileInfo fiFinal = null;
            if (File.Exists(fi2.FullName))
                fiFinal = fi2;
            else if (File.Exists(fi1.FullName))
                fiFinal = fi1;
            if (fiFinal == null)
                throw new ArgumentException("Cannot find help file: " + fi2.FullName);

            // One hidden owner form is kept per help file name and reused for later calls.
            Form dummyForm = (Form) htDummyForm[fiFinal.Name];
            if (dummyForm == null)
            {
                dummyForm = new Form();
                htDummyForm[fiFinal.Name] = dummyForm;
            }
            Help.ShowHelp(dummyForm, fiFinal.FullName, HelpNavigator.Topic, url);

            // Only the first opening per full path repositions the window, to the form's bounds
            // shrunk by 50 pixels per side, queued with BeginInvoke.
            if (htWasOpened[fiFinal.FullName] == null)
            {
                htWasOpened[fiFinal.FullName] = helpFilePath;
                Rectangle r = form.Bounds;
                r.Inflate(-50, -50);
                form.BeginInvoke(new Action(() => HelpWindowUtil.MoveHelpWindow(r)));
            }
        }
        #endregion
    }
}
