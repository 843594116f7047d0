/*
 * Immutable, value-compared record holding an optional numeric id, a name and a count.
 */
namespace CosmicBrowser.ViewModels;

public sealed record FolderFilter(long? Id, string Name, int Count);
