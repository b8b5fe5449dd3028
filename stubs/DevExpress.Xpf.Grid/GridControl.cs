// Stand-in for the DevExpress WPF grid (DevExpress.Xpf.Grid), which no registry here serves:
// a GridControl that lists its items as a plain ItemsControl, with a View that is kept but not
// drawn, so that the pages' XAML builds and shows their records.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Grid
{
    public class GridControl : ItemsControl
    {
        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register("View", typeof(CardView), typeof(GridControl));

        public CardView View
        {
            get { return (CardView)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }
    }

    public class CardView : FrameworkElement
    {
    }
}
