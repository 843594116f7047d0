/*
 * Immutable sidebar entry pairing a section with its label and icon.
 */
using CosmicBrowser.Models;

namespace CosmicBrowser.ViewModels;

public sealed record SidebarItem(SidebarSection Section, string Label, string IconData);
