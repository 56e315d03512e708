/*
 * Holds part of the main view model's bindable state as private fields, from which the
 * CommunityToolkit source generator produces public properties that raise PropertyChanged when
 * assigned a different value. The state groups into horizon and letter text, five thing strings, a
 * doorway with its words, two caption bubbles with their kept flags, and chart settings and data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _horizonBeyond;

        [ObservableProperty]
        private string _letterText = "";

        [ObservableProperty]
        private string _carriedQuestion = "";

        /// <summary>
        /// Unlike the other text fields, PassedViewer is nullable and starts null.
        /// </summary>
        [ObservableProperty]
        private string? _passedViewer;

        [ObservableProperty]
        private string _thing1 = "";

        [ObservableProperty]
        private string _thing2 = "";

        [ObservableProperty]
        private string _thing3 = "";

        [ObservableProperty]
        private string _thing4 = "";

        [ObservableProperty]
        private string _thing5 = "";

        /// <summary>
        /// Setting Doorway also raises a change for HasDoorway, so a binding on HasDoorway re-reads
        /// it whenever Doorway changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasDoorway))]
        private Doorway? _doorway;

        [ObservableProperty]
        private string _doorwayWords = "";

        // "Words" label for the doorway bar. Distinct from LetterText.
        [ObservableProperty]
        private string _captionText = "";

        [ObservableProperty]
        private string _captionSaid = "";

        [ObservableProperty]
        private bool _captionUnkept;

        /// <summary>Whether any caption has been kept at the cursor.</summary>
        [ObservableProperty]
        private bool _hasOwnCaption;

        [ObservableProperty]
        private string _takeCaptionBackSaid = "";

        [ObservableProperty]
        private string _momentCaptionText = "";

        [ObservableProperty]
        private string _momentCaptionSaid = "";

        // The moment bubble's own kept state, separate from CaptionUnkept.
        [ObservableProperty]
        private bool _momentCaptionUnkept;

        // --- Charts ---

        [ObservableProperty] private bool _showChart;
        [ObservableProperty] private bool _chartFitted;
        [ObservableProperty] private bool _chartOneYear;
        [ObservableProperty] private double _chartYear;
        [ObservableProperty] private int _chartYearFrom;
        [ObservableProperty] private int _chartYearTo;
        [ObservableProperty] private bool _hasChartYears;
        [ObservableProperty] private string _chartSummary = "";
        /// <summary>
        /// Charts and Shared start null until assigned.
        /// </summary>
        [ObservableProperty] private LegacyCharts? _charts;
        [ObservableProperty]
        private LegacyShared? _shared;
        [ObservableProperty] private string _chartsShow = "";
        /// <summary>
        /// ChartsWorld and WorldsKey are declared nullable but start as "", so a null check alone
        /// does not detect an initial unset value.
        /// </summary>
        [ObservableProperty] private string? _chartsWorld = "";
        [ObservableProperty] private bool _chartsSeeking;
        [ObservableProperty] private bool _chartsPublished;
        [ObservableProperty] private string? _worldsKey = "";
        [ObservableProperty] private string _chartsKicker = "";
        [ObservableProperty] private string _chartsHeading = "";
    }
}
