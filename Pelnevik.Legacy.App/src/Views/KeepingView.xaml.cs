namespace Pelnevik.Legacy.App.Views;

/// <summary>Lanterns, files and photos: plain controls bound to the window's MainViewModel.</summary>
public partial class KeepingView : System.Windows.Controls.UserControl
{
    public KeepingView() => InitializeComponent();
}
