/*
 * Code-behind for the main window. It connects the MainViewModel it is given to keyboard handling,
 * header-aware layout, scroll resets and file drops on the side panel. Keys go to LightTableKey
 * while the model reports the light table open and to PageKey otherwise. Both turn keys into
 * view-model commands and run them only when CanExecute allows. Size and visibility changes of
 * Lead, KnotTools and ExpeditionSky recompute top insets so the knot canvas and expedition sky
 * start below the header. The _showingDistance flag stops the knot canvas's own distance reports
 * from being sent back to it through the radio buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelnevik.Legacy.App.Controls;
using Pelnevik.Legacy.App.ViewModels;

namespace Pelnevik.Legacy.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only while the radio buttons are updated from a DistanceChanged report, so
    /// Distance_Click ignores the checks it causes.
    /// </summary>
    private bool _showingDistance;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        Loaded += async (_, _) => await model.StartAsync();
        PreviewKeyDown += (_, e) => {
            if (model.IsTableOpen) LightTableKey(model, e);
            else PageKey(model, e);
        };
        Lead.SizeChanged += (_, _) => { LayOutKnot(); LayOutSky(); };
        Lead.IsVisibleChanged += (_, _) => { LayOutKnot(); LayOutSky(); };
        // Layout is queued at Loaded priority so the new visibility has been measured and arranged
        // before LayOutSky reads positions with TranslatePoint.
        ExpeditionSky.IsVisibleChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => LayOutSky(), System.Windows.Threading.DispatcherPriority.Loaded);
        KnotTools.IsVisibleChanged += (_, _) => LayOutKnot();
        KnotCanvas.DistanceChanged += distance => {
            _showingDistance = true;
            // A button is checked only when the reported string matches its value exactly, so any
            // other string leaves all three unchecked.
            FarButton.IsChecked = distance == "far";
            MidButton.IsChecked = distance == "mid";
            CloseButton.IsChecked = distance == "close";
            _showingDistance = false;
        };
        Activated += (_, _) => model.CameToFront();
        Deactivated += (_, _) => model.WentBehind();

        // A new page or chart view starts scrolled to the top.
        Guid? shownPage = null;
        // shownPage and shownView are captured by the handler below and hold the last page and
        // chart view that caused a scroll reset.
        string? shownView = null;
        model.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(MainViewModel.IsSelectOpen) && model.IsSelectOpen)
                Dispatcher.BeginInvoke(() => Keyboard.Focus(SearchBox), System.Windows.Threading.DispatcherPriority.Input);
            if (e.PropertyName is nameof(MainViewModel.Selected) or nameof(MainViewModel.FocusedJourney)) {
                // A focused journey takes precedence over the selected item, so focusing a journey
                // counts as a new page even when Selected stays the same.
                var page = model.FocusedJourney?.Id ?? model.Selected;
                if (page != shownPage) { shownPage = page; SideScroll.ScrollToTop(); }
            }
            if (e.PropertyName is nameof(MainViewModel.ChartsShow) or nameof(MainViewModel.WorldsKey)
                or nameof(MainViewModel.ChartJourney) or nameof(MainViewModel.ChartsHeading)
                or nameof(MainViewModel.MapAt) or nameof(MainViewModel.SharedPage)) {
                // The view is compared as one string built from every chart setting. On the
                // propose page the heading is left out, so changing only the heading there
                // produces the same string and keeps the scroll positions.
                var view = $"{model.ChartsShow}|{model.WorldsKey}|{model.MapAt}|{model.ChartJourney?.Id}|{model.SharedPage?.Id}|{(model.IsProposePage ? "" : model.ChartsHeading)}";
                if (view != shownView) {
                    shownView = view;
                    ChartsScroll.ScrollToTop();
                    JourneyScroll.ScrollToTop();
                    SideScroll.ScrollToTop();
                }
            }
            // These resets run on every notification of the property, with no comparison against
            // an earlier value.
            if (e.PropertyName == nameof(MainViewModel.CrossingOpened)) {
                CrossingScroll.ScrollToTop();
                SideScroll.ScrollToTop();
            }
            if (e.PropertyName == nameof(MainViewModel.PublishOpen)) {
                PublishScroll.ScrollToTop();
                JourneyScroll.ScrollToTop();
                SideScroll.ScrollToTop();
            }
            if (e.PropertyName == nameof(MainViewModel.ShowExpeditions) && model.ShowExpeditions)
                Dispatcher.BeginInvoke(() => Keyboard.Focus(ExpeditionSky), System.Windows.Threading.DispatcherPriority.Input);
        };
        Closing += (_, _) => model.Leaving();
    }

    public void ComeForward()
    {
        // Restoring from minimized first makes sure the window is visible when Activate brings it
        // to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // The on-page table of contents scrolls the side panel to the map section with the clicked key.
    private void MapJump_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string key } || DataContext is not MainViewModel model) return;
        var section = model.MapSections.FirstOrDefault(s => s.Key == key);
        if (section is null) return;
        // If the items control has not produced a container for the section, nothing scrolls.
        if (Explore.MapSectionsShown.ItemContainerGenerator.ContainerFromItem(section) is not FrameworkElement row) return;
        // The row's position relative to the viewer's top is added to the current offset, putting
        // the row at the top. For example, an offset of 300 with the row 120 below the top scrolls
        // to 420.
        SideScroll.ScrollToVerticalOffset(SideScroll.VerticalOffset +
            row.TranslatePoint(new Point(0, 0), SideScroll).Y);
    }

    // Asks before forgetting where threads and worlds were placed.
    private void Unarrange_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model) return;
        if (MessageBox.Show(this,
            "Put every thread and world back where Pelnevik placed them? Where you put them will be forgotten.",
            "Your knot", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            model.UnarrangeCommand.Execute(null);
    }

    // The light table's keys. While writing a caption, Enter keeps it and Escape leaves it.
    private void LightTableKey(MainViewModel model, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox box)
        {
            // Other text boxes receive every key untouched.
            if (!ReferenceEquals(box, PhotoCaption) && !ReferenceEquals(box, MomentCaption)) return;

            // Enter runs the command stored in the box's Tag when it can execute, then falls
            // through to leave the box like Escape. Any other key stays with the box.
            if (e.Key == Key.Enter && box.Tag is ICommand keep && keep.CanExecute(null))
                keep.Execute(null);
            else if (e.Key != Key.Escape) return;

            // Moving focus off the caption lets later keys reach the switch below instead of this
            // branch.
            Keyboard.Focus(TableFocus);
            e.Handled = true;
            return;
        }

        // ctrl uses HasFlag, so Ctrl+Shift+Z also undoes, while plain requires no modifier at all.
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var plain = Keyboard.Modifiers == ModifierKeys.None;
        // Photo keys need OneAtATime, while U and Ctrl+Z undo in either mode.
        ICommand? step = e.Key switch
        {
            Key.Right when plain && model.OneAtATime => model.NextPhotoCommand,
            Key.Left when plain && model.OneAtATime => model.PreviousPhotoCommand,
            Key.K when plain && model.OneAtATime => model.KeepPhotoCommand,
            Key.T when plain && model.OneAtATime => model.TellAboutItCommand,
            Key.S when plain && model.OneAtATime => model.SkipPhotoCommand,
            Key.U when plain => model.UndoCommand,
            Key.Z when ctrl => model.UndoCommand,
            _ => null,
        };

        if (step is null) return;
        if (step.CanExecute(null)) step.Execute(null);
        // The key is marked handled even when CanExecute is false, so a recognised key never
        // reaches other controls.
        e.Handled = true;
    }

    // The keys the page answers to when no editor is busy. Photos keep their own arrow and K keys.
    private void PageKey(MainViewModel model, KeyEventArgs e)
    {
        if (!model.SignedIn || Keyboard.FocusedElement is TextBox) return;
        // Shift is allowed through this check only for the zoom keys below. Every other key must
        // have no modifier.
        if (Keyboard.Modifiers is not ModifierKeys.None and not ModifierKeys.Shift) return;

        if (model.ShowKnotCanvas && e.Key is Key.Add or Key.Subtract or Key.OemPlus or Key.OemMinus)
        {
            // Add and OemPlus step by +1, and the two minus keys step by −1.
            KnotCanvas.Step(e.Key is Key.Add or Key.OemPlus ? 1 : -1);
            e.Handled = true;
            return;
        }

        if (Keyboard.Modifiers != ModifierKeys.None) return;
        ICommand? command = e.Key switch {
            Key.K => model.ShowKnotCommand,
            Key.O => model.ShowPlacesCommand,
            Key.Divide or Key.OemQuestion => model.OpenSearchCommand,
            _ => null
        };

        if (command is null) return;
        if (command.CanExecute(null)) command.Execute(null);
        e.Handled = true;
    }

    private void LayOutKnot()
    {
        // The inset is the bottom edge of KnotTools in canvas coordinates plus a 10 pixel gap. For
        // example, a bottom edge at 48 gives 58. It is 0 when the header or the tools are hidden.
        KnotCanvas.TopInset = Lead.IsVisible && KnotTools.IsVisible
            ? KnotTools.TranslatePoint(new Point(0, KnotTools.ActualHeight), KnotCanvas).Y + 10
            : 0;
    }

    private void LayOutSky()
    {
        // The inset is the bottom of Lead plus a 12 pixel gap. It falls back to 24 when Lead is
        // hidden or has not been measured yet.
        ExpeditionSky.TopInset = Lead.IsVisible && Lead.ActualHeight > 0
            ? Lead.TranslatePoint(new Point(0, Lead.ActualHeight), ExpeditionSky).Y + 12
            : 24;
    }

    private void Closer_Click(object sender, RoutedEventArgs e) => Chart.Closer();
    private void Farther_Click(object sender, RoutedEventArgs e) => Chart.Farther();
    private void Fit_Click(object sender, RoutedEventArgs e) => Chart.Fit();

    // Pick one of the knot's three distances; a distance the knot reports itself is not sent back.
    private void Distance_Click(object sender, RoutedEventArgs e)
    {
        // Clicks arriving while _showingDistance is set, and buttons without a string Tag, are
        // ignored.
        if (_showingDistance || sender is not RadioButton { Tag: string distance }) return;
        KnotCanvas.GoTo(distance);
        ((RadioButton)sender).IsChecked = true;
    }

    // Files can be dropped only while a thread is selected.
    private bool TakesDrop(System.Windows.DragEventArgs e) =>
        DataContext is MainViewModel { HasThreadSelected: true } &&
        e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);

    private void SidePanel_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (!TakesDrop(e)) return;
        // The highlight and Copy effect are applied only when TakesDrop accepts the data.
        // Otherwise the event is left unhandled.
        e.Effects = System.Windows.DragDropEffects.Copy;
        DropEdge.Stroke = (Brush)FindResource("Navigator2");
        DropEdge.StrokeThickness = 2.5;
        e.Handled = true;
    }

    private void SidePanel_DragLeave(object sender, System.Windows.DragEventArgs e) => QuietDropEdge();

    private void QuietDropEdge()
    {
        DropEdge.Stroke = (Brush)FindResource("SiteLineStrong");
        DropEdge.StrokeThickness = 1.5;
    }

    private void SidePanel_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The edge is reset before the checks, so it quiets even when the drop is rejected.
        QuietDropEdge();
        // A drop needs a selected thread id and a string array of file paths.
        if (!TakesDrop(e) || DataContext is not MainViewModel model ||
            model.Selected is not { } id ||
            e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files) return;
        model.DropOnThreadCommand.Execute(new ThreadDrop(id, files));
        e.Handled = true;
    }
}
