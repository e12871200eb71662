using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SheetCore.Controls;

/// <summary>
/// Dialog window with a custom title bar (drag-to-move + close button).
/// Content is supplied via <see cref="ContentControl.Content"/>;
/// the custom title bar is built from the template's PART_* parts.
/// </summary>
public class NeonWindow : Window
{
    public NeonWindow()
    {
        // The style is looked up by the NeonWindow key even for subclasses. Otherwise a subclass
        // would look for a style keyed by its own type.
        SetResourceReference(StyleProperty, typeof(NeonWindow));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Esc cancels the dialog, like a Cancel button.
        PreviewKeyDown += (_, e) =>
        {
            // Skipped when something already handled Esc, so that key press is not consumed twice.
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                CloseDialog(false);
            }
        };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
        {
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is down, hence the state check.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
        }
        if (GetTemplateChild("PART_Close") is Button closeBtn)
        {
            closeBtn.Click += (_, _) => CloseDialog(false);
        }
    }

    protected void CloseDialog(bool result)
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog. In that case it is closed directly.
        try { DialogResult = result; }
        catch (InvalidOperationException) { Close(); }
    }
}
