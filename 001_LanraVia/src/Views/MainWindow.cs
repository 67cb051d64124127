using System.Windows;
using LanraVia.ViewModels;

namespace LanraVia.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow(ProfilesController profiles) { }
    public void OpenSettings(SettingsTab tab) { }
}
