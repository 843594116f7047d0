/*
 * Wraps WebView2's native downloads in a bindable list of DownloadEntry records that are also
 * saved through the profile data store. InitializeAsync reloads saved entries.
 * HandleDownloadStartingAsync picks a destination, records a new entry and subscribes to the
 * operation's progress and state events; those events update the entry, raise Changed and save it
 * again. Pause, Resume and Cancel act on the live operation kept in RuntimeOperation and do
 * nothing when none is attached. Every storage failure is logged and swallowed, so the in-memory
 * list stays as it is.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using CosmicBrowser.Models;

namespace CosmicBrowser.Services;

/// <summary>
/// Intègre les téléchargements natifs de WebView2 : suivi de progression,
/// pause, reprise, annulation et recherche des fichiers enregistrés.
/// </summary>
public sealed class DownloadService
{
    private readonly SettingsService _settings;
    private readonly ProfileService _profiles;

    public ObservableCollection<DownloadEntry> Items { get; } = new();
    public event EventHandler? Changed;

    /// <summary>
    /// Computed on each read by scanning Items, so paused and interrupted downloads are not
    /// counted.
    /// </summary>
    public int ActiveCount => Items.Count(i => i.State == DownloadState.InProgress);
    /// <summary>
    /// Counts downloads completed since the last MarkSeen or InitializeAsync; only the Completed
    /// branch of the state handler increments it.
    /// </summary>
    public int UnseenCompleted { get; private set; }

    public DownloadService(SettingsService settings, ProfileService profiles)
    {
        _settings = settings;
        _profiles = profiles;
    }

    public async Task InitializeAsync()
    {
        Items.Clear();
        try
        {
            var restored = await _profiles.Data.GetDownloadsAsync();
            foreach (var entry in restored)
            {
                // Entries saved mid-transfer come back as Interrupted, since this method attaches
                // no live operation to them.
                if (entry.State == DownloadState.InProgress) entry.State = DownloadState.Interrupted;
                Items.Add(entry);
            }
        }
        catch (Exception ex) { LogService.Error("Chargement des téléchargements impossible", ex); }
        // Reset after reloading so that completions from earlier sessions do not count as unseen.
        UnseenCompleted = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkSeen()
    {
        UnseenCompleted = 0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Traite le téléchargement natif d'un onglet WebView2.</summary>
    public async Task HandleDownloadStartingAsync(CoreWebView2DownloadStartingEventArgs args)
    {
        // The deferral keeps WebView2 waiting while this async handler shows a dialog and saves
        // the entry. The finally block completes it on every path, including cancellation and
        // exceptions.
        var deferral = args.GetDeferral();
        try
        {
            var operation = args.DownloadOperation;
            // ResultFilePath already holds WebView2's proposed path; only its file name is reused,
            // and the folder comes from settings.
            var suggestedName = Path.GetFileName(operation.ResultFilePath);
            if (string.IsNullOrWhiteSpace(suggestedName)) suggestedName = "telechargement";

            var defaultFolder = _settings.Current.DefaultDownloadFolder;
            // A configured folder that is blank or no longer exists falls back to
            // AppPaths.DefaultDownloadFolder.
            if (string.IsNullOrWhiteSpace(defaultFolder) || !Directory.Exists(defaultFolder))
                defaultFolder = AppPaths.DefaultDownloadFolder;
            var suggestedPath = Path.Combine(defaultFolder, suggestedName);

            if (_settings.Current.AskDownloadLocation)
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Enregistrer le fichier",
                    FileName = suggestedName,
                    InitialDirectory = defaultFolder,
                    Filter = "Tous les fichiers (*.*)|*.*",
                    AddExtension = false
                };
                // ShowDialog returns false or null when the dialog is closed without confirming;
                // the download is then cancelled and no entry is created.
                if (dialog.ShowDialog() != true)
                {
                    args.Cancel = true;
                    return;
                }
                suggestedPath = dialog.FileName;
            }
            else
            {
                // Only the automatic branch creates the folder and renames to avoid an existing
                // file; a path chosen in the dialog is used as is.
                Directory.CreateDirectory(defaultFolder);
                suggestedPath = MakeUniquePath(suggestedPath);
            }

            args.ResultFilePath = suggestedPath;
            // Handled set to true suppresses WebView2's default download UI, so the tracking below
            // takes its place.
            args.Handled = true;

            var entry = new DownloadEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                FileName = Path.GetFileName(suggestedPath),
                Url = operation.Uri,
                FilePath = suggestedPath,
                TotalBytes = (long)(operation.TotalBytesToReceive ?? 0UL),
                ReceivedBytes = operation.BytesReceived,
                State = DownloadState.InProgress,
                StartedAt = DateTimeOffset.Now,
                RuntimeOperation = operation
            };
            // Inserted at index 0 so the list shows the newest download first.
            Items.Insert(0, entry);
            await PersistAsync(entry);

            // The progress handler is kept in a variable so it can be detached once the download
            // ends.
            EventHandler<object> onBytesReceived = (_, _) =>
            {
                entry.ReceivedBytes = operation.BytesReceived;
                entry.TotalBytes = (long)(operation.TotalBytesToReceive ?? 0UL);
            };
            operation.BytesReceivedChanged += onBytesReceived;
            operation.StateChanged += async (_, _) =>
            {
                entry.ReceivedBytes = operation.BytesReceived;
                entry.TotalBytes = (long)(operation.TotalBytesToReceive ?? 0UL);
                switch (operation.State)
                {
                    case CoreWebView2DownloadState.Completed:
                        entry.State = DownloadState.Completed;
                        entry.FinishedAt = DateTimeOffset.Now;
                        UnseenCompleted++;
                        operation.BytesReceivedChanged -= onBytesReceived;
                        break;
                    case CoreWebView2DownloadState.Interrupted:
                        // WebView2 reports a pause or a cancel as Interrupted too, so a Paused or
                        // Cancelled state already set by this service is kept instead of being
                        // overwritten.
                        if (entry.State != DownloadState.Paused && entry.State != DownloadState.Cancelled)
                        {
                            entry.State = DownloadState.Interrupted;
                            entry.FinishedAt = DateTimeOffset.Now;
                        }
                        // A paused download keeps its progress handler so byte counts continue
                        // after Resume; any other interruption detaches it.
                        if (entry.State != DownloadState.Paused)
                            operation.BytesReceivedChanged -= onBytesReceived;
                        break;
                }
                Changed?.Invoke(this, EventArgs.Empty);
                // Every state change is written back, so the stored record follows completion and
                // interruption.
                await PersistAsync(entry);
            };
            Changed?.Invoke(this, EventArgs.Empty);
            // Only the URL length is logged, not the URL or the destination path.
            LogService.Info($"Téléchargement démarré ({operation.Uri.Length} caractères d'URL, destination locale).");
        }
        catch (Exception ex)
        {
            LogService.Error("Échec de la préparation du téléchargement", ex);
            // Any failure while preparing, such as a folder or dialog error, cancels the download.
            args.Cancel = true;
        }
        finally { deferral.Complete(); }
    }

    public void Pause(DownloadEntry entry)
    {
        // Only a running download with a live operation can be paused; the Paused state set after
        // the call is what the Interrupted branch above preserves.
        if (entry.RuntimeOperation is CoreWebView2DownloadOperation operation &&
            entry.State == DownloadState.InProgress)
        {
            try
            {
                operation.Pause();
                entry.State = DownloadState.Paused;
                // Saving is not awaited; PersistAsync logs its own errors.
                _ = PersistAsync(entry);
            }
            catch (Exception ex) { LogService.Error("Pause du téléchargement impossible", ex); }
        }
    }

    public void Resume(DownloadEntry entry)
    {
        // Requires both a live operation and CanResume on the entry.
        if (entry.RuntimeOperation is CoreWebView2DownloadOperation operation && entry.CanResume)
        {
            try
            {
                operation.Resume();
                entry.State = DownloadState.InProgress;
                _ = PersistAsync(entry);
            }
            catch (Exception ex) { LogService.Error("Reprise du téléchargement impossible", ex); }
        }
    }

    public void Cancel(DownloadEntry entry)
    {
        // Unlike Pause, no state check is made; if the operation throws, the exception is logged
        // and the entry keeps its previous state.
        if (entry.RuntimeOperation is CoreWebView2DownloadOperation operation)
        {
            try
            {
                operation.Cancel();
                entry.State = DownloadState.Cancelled;
                entry.FinishedAt = DateTimeOffset.Now;
                _ = PersistAsync(entry);
            }
            catch (Exception ex) { LogService.Error("Annulation du téléchargement impossible", ex); }
        }
    }

    public void Open(DownloadEntry entry)
    {
        if (!entry.CanOpen) return;
        // UseShellExecute opens the file with its associated application instead of starting it as
        // a process directly.
        try { Process.Start(new ProcessStartInfo(entry.FilePath) { UseShellExecute = true }); }
        catch (Exception ex) { LogService.Error("Ouverture du fichier téléchargé impossible", ex); }
    }

    public void RevealInExplorer(DownloadEntry entry)
    {
        try
        {
            // An existing file is selected in Explorer; if it is gone but its folder remains, the
            // folder is opened, and otherwise nothing happens.
            if (File.Exists(entry.FilePath))
                Process.Start("explorer.exe", $"/select,\"{entry.FilePath}\"");
            else if (Directory.Exists(Path.GetDirectoryName(entry.FilePath)))
                Process.Start("explorer.exe", $"\"{Path.GetDirectoryName(entry.FilePath)}\"");
        }
        catch (Exception ex) { LogService.Error("Explorateur Windows indisponible", ex); }
    }

    public async Task RemoveAsync(DownloadEntry entry)
    {
        // The item leaves the list even if deleting it from the store fails.
        Items.Remove(entry);
        try { await _profiles.Data.DeleteDownloadAsync(entry.Id); }
        catch (Exception ex) { LogService.Error("Suppression de l'entrée de téléchargement impossible", ex); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearAsync()
    {
        // The list is emptied even if clearing the store fails.
        Items.Clear();
        try { await _profiles.Data.ClearDownloadsAsync(); }
        catch (Exception ex) { LogService.Error("Effacement des téléchargements impossible", ex); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task PersistAsync(DownloadEntry entry)
    {
        try { await _profiles.Data.UpsertDownloadAsync(entry); }
        catch (Exception ex) { LogService.Error("Enregistrement du téléchargement impossible", ex); }
    }

    /// <summary>
    /// Inserts " (n)" before the extension, trying n from 1 to 999: with report.pdf and report
    /// (1).pdf present, it returns report (2).pdf. If every candidate exists, the original path is
    /// returned.
    /// </summary>
    private static string MakeUniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var i = 1; i < 1000; i++)
        {
            var candidate = Path.Combine(directory, $"{name} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        return path;
    }
}
