// Stands in for Telerik's RadBusyIndicator (shows a running bar over its content while IsBusy) and
// RadListBox (a list box) as the deploy wizard's pages use them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator));

        static RadBusyIndicator()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var bar = new FrameworkElementFactory(typeof(ProgressBar));
            bar.SetValue(ProgressBar.IsIndeterminateProperty, true);
            bar.SetValue(FrameworkElement.HeightProperty, 10.0);
            bar.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IsBusy)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            grid.AppendChild(bar);
            TemplateProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = grid }));
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
    }

    /// <summary>
    /// Only a plain ListBox here, with none of Telerik's own members.
    /// </summary>
    public class RadListBox : ListBox
    {
    }
}
