/*
 * Shows modal dialogs in place of message boxes. Each static entry point calls Create to fill the
 * shared title, message, buttons and hint, then reveals only the input panels it needs. It then
 * blocks in ShowDialog and reads the fields afterwards. The primary button sets DialogResult to
 * true and the secondary to false, which closes the window. Text fields are read trimmed, and the
 * color picker keeps its choice in a private field that the swatches' Checked handlers update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace CosmicBrowser.Views;

/// <summary>Élément d'un sélecteur de dossier : <see cref="Id"/> nul = aucun dossier.</summary>
public sealed record FolderChoice(long? Id, string Name);

/// <summary>Boîte de dialogue interne (remplace MessageBox) au style Cosmic.</summary>
public partial class CosmicDialog : Window
{
    /// <summary>
    /// Prefers whichever window is active, so the dialog opens in front of it. It falls back to the
    /// main window, and is null when no Application is running.
    /// </summary>
    private static Window? OwnerWindow =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
    /// <summary>
    /// Null until BuildColorPicker runs. It then holds the requested color and changes each time a
    /// swatch is checked.
    /// </summary>
    private string? _selectedColor;

    /// <summary>
    /// Private, so instances are made through Create, which also sets the owner and the shared
    /// texts.
    /// </summary>
    private CosmicDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both values are trimmed, so a field holding only spaces reads as an empty string.
    /// </summary>
    public string Field1Value => Field1.Text.Trim();
    public string Field2Value => Field2.Text.Trim();
    public string? SelectedColor => _selectedColor;

    public static bool ShowConfirm(string title, string message, string primary = "Confirmer",
        string secondary = "Annuler", string? hint = null)
    {
        var dlg = Create(title, message, primary, secondary, hint);
        // Only the primary button yields true; the secondary button or closing the window any
        // other way counts as a refusal.
        return dlg.ShowDialog() == true;
    }

    public static void ShowInfo(string title, string message, string primary = "Fermer", string? hint = null)
    {
        // A null secondary label makes Create hide that button, leaving a single close button.
        var dlg = Create(title, message, primary, null, hint);
        dlg.ShowDialog();
    }

    /// <summary>« Nom du groupe + couleur ». Renvoie null si annulé ou nom vide.</summary>
    public static (string Name, string Color)? ShowGroup(string initialName = "", string? initialColor = null)
    {
        var dlg = Create("Groupe d'onglets", "Nommez ce groupe pour retrouver vos onglets.", "Créer", "Annuler");
        dlg.Field1Label.Text = "Nom du groupe";
        dlg.Field1.Text = initialName;
        dlg.Field1Panel.Visibility = Visibility.Visible;
        // Uses the first palette color when no initial color is given.
        dlg.BuildColorPicker(initialColor ?? Browser.TabGroup.Palette[0]);
        if (dlg.ShowDialog() != true) return null;
        var name = dlg.Field1Value;
        // A blank name discards the result even after confirming. For example, "  Travail "
        // confirmed returns ("Travail", chosen color).
        return string.IsNullOrWhiteSpace(name) ? null : (name, dlg.SelectedColor ?? Browser.TabGroup.Palette[0]);
    }

    /// <summary>Affiche un nuancier de couleurs (pastilles radio).</summary>
    private void BuildColorPicker(string selected)
    {
        // Set before the swatches exist. A value that matches no palette entry checks no swatch,
        // yet it is still returned unless the user picks one.
        _selectedColor = selected;
        ColorPanel.Visibility = Visibility.Visible;
        foreach (var hex in Browser.TabGroup.Palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, so WPF need not track changes to it.
            brush.Freeze();
            var swatch = new RadioButton
            {
                Style = (Style)FindResource("Cosmic.Pill"),
                GroupName = "GroupColor",
                IsChecked = string.Equals(hex, selected, StringComparison.OrdinalIgnoreCase),
                Tag = hex,
                Margin = new Thickness(0, 0, 8, 8),
                // La couleur du groupe apparaît en remplissant la pastille.
                Content = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = brush }
            };
            swatch.ToolTip = hex;
            // Each iteration captures its own hex, so every swatch reports its own color. No
            // Unchecked handler is needed, since the shared GroupName unchecks the other swatches.
            swatch.Checked += (_, _) => _selectedColor = hex;
            ColorPanel.Children.Add(swatch);
        }
    }

    // Un seul champ (ex. renommer le profil).
    public static string? ShowPrompt(string title, string message, string label,
                                     string initialValue = "", string primary = "Enregistrer")
    {
        var dlg = Create(title, message, primary, "Annuler");
        dlg.Field1Label.Text = label;
        dlg.Field1.Text = initialValue;
        dlg.Field1Panel.Visibility = Visibility.Visible;
        // Focus is set once the window has loaded; selecting all the text lets typing replace the
        // initial value.
        dlg.Loaded += (_, _) => { dlg.Field1.Focus(); dlg.Field1.SelectAll(); };
        // Returns the trimmed text, which may be empty; null means the user cancelled.
        return dlg.ShowDialog() == true ? dlg.Field1Value : null;
    }

    // Nom + adresse (ex. ajouter un favori). Renvoie (nom, url) ou null si annulé.
    public static (string Title, string Url)? ShowFavorite(string title, string url,
        IReadOnlyList<string>? folders, int selectedFolderIndex = -1)
    {
        var dlg = Create(title, "Ajoutez une adresse à vos favoris COSMIC.", "Enregistrer", "Annuler");
        dlg.Field1Label.Text = "Nom du favori";
        // The title argument becomes the dialog heading, while the name field starts empty and the
        // URL field is pre-filled.
        dlg.Field1.Text = string.Empty;
        dlg.Field1Panel.Visibility = Visibility.Visible;
        dlg.Field2Label.Text = "Adresse (URL)";
        dlg.Field2.Text = url;
        dlg.Field2Panel.Visibility = Visibility.Visible;
        // Neither value is checked here, so an empty name or URL is returned as is after
        // confirming.
        return dlg.ShowDialog() == true ? (dlg.Field1Value, dlg.Field2Value) : null;
    }

    /// <summary>« Nom + adresse + dossier » d'un favori. Renvoie (nom, url, dossier) — dossier null = racine.</summary>
    public static (string Title, string Url, long? FolderId)? ShowFavoriteDetails(
        string title, string initialTitle, string initialUrl,
        IReadOnlyList<FolderChoice> folders, long? folderId)
    {
        var dlg = Create(title, "Modifiez le nom, l'adresse ou le dossier de ce favori.", "Enregistrer", "Annuler");
        dlg.Field1Label.Text = "Nom du favori";
        dlg.Field1.Text = initialTitle;
        dlg.Field1Panel.Visibility = Visibility.Visible;
        dlg.Field2Label.Text = "Adresse (URL)";
        dlg.Field2.Text = initialUrl;
        dlg.Field2Panel.Visibility = Visibility.Visible;
        dlg.FolderPanel.Visibility = Visibility.Visible;
        // Items bind by property path: each entry displays its Name and uses its Id as the
        // selected value.
        dlg.FolderCombo.ItemsSource = folders;
        dlg.FolderCombo.DisplayMemberPath = "Name";
        dlg.FolderCombo.SelectedValuePath = "Id";
        dlg.FolderCombo.SelectedValue = folderId;
        // When folderId matches no entry, the first entry is selected. For example, folders
        // [(null, "Racine"), (5, "Travail")] with folderId 7 selects "Racine".
        if (dlg.FolderCombo.SelectedIndex < 0) dlg.FolderCombo.SelectedIndex = 0;
        dlg.Loaded += (_, _) => { dlg.Field1.Focus(); dlg.Field1.SelectAll(); };
        return dlg.ShowDialog() == true
            ? (dlg.Field1Value, dlg.Field2Value, dlg.FolderCombo.SelectedValue as long?)
            : null;
    }

    /// <summary>Demande d'autorisation d'un site (accessible, contraste renforcé).</summary>
    public static bool? ShowPermission(string host, string permissionLabel, string origin)
    {
        var dlg = Create("Demande d'autorisation", $"{host} souhaite {permissionLabel}.",
            "Autoriser", "Bloquer",
            $"Site : {origin}\nCOSMIC BROWSER mémorise votre choix pour ce site. Vous pouvez le modifier dans Paramètres › Confidentialité.");
        // Returns the ShowDialog result unchanged: true after Autoriser and false after Bloquer.
        return dlg.ShowDialog();
    }

    private static CosmicDialog Create(string title, string message, string primary,
                                       string? secondary, string? hint = null)
    {
        // The owner is resolved at creation time, so the dialog attaches to the window that is
        // active at that moment.
        var dlg = new CosmicDialog { Owner = OwnerWindow };
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.PrimaryButton.Content = primary;
        if (secondary is null) dlg.SecondaryButton.Visibility = Visibility.Collapsed;
        else dlg.SecondaryButton.Content = secondary;
        // A hint that is null, empty or only whitespace leaves the hint text hidden.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            dlg.HintText.Text = hint;
            dlg.HintText.Visibility = Visibility.Visible;
        }
        return dlg;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the header drag the window. The pressed check matters because DragMove throws when
        // the left button is not down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Setting DialogResult on a modal window closes it and becomes the value ShowDialog returns.
    /// </summary>
    private void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Secondary_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
