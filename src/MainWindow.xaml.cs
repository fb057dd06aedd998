/*
 * Code-behind for the main window. It binds the view model, runs its session restore once the
 * window loads, and refreshes the current folder every 15 seconds while signed in. The password
 * can be shown by swapping the password box for a plain text box, and sign-in reads whichever box
 * is visible.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FiniteSuite.Core;

namespace FiniteMail;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    private readonly DispatcherTimer _sync;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        TrayHost.Attach(this, SuiteApps.Mail, _vm);
        Loaded += async (_, _) => await _vm.InitializeAsync();
        _sync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The timer keeps running after logout, but each tick does nothing while signed out.
        _sync.Tick += (_, _) => { if (_vm.IsAuthenticated && _vm.RefreshCommand.CanExecute(null)) _vm.RefreshCommand.Execute(null); };
        _sync.Start();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
        => await _vm.SignInAsync(CurrentPassword());

    /// <summary>
    /// The two boxes are synchronised only here, by copying the text across on each toggle.
    /// CurrentPassword therefore reads from the box that is currently shown.
    /// </summary>
    private void Eye_Click(object sender, RoutedEventArgs e)
    {
        if (EyeBtn.IsChecked == true)
        {
            PwReveal.Text = PwBox.Password;
            PwBox.Visibility = Visibility.Collapsed;
            PwReveal.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uED1A";
            EyeBtn.ToolTip = "Hide password";
        }
        else
        {
            PwBox.Password = PwReveal.Text;
            PwReveal.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
            EyeGlyph.Text = "\uE7B3";
            EyeBtn.ToolTip = "Show password";
        }
    }

    private string CurrentPassword() => EyeBtn.IsChecked == true ? PwReveal.Text : PwBox.Password;

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _vm.SearchCommand.Execute(null);
    }
}
