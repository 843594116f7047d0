/*
 * Hosts the settings view and hands the Groq API key typed in its password box to the
 * SettingsViewModel found in DataContext, reporting blank input or a failed save back through that
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using CosmicBrowser.Services;
using CosmicBrowser.ViewModels;

namespace CosmicBrowser.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    // La clé Groq vient d'un PasswordBox (non liable) : le code-behind la transmet au view model.
    private async void SaveGroqKey_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel viewModel)
            return;
        if (string.IsNullOrWhiteSpace(GroqKeyBox.Password))
        {
            viewModel.ReportGroqKeyInput("Saisissez une clé API Groq.");
            return;
        }
        try
        {
            // The box is cleared only when the save reports success, so a rejected key stays for
            // correction; exceptions are logged and turned into a message so none escapes the
            // async void handler.
            if (await viewModel.SaveGroqKeyAsync(GroqKeyBox.Password))
                GroqKeyBox.Clear();
        }
        catch (Exception ex)
        {
            LogService.Error("Enregistrement de la clé Groq impossible", ex);
            viewModel.ReportGroqKeyInput("Impossible d'enregistrer la clé. Consultez les journaux locaux.");
        }
    }

    private void GroqKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        GroqKeyHintText.Visibility = GroqKeyBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
