/*
 * Navigation shell whose layout InitializeComponent loads from its paired XAML.
 */
namespace RenteRa.MAUI;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
