/*
 * Shows a FlowDocument in a scrollable window, with Print and Close buttons built entirely in
 * code. The same document instance is displayed and, on Print, paginated through
 * IDocumentPaginatorSource and sent to the printer picked in the print dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PayrollSystem.Presentation.Views;

internal sealed class TerminationPrintPreview : Window
{
    public TerminationPrintPreview(FlowDocument document)
    {
        Title = "Termination Summary — Print Preview";
        Width = 860;
        Height = 700;
        // Centring on the owner takes effect only when the caller sets Owner before showing the
        // window.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { LastChildFill = true };
        Content = root;

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8)
        };
        // The toolbar is docked at the top and added first. The viewer is added last, so
        // LastChildFill gives it all the remaining space.
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        var btnPrint = new Button { Content = "Print", Width = 110, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
        btnPrint.Click += (_, _) =>
        {
            var dialog = new PrintDialog();
            // ShowDialog returns bool?, so only an explicit OK prints; cancelling or closing the
            // dialog does nothing.
            if (dialog.ShowDialog() == true)
            {
                dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Termination Summary");
            }
        };
        toolbar.Children.Add(btnPrint);

        var btnClose = new Button { Content = "Close", Width = 80, Height = 28 };
        btnClose.Click += (_, _) => Close();
        toolbar.Children.Add(btnClose);

        var viewer = new FlowDocumentScrollViewer
        {
            Document = document,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false
        };
        root.Children.Add(viewer);
    }
}
