/*
 * Loads its layout and moves focus to the address box each time the view turns visible, not when
 * it hides.
 */
namespace Zallevia.CaptureStart.Desktop.Views;

public partial class SiteSetupView : System.Windows.Controls.UserControl
{
    public SiteSetupView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            // Deferred at Input priority so focus is set after pending layout and render work for
            // the newly shown view.
            if (e.NewValue is bool on && on)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => AddressBox.Focus());
        };
    }
}
