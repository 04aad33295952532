using System.Windows;
using System.Windows.Controls;

namespace Zallevia.CaptureStart.Desktop.Views;

/// <summary>
/// Lets a PasswordBox's password reach the view model's Password property, and be cleared from it:
/// PasswordBox.Password cannot be bound. The default is "" so that the view model's first null
/// differs from it and OnTextChanged runs, which subscribes to PasswordChanged.
/// </summary>
public static class PasswordBoxText
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(PasswordBoxText),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static string? GetText(DependencyObject box) => (string?)box.GetValue(TextProperty);

    public static void SetText(DependencyObject box, string? value) => box.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        box.PasswordChanged -= OnPasswordChanged;
        if (box.Password != (string?)e.NewValue)
        {
            box.Password = (string?)e.NewValue ?? "";
        }

        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        => SetText((PasswordBox)sender, ((PasswordBox)sender).Password);
}
