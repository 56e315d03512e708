namespace Pelnevik.Legacy.App.Views;

/// <summary>The knot and its threads: plain controls bound to the window's MainViewModel.</summary>
public partial class ThreadsView : System.Windows.Controls.UserControl
{
    public ThreadsView() => InitializeComponent();
}
