namespace Pelnevik.Legacy.App.Views;

/// <summary>Build pages, people and places: plain controls bound to the window's MainViewModel.</summary>
public partial class BuildView : System.Windows.Controls.UserControl
{
    public BuildView() => InitializeComponent();
}
