/*
 * Turns a temperature edit on the open thread into a recorded change, and reloads the timeline
 * whenever one of its four view settings changes.
 */
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel
{
    partial void OnThreadTemperatureChanged(string? value)
    {
        if (_showingThread || ThreadPage is null) return;
        // A null stored temperature counts as empty, so clearing an already-unset value records no
        // change.
        if ((ThreadPage.Temperature ?? "") == value) return;
        // An empty entry is sent as null, not as an empty string.
        ChangeThread(id => Change("temperature", new LegacyEdit(
            Thread: id, Temperature: string.IsNullOrEmpty(value) ? null : value)));
    }

    partial void OnTimelineThreadKeyChanged(string? value) => LoadTimeline();

    partial void OnTimelinePersonKeyChanged(string? value) => LoadTimeline();

    partial void OnTimelineHistoryChanged(bool value) => LoadTimeline();

    partial void OnTimelineArcViewChanged(bool value) => LoadTimeline();
}
