/*
 * Drives a tabbed guide window in which each tab button shows one content panel. Once the window
 * has loaded, it resolves the button and panel names listed in a fixed map into two lists. A tab
 * click collapses every listed panel, shows the panel named by the clicked button's Tag, gives
 * only the clicked button the active style, and scrolls back to the top. The map is used only to
 * build those lists; the panel that is shown is chosen by the Tag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PayrollSystem.Presentation.Views;

public partial class ComplianceGuideWindow : Window
{
    /// <summary>
    /// Keys are tab button names and values are panel names. A panel missing from here can still be
    /// shown through a Tag, but other tabs will never collapse it.
    /// </summary>
    private readonly Dictionary<string, string> _tabMap = new()
    {
        { "BtnTabOverview", "PanelOverview" },
        { "BtnTabSars", "PanelSars" },
        { "BtnTabUif", "PanelUif" },
        { "BtnTabCoida", "PanelCoida" },
        { "BtnTabMonthly", "PanelMonthly" },
        { "BtnTabAnnual", "PanelAnnual" },
        { "BtnTabDeadlines", "PanelDeadlines" },
        { "BtnTabPenalties", "PanelPenalties" },
        { "BtnTabChecklist", "PanelChecklist" }
    };

    private readonly List<Button> _tabs = [];
    private readonly List<UIElement> _panels = [];

    public ComplianceGuideWindow()
    {
        InitializeComponent();
        // The lists are filled on Loaded, so a click before that finds nothing to collapse or
        // restyle.
        Loaded += (_, _) => BuildTabIndex();
    }

    private void BuildTabIndex()
    {
        foreach (var mapping in _tabMap)
        {
            var buttonName = mapping.Key;
            var panelName = mapping.Value;

            // Names that FindName cannot resolve are skipped without error, so renaming an element
            // in XAML silently drops it from the tab lists.
            if (FindName(buttonName) is Button button)
            {
                _tabs.Add(button);
            }

            if (FindName(panelName) is UIElement panel)
            {
                _panels.Add(panel);
            }
        }
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked)
        {
            return;
        }

        // The Tag must hold the target panel's element name, for example "PanelSars".
        var tag = clicked.Tag?.ToString();
        if (string.IsNullOrEmpty(tag))
        {
            return;
        }

        foreach (var panel in _panels)
        {
            panel.Visibility = Visibility.Collapsed;
        }

        // If the Tag names no element, every panel stays collapsed.
        if (FindName(tag) is UIElement visiblePanel)
        {
            visiblePanel.Visibility = Visibility.Visible;
        }

        foreach (var tab in _tabs)
        {
            // Both style keys must exist in the window's resources, or the cast throws.
            tab.Style = tab == clicked
                ? (Style)Resources["TabButtonActive"]
                : (Style)Resources["TabButton"];
        }

        if (FindName("MainScrollViewer") is ScrollViewer scroll)
        {
            scroll.ScrollToTop();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
