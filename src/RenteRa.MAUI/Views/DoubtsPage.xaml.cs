/*
 * Page that binds its layout to the injected doubts view model.
 */
using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Views;

public partial class DoubtsPage : ContentPage
{
    public DoubtsPage(DoubtsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
