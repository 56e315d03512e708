using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>Your PC: the folders, mail and calendars it reads, what it found in them, and what was said about a photo.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The kind a folder on this PC is kept under; Outlook is <see cref="LocalSourceKinds.Microsoft365"/>.</summary>
    private const string FolderKind = "folder";

    /// <summary>Asks Microsoft Graph for Outlook; apart from the client that talks to pelnevik.world.</summary>
    private readonly HttpClient _graph = new();

    /// <summary>The folders, mail and calendars this PC reads.</summary>
    public ObservableCollection<SourceItem> PcSources { get; } = [];

    /// <summary>This PC's own folders, and Outlook, until each is read.</summary>
    public ObservableCollection<SourceOffer> SourceOffers { get; } = [];

    /// <summary>Lists again what this PC reads, and what it offers to read.</summary>
    private void RefreshSources()
    {
        var sources = _store.Sources();
        PcSources.Clear();
        foreach (var source in sources) PcSources.Add(new SourceItem(source));
        SourceOffers.Clear();
        foreach (var (name, path) in new[]
                 {
                     ("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                     ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                     ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                     ("OneDrive", Environment.GetEnvironmentVariable("OneDrive") ?? ""),
                 })
        {
            // A folder already read, under any casing, is not offered again.
            if (path.Length > 0 && Directory.Exists(path)
                && !sources.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)))
                SourceOffers.Add(new SourceOffer(FolderKind, name, path, path));
        }
        if (!sources.Any(s => s.Kind == OutlookOffer.Kind)) SourceOffers.Add(OutlookOffer);
    }

    /// <summary>Reads one of the folders or the Outlook this PC offers.</summary>
    [RelayCommand]
    private async Task ReadOfferAsync(SourceOffer? offer)
    {
        if (offer is null || Reading) return;
        await ReadSourceAsync(_store.AddSource(offer.Kind, offer.Name, offer.Path));
    }

    /// <summary>Reads a folder the person chooses.</summary>
    [RelayCommand]
    private async Task AddFolderAsync()
    {
        if (Reading) return;
        var pick = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for this PC to read" };
        if (pick.ShowDialog() != true) return;
        var path = pick.FolderName;
        await ReadSourceAsync(_store.AddSource(FolderKind, Path.GetFileName(path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : path, path));
    }

    /// <summary>Reads a folder or Outlook again.</summary>
    [RelayCommand]
    private async Task ReadAgainAsync(SourceItem? item)
    {
        if (item is null || Reading) return;
        await ReadSourceAsync(item.Source);
    }

    /// <summary>Stops reading a folder or Outlook: what was read from it is taken off this PC; the files themselves stay.</summary>
    [RelayCommand]
    private void StopReading(SourceItem? item)
    {
        if (item is null || Reading) return;
        _store.RemoveSource(item.Source.Id);
        FilesChanged();
        SyncSaid = item.Name + " is no longer read by this PC. Nothing in it was touched.";
        RefreshSources();
    }

    /// <summary>Takes up again what this PC has read: the files, what they hold about the Journey, and the photos among them.</summary>
    private void FilesChanged()
    {
        _files = _store.Items();
        if (Journey is { } journey) _local = LocalEvidence.For(journey, _files);
        _ = LookAtPhotosAsync();
    }

    /// <summary>
    /// Reads the source into the store, then looks across everything this PC has read for what it
    /// suggests, and at the photos among it.
    /// </summary>
    private async Task ReadSourceAsync(LocalSource source)
    {
        Reading = true;
        SyncSaid = "";
        try
        {
            if (source.Kind == LocalSourceKinds.Microsoft365)
            {
                var facts = await OutlookReader.ReadAsync(_graph, _microsoft365.TokenAsync,
                    new Progress<string>(SetProgress), CancellationToken.None);
                _store.ReplaceOutlook(source.Id, facts);
            }
            else
            {
                var progress = new Progress<IndexProgress>(p => SetProgress(p.Current is null ? null
                    : $"Reading {source.Name}: {p.Files} photos and documents so far."));
                var files = await Task.Run(() => FileIndexer.Index(source.Id, source.Path, progress, CancellationToken.None));
                _store.ReplaceItems(source.Id, files);
            }
            FilesChanged();
            _towns ??= await (_townsLoading ??= Task.Run(Gazetteer.Load));
            var name = DisplayName.Length > 0 ? DisplayName : Journey?.Name;
            var (found, summary) = Pelnevik.Legacy.Discovery.Discover.From(_files, Journey, name, _towns, _store.Outlook());
            // Each is kept once; one already decided is not offered again, nor counted in what is said.
            var offered = found.Where(_store.Offer).ToList();
            if (offered.Count > 0) _sounds.Found();
            RefreshSuggestions();
            SyncSaid = (summary with
            {
                People = offered.Count(s => s.Kind == SuggestionKinds.Person),
                Events = offered.Count(s => s.Kind == SuggestionKinds.Event),
                Places = offered.Count(s => s.Kind == SuggestionKinds.Place),
                Positions = offered.Count(s => s.Kind == SuggestionKinds.Position),
            }).Said;
        }
        catch (OutlookRefusedException e) { SyncSaid = e.Message; }
        catch (OutlookUnreachableException e) { SyncSaid = e.Message; }
        finally
        {
            SetProgress(null);
            Reading = false;
            RefreshSources();
        }
    }

    /// <summary>Agrees to something this PC found: it joins the Journey as its kind says, and is not offered again.</summary>
    [RelayCommand]
    private void AcceptFound(SuggestionItem? item)
    {
        if (item is null) return;
        var p = item.Payload;
        var (kind, edit) = item.Suggestion.Kind switch
        {
            SuggestionKinds.Person => ("person", new LegacyEdit(Name: item.Name, New: Guid.NewGuid())),
            SuggestionKinds.Event => ("thread", new LegacyEdit(Name: item.Name, New: Guid.NewGuid(), Year: p.Year,
                Worlds: p.World is { } world ? [world] : null)),
            SuggestionKinds.Position => ("position", new LegacyEdit(Place: p.PlaceId,
                Position: item.Option is { } o
                    ? new LegacyPosition(o.Latitude, o.Longitude, p.Precision ?? LegacyPlaces.Town, LegacyPlaces.ByLookup)
                    : null)),
            SuggestionKinds.Connection => ("connect", new LegacyEdit(Thread: p.From, New: p.To, Kind: p.LinkKind)),
            // A place photographed often carries where; a name heard in what was gathered does not.
            _ => ("place", new LegacyEdit(Name: item.Name, New: Guid.NewGuid(),
                Position: p.Latitude is { } lat && p.Longitude is { } lon
                    ? new LegacyPosition(lat, lon, p.Precision ?? LegacyPlaces.Area, LegacyPlaces.ByPhoto)
                    : null)),
        };
        var done = ChangeLife(Change(kind, edit));
        SyncSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
        if (!done.Ok) return;
        _store.Decide(item.Suggestion.Id, SuggestionStatus.Accepted);
        RefreshSuggestions();
        RefreshThreadConnections();
        _sounds.Choose();
    }

    /// <summary>Says no to something this PC found; it is not offered again.</summary>
    [RelayCommand]
    private void DeclineFound(SuggestionItem? item)
    {
        if (item is null) return;
        _store.Decide(item.Suggestion.Id, SuggestionStatus.Declined);
        RefreshSuggestions();
        RefreshThreadConnections();
    }

    /// <summary>Plays what was said about the photo; pressed again on the one playing, it stops.</summary>
    [RelayCommand]
    private void Listen(RecordingItem? item)
    {
        if (item is null) return;
        var again = ReferenceEquals(_playingNow, item);
        LeaveVoice();
        if (again) return;
        // Removing before adding keeps exactly one handler however many times this runs.
        _player.MediaEnded -= Listened;
        _player.MediaEnded += Listened;
        _player.Open(new Uri(item.Recording.File));
        _player.Play();
        item.Playing = true;
        _playingNow = item;
    }

    /// <summary>A voice note played to its end stops being the one playing.</summary>
    private void Listened(object? sender, EventArgs e)
    {
        if (_playingNow is { } playing) playing.Playing = false;
        _playingNow = null;
    }

    /// <summary>Takes a voice note off the photo, and its sound file off this PC.</summary>
    [RelayCommand]
    private void ForgetRecording(RecordingItem? item)
    {
        if (item is null) return;
        if (ReferenceEquals(_playingNow, item)) LeaveVoice();
        _store.RemoveRecording(item.Recording.Id);
        try { File.Delete(item.Recording.File); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        ShowRecordings(item.Recording.Path);
        // Its words may have been the caption's draft, unless words typed for it are kept first.
        KeepTypedCaption();
        RefreshCaption();
    }
}
