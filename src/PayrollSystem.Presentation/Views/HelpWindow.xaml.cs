/*
 * Runs a tabbed help window. Once loaded, it resolves the mapped button and panel names into
 * element lists. Each tab click collapses every listed panel, shows the panel named by the clicked
 * button's Tag, restyles the tabs and scrolls to the top.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PayrollSystem.Presentation.Views;

public partial class HelpWindow : Window
{
    // Tab button name → panel name mapping
    private readonly Dictionary<string, string> _tabMap = new()
    {
        { "BtnTabStart",       "PanelStart"       },
        { "BtnTabSetup",       "PanelSetup"        },
        { "BtnTabPayroll",     "PanelPayroll"      },
        { "BtnTabReports",     "PanelReports"      },
        { "BtnTabHr",          "PanelHr"           },
        { "BtnTabUsers",       "PanelUsers"        },
        { "BtnTabTroubleshoot","PanelTroubleshoot" },
    };

    /// <summary>
    /// Both lists stay empty until the Loaded handler fills them.
    /// </summary>
    private readonly List<Button> _tabs   = new();
    private readonly List<UIElement> _panels = new();

    public HelpWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => BuildTabIndex();
    }

    private void BuildTabIndex()
    {
        // A name with no matching element is skipped, so either list can end up shorter than the
        // map.
        foreach (var (btnName, panelName) in _tabMap)
        {
            if (FindName(btnName)   is Button    btn)   _tabs.Add(btn);
            if (FindName(panelName) is UIElement panel) _panels.Add(panel);
        }
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button clicked) return;
        // The Tag must hold a panel name such as "PanelSetup", because the map is not consulted
        // here.
        var tag = clicked.Tag?.ToString();
        if (string.IsNullOrEmpty(tag)) return;

        // Hide all panels
        foreach (var panel in _panels)
            panel.Visibility = Visibility.Collapsed;

        // Show the selected panel
        if (FindName(tag) is UIElement target)
            target.Visibility = Visibility.Visible;

        // Update active tab styling
        foreach (var btn in _tabs)
            btn.Style = btn == clicked
                ? (Style)Resources["TabButtonActive"]
                : (Style)Resources["TabButton"];

        // Scroll to top of content area
        MainScrollViewer.ScrollToTop();
    }

    private void BtnOpenComplianceGuide_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the guide closes, with this window as its owner.
        new ComplianceGuideWindow { Owner = this }.ShowDialog();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
