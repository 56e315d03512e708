namespace Pelnevik.Legacy.App.Views;

/// <summary>Expeditions, charts and the map: plain controls bound to the window's MainViewModel.</summary>
public partial class ExploreView : System.Windows.Controls.UserControl
{
    public ExploreView() => InitializeComponent();
}
