using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ValroVio.Client;

public sealed partial class MainWindow
{
    // ==================== 侧边栏布局初始化 ====================
    /// <summary>
    /// 左侧是沉稳的导航栏(ValroVio 品牌 + 我的设备/设置 + 本机状态),右侧切换页面内容。
    /// </summary>
    private void BuildLauncherUI()
    {
        _launcherRoot.Background = BrandTheme.Ink;

        // 双列布局基础结构
        _launcherRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        _launcherRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 侧边栏容器
        var sidebar = new Border { Background = BrandTheme.Panel, BorderBrush = BrandTheme.Raised, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(16) };
        var sideDock = new DockPanel();

        // 品牌标识栏
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 14, 0, 24) };
        brandRow.Children.Add(BrandTheme.CreateSLinkMark(28)); // 自定义 S LINK 图标
        brandRow.Children.Add(new TextBlock { Text = "ValroVio", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = BrandTheme.Paper, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(brandRow, Dock.Top);
        sideDock.Children.Add(brandRow);

        // 导航按钮容器(我的设备 / 设置)
        var navHost = new StackPanel();
        // The initial selected flags here must agree with the page visibility set below, since
        // nothing else syncs them until the first click.
        _navDevicesBtn = CreateSidebarNavButton("我的设备", true, () => SwitchLauncherTab("devices"));
        _navSettingsBtn = CreateSidebarNavButton("设置", false, () => SwitchLauncherTab("settings"));
        navHost.Children.Add(_navDevicesBtn);
        navHost.Children.Add(_navSettingsBtn);
        DockPanel.SetDock(navHost, Dock.Top);
        sideDock.Children.Add(navHost);

        // 本机状态底栏
        var statusBox = new Border { Background = BrandTheme.Ink, BorderBrush = BrandTheme.Raised, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), VerticalAlignment = VerticalAlignment.Bottom };
        var statusStack = new StackPanel();
        var hostRow = new StackPanel { Orientation = Orientation.Horizontal };
        _sidebarHostDot = new Ellipse { Width = 7, Height = 7, Fill = BrandTheme.Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
        _sidebarHostLabel = new TextBlock { Text = "本机状态检查中", FontSize = 12, Foreground = BrandTheme.Muted };
        hostRow.Children.Add(_sidebarHostDot);
        hostRow.Children.Add(_sidebarHostLabel);
        _sidebarHostCode = new TextBlock { Text = "— · — · —", FontFamily = BrandTheme.MonoFont, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper, Margin = new Thickness(0, 6, 0, 0) };
        statusStack.Children.Add(hostRow);
        statusStack.Children.Add(_sidebarHostCode);
        statusBox.Child = statusStack;
        DockPanel.SetDock(statusBox, Dock.Bottom);
        sideDock.Children.Add(statusBox);

        // The last child of a DockPanel fills the leftover space by default, so this empty border
        // takes the middle and keeps the status box pinned to the bottom; removing it would make
        // the status box the fill child.
        sideDock.Children.Add(new Border());
        sidebar.Child = sideDock;
        Grid.SetColumn(sidebar, 0);
        _launcherRoot.Children.Add(sidebar);

        // 主内容容器
        var contentHost = new Grid();
        _devicesPage = BuildDevicesPage();
        _settingsPage = BuildSettingsPage();
        // Both pages share one grid cell and are stacked, so exactly one must be visible; devices
        // starts shown to match the button created selected.
        _settingsPage.Visibility = Visibility.Collapsed;
        contentHost.Children.Add(_devicesPage);
        contentHost.Children.Add(_settingsPage);
        Grid.SetColumn(contentHost, 1);
        _launcherRoot.Children.Add(contentHost);
    }

    // ==================== 侧边栏按钮组件 ====================
    private Button CreateSidebarNavButton(string label, bool selected, Action onClick)
    {
        var btn = new Button
        {
            Content = label,
            Height = 38,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(14, 0, 14, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontSize = 13.5,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0)
        };
        ApplyNavButtonStyle(btn, selected);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// The template is rebuilt on every call because its idle background differs between selected
    /// and unselected; hover and pressed backgrounds stay the same for both.
    /// </summary>
    private static void ApplyNavButtonStyle(Button btn, bool selected)
    {
        btn.Foreground = selected ? BrandTheme.Paper : BrandTheme.Soft;
        btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        btn.Template = BrandTheme.BuildRoundedButtonTemplate(10,
            selected ? BrandTheme.Raised : BrandTheme.Transparent,
            BrandTheme.HoverRaised, BrandTheme.Raised, 0.5);
    }

    /// <summary>
    /// Any tab string other than "devices" or "settings" collapses both pages and unselects both
    /// buttons; nothing checks the value.
    /// </summary>
    private void SwitchLauncherTab(string tab)
    {
        _activeNav = tab;
        // The null-forgiving operators assume BuildLauncherUI has run first; a click can only come
        // after it, since the buttons are created there.
        _devicesPage!.Visibility = tab == "devices" ? Visibility.Visible : Visibility.Collapsed;
        _settingsPage!.Visibility = tab == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ApplyNavButtonStyle(_navDevicesBtn!, tab == "devices");
        ApplyNavButtonStyle(_navSettingsBtn!, tab == "settings");
        // The trusted-device list is reloaded on every switch to settings, including a repeated
        // click while already on that tab.
        if (tab == "settings") RefreshTrustedDevicesUi();
    }
}
