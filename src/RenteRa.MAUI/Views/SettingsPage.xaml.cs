using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// View model comes from the caller, so the page never creates its own.
    /// </summary>
    public SettingsPage(SettingsViewModel vm)
    {
        // Bindings resolve against the context set below, after the XAML loads.
        InitializeComponent();
        BindingContext = vm;
        // Checks the connection and the content status each time the tab opens.
        Appearing += async (_, _) => await vm.InitializeAsync();
    }
}
