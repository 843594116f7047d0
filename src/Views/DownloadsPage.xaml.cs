/*
 * Code-behind for the downloads view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CosmicBrowser.Views;

public partial class DownloadsPage : UserControl
{
    public DownloadsPage()
    {
        InitializeComponent();
    }
}
