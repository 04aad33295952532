/*
 * Code-behind that does nothing beyond building the XAML-defined content.
 */
using System.Windows.Controls;

namespace Zallevia.CaptureStart.Desktop.Views;

public partial class RegistrationView : UserControl
{
    public RegistrationView() => InitializeComponent();
}
