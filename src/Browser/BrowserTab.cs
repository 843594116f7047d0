/*
 * Holds the bindable state of one browser tab: title, address, load and audio flags, favicon,
 * group and zoom. Every setter goes through SetProperty. Setters whose value feeds a computed
 * property also announce that property, so bindings on DisplayUrl, IsInternal, HasGroup and
 * ZoomLabel refresh. A zoom change also raises ZoomChanged for listeners outside binding.
 */
using System.Windows.Media;
using CosmicBrowser.Helpers;

namespace CosmicBrowser.Browser;

public sealed class BrowserTab : ObservableObject
{
    public const string NewTabTitle = "Nouvel onglet";

    private string _title = NewTabTitle;
    private string _url = string.Empty;
    private bool _isLoading;
    private bool _isPinned;
    private bool _isActive;
    private bool _isAudible;
    private bool _isMuted;
    private bool _isSecure;
    private bool _isCrashed;
    private ImageSource? _favicon;
    private string? _groupName;
    private string? _groupColor;
    private double _zoomFactor = 1.0;

    public BrowserTab(string url = "https://cosmic.home/index.html")
    {
        // The "N" format yields 32 hex digits without hyphens, and the id never changes for the
        // tab's lifetime.
        Id = Guid.NewGuid().ToString("N");
        _url = url;
        // The starting title depends on how UrlParser classifies the initial address; anything it
        // does not treat as internal gets the new-tab placeholder.
        _title = UrlParser.IsCosmicUrl(url) ? "COSMIC SEARCH" : NewTabTitle;
    }

    public event EventHandler? ZoomChanged;

    public string Id { get; }

    public string Title
    {
        get => _title;
        // Null, empty or whitespace titles fall back to the placeholder, and other titles are
        // trimmed, so "  Home " is stored as "Home".
        set => SetProperty(ref _title, string.IsNullOrWhiteSpace(value) ? NewTabTitle : value.Trim());
    }

    public string Url
    {
        get => _url;
        set
        {
            // DisplayUrl and IsInternal have no field of their own, so they are re-announced only
            // when SetProperty returns true for a new address.
            if (SetProperty(ref _url, value))
            {
                OnPropertyChanged(nameof(DisplayUrl));
                OnPropertyChanged(nameof(IsInternal));
            }
        }
    }

    public string DisplayUrl => UrlParser.ToDisplayUrl(Url);

    public bool IsInternal => UrlParser.IsCosmicUrl(Url);

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetProperty(ref _isPinned, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public bool IsAudible
    {
        get => _isAudible;
        set => SetProperty(ref _isAudible, value);
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => SetProperty(ref _isMuted, value);
    }

    public bool IsSecure
    {
        get => _isSecure;
        set => SetProperty(ref _isSecure, value);
    }

    public bool IsCrashed
    {
        get => _isCrashed;
        set => SetProperty(ref _isCrashed, value);
    }

    public ImageSource? Favicon
    {
        get => _favicon;
        set => SetProperty(ref _favicon, value);
    }

    public string? GroupName
    {
        get => _groupName;
        set
        {
            if (SetProperty(ref _groupName, value))
            {
                // HasGroup treats null, empty and whitespace names alike as no group.
                OnPropertyChanged(nameof(HasGroup));
            }
        }
    }

    public string? GroupColor
    {
        get => _groupColor;
        set => SetProperty(ref _groupColor, value);
    }

    public bool HasGroup => !string.IsNullOrWhiteSpace(GroupName);

    public double ZoomFactor
    {
        get => _zoomFactor;
        set
        {
            if (SetProperty(ref _zoomFactor, value))
            {
                OnPropertyChanged(nameof(ZoomLabel));
                // The event fires after the label notice and only when the stored value actually
                // changed.
                ZoomChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 1.25 shows "125 %" but 1.125 gives 112.5,
    /// which becomes "112 %".
    /// </summary>
    public string ZoomLabel => $"{Math.Round(ZoomFactor * 100)} %";

    public override string ToString() => $"{Title} — {Url}";
}
