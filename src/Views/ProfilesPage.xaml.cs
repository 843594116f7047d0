/*
 * Code-behind for the profiles view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CosmicBrowser.Views;

public partial class ProfilesPage : UserControl
{
    public ProfilesPage()
    {
        InitializeComponent();
    }
}
