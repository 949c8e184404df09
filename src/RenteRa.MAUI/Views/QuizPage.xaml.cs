/*
 * Builds the quiz page from its XAML and binds it to the passed-in view model.
 */
using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Views;

public partial class QuizPage : ContentPage
{
    public QuizPage(QuizViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
