using System.Windows;
using System.Windows.Controls;
using CosmicBrowser.ViewModels;

namespace CosmicBrowser.Views;

public partial class DownloadsPage : UserControl
{
    public DownloadsPage()
    {
        InitializeComponent();
    }
}
