using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace FiniteSuite.Core;

/// <summary>
/// The app's icon in the notification area: double-click brings the window back, right-click
/// opens a menu with Open and Exit. The icon goes away when the window closes.
/// </summary>
public static class TrayHost
{
    public static void Attach(Window window, AppDescriptor app, object viewModel)
    {
        var menu = new ContextMenu { DataContext = viewModel };
        var open = new MenuItem { Header = "Open" };
        open.Click += (_, _) => Show(window);
        var exit = new MenuItem { Header = "Exit" };
        exit.Click += (_, _) => window.Close();
        menu.Items.Add(open);
        menu.Items.Add(exit);

        var icon = new Forms.NotifyIcon { Icon = SystemIcons.Application, Text = app.Name, Visible = true };
        icon.DoubleClick += (_, _) => Show(window);
        icon.MouseUp += (_, e) => { if (e.Button == Forms.MouseButtons.Right) menu.IsOpen = true; };
        window.Closed += (_, _) => icon.Dispose();
    }

    private static void Show(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
