/*
 * Loads the page's XAML layout and binds it to the supplied summary view model.
 */
namespace RenteRa.MAUI.Views;

public partial class SummaryPage : ContentPage
{
    public SummaryPage(ViewModels.SummaryViewModel vm)
    {
        InitializeComponent();
        // Bindings declared in the XAML resolve against this view model.
        BindingContext = vm;
    }
}
