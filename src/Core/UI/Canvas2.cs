/*
 * A WPF canvas whose Add places any number of elements into Children in the order given; Padding
 * is only stored here.
 */
using System.Windows.Controls;
using System.Windows;

namespace Quarelix.Core.UI
{
    public class Canvas2 : Canvas
    {
        public Thickness Padding = new Thickness(0.0);

        public void Add(params UIElement[] ui)
        {
            foreach (UIElement e in ui)
                Children.Add(e);
        }
    }
}
