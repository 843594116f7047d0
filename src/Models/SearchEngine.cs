using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CosmicBrowser.Models;

public sealed record SearchEngineInfo(
    SearchEngineKind Kind,
    string Name,
    string QueryTemplate,
    string HomeUrl,
    string ShortName)
{
    // QueryTemplate uses {0} as the placeholder for the escaped query.
    public string BuildSearchUrl(string query)
    {
        var escaped = Uri.EscapeDataString(query ?? string.Empty);
        return string.Format(CultureInfo.InvariantCulture, QueryTemplate, escaped);
    }
}
