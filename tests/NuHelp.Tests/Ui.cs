using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NuHelp.Tests
{
    static class Ui
    {
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in All(x)) yield return y;
            }
        }

        /// <summary>
        /// Answers the windows that open next (file dialogs, message boxes, dialogs), one button
        /// each, in order; a file name, given as "name|path", goes into the file name box first.
        /// What does not open within a few seconds is not waited for.
        /// </summary>
        public static void Answer(params string[] buttons)
        {
            List<Form> seen = Application.OpenForms.Cast<Form>().ToList();
            Queue<string> queue = new Queue<string>(buttons);
            int ticks = 0;
            Timer timer = new Timer() { Interval = 100 };
            timer.Tick += delegate
            {
                if (queue.Count == 0 || ++ticks > 50)
                {
                    timer.Dispose();
                    return;
                }
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !seen.Contains(x) && x.Visible);
                if (f == null) return;
                seen.Add(f);
                string[] step = queue.Dequeue().Split('|');
                if (step.Length > 1)
                    All(f).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = step[1];
                All(f).OfType<Button>().Single(x => x.Text.Replace("&", "") == step[0] && x.Visible).PerformClick();
            };
            timer.Start();
        }
    }
}
