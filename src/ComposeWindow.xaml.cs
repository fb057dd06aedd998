/*
 * Collects a recipient, subject and body in a modal dialog and passes them to the send callback
 * given by the caller. The window closes with a true dialog result only after that callback
 * completes without throwing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace FiniteMail;

public partial class ComposeWindow : Window
{
    private readonly Func<string, string, string, Task> _onSend;
    public string To { get => ToBox.Text; set => ToBox.Text = value; }
    public string Subject { get => SubjectBox.Text; set => SubjectBox.Text = value; }
    public string Body { get => BodyBox.Text; set => BodyBox.Text = value; }

    public ComposeWindow(Func<string, string, string, Task> onSend)
    {
        InitializeComponent();
        _onSend = onSend;
        Loaded += (_, _) => ToBox.Focus();
    }

    /// <summary>
    /// The recipient is trimmed, but the subject and body are sent unchanged. If sending fails, the
    /// dialog stays open with the error shown and the button enabled again, so the user can retry.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (string.IsNullOrWhiteSpace(ToBox.Text)) { ErrorText.Text = "Add a recipient."; return; }
        SendBtn.IsEnabled = false;
        try
        {
            await _onSend(ToBox.Text.Trim(), SubjectBox.Text, BodyBox.Text);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Send failed: " + ex.Message;
            SendBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
