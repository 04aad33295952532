/*
 * Code-behind that only loads this control's layout from its XAML.
 */
using System.Windows.Controls;

namespace Zallevia.CaptureStart.Desktop.Views;

public partial class CaptureStartMark : UserControl
{
    public CaptureStartMark()
    {
        InitializeComponent();
    }
}
