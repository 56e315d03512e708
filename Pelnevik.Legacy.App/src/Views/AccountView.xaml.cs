namespace Pelnevik.Legacy.App.Views;

/// <summary>Account and sync: plain controls bound to the window's MainViewModel.</summary>
public partial class AccountView : System.Windows.Controls.UserControl
{
    public AccountView() => InitializeComponent();
}
