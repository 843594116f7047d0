/*
 * Code-behind for the extensions view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace CosmicBrowser.Views;

public partial class ExtensionsPage : UserControl
{
    public ExtensionsPage()
    {
        InitializeComponent();
    }
}
