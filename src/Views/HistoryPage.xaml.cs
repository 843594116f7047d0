/*
 * Opens a history entry when its row is clicked through the view model's command. A click that
 * landed on a button inside the row does nothing here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CosmicBrowser.Models;
using CosmicBrowser.ViewModels;

namespace CosmicBrowser.Views;

public partial class HistoryPage : UserControl
{
    public HistoryPage()
    {
        InitializeComponent();
    }

    private void HistoryRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click that started inside a button belongs to that button, so the row skips it rather
        // than also opening the entry.
        if (e.OriginalSource is DependencyObject source && FindButton(source) is not null)
            return;
        if (sender is FrameworkElement { DataContext: HistoryEntry entry } &&
            DataContext is HistoryViewModel viewModel)
        {
            viewModel.OpenCommand.Execute(entry);
        }
    }

    private static ButtonBase? FindButton(DependencyObject source)
    {
        while (source is not null)
        {
            if (source is ButtonBase button) return button;
            // The walk stops at the first non-visual element, such as text content, which then
            // counts as a plain row click.
            source = source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : null;
        }
        return null;
    }
}
