using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Views;

public partial class ChatPage : ContentPage
{
    public ChatPage(ChatViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        // Name and class prompts on the first visit, or the saved history.
        Appearing += async (_, _) => await vm.InitializeAsync();
    }
}
