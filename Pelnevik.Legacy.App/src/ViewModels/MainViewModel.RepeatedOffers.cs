/*
 * Offers repeated items from the gathered data to the store, using a town list loaded in the
 * background, and defines two rows shown on the stage. The town list and its loading task are
 * fields shared across calls, so one load serves later calls. BookRow fixes its name and date text
 * when it is built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Places;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Offers what turns up again and again in what was gathered, once the towns are known.</summary>
    private async Task OfferRepeatedAsync()
    {
        if (_life.Gathered.Count == 0)
            return;

        try
        {
            // Concurrent calls await the same loading task instead of starting another load; once
            // the towns are loaded, the await is skipped.
            _towns ??= await (_townsLoading ??= Task.Run(Gazetteer.Load));
        }
        catch (Exception)
        {
            // Clearing the task lets a later call retry; the towns stay null and discovery runs
            // without them.
            _townsLoading = null;
        }

        // The gathered list may have emptied during the await, so it is checked again.
        if (_life.Gathered.Count == 0)
            return;

        var name = DisplayName.Length > 0 ? DisplayName : Journey?.Name;
        // Count sends every repeated item through Offer; suggestions refresh only if at least one
        // offer returned true.
        if (Pelnevik.Legacy.Discovery.Discover.Repeated(_life, name, _towns).Count(_store.Offer) > 0)
            RefreshSuggestions();
    }
}

/// <summary>What an archived thread offers, for the list on the stage.</summary>
public sealed record ArchivedThreadItem(Guid Id, string Name, string When);

public sealed class BookRow
{
    public BookRow(Pelnevik.Legacy.Contracts.LegacyPublication book)
    {
        Book = book;
        Name = PublicationRules.Name(book.Number);
        // The date is converted to local time first, so the day shown can differ from the stored
        // one.
        Dated = "  ·  " + book.At.ToLocalTime().ToString("MMMM d, yyyy");
    }

    public Pelnevik.Legacy.Contracts.LegacyPublication Book { get; }
    public string Name { get; }
    public string Dated { get; }

    public string OpenSaid => "Open";
    public string OpenName => "Open " + PublicationRules.Name(Book.Number);
}
