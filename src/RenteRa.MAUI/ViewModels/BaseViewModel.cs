/*
 * RunSafeAsync sets IsBusy and a status message, then awaits the work. It shows any exception's
 * message in an alert through Shell.Current instead of letting it propagate, and clears IsBusy
 * even when the work fails, while StatusMessage stays set. IsNotBusy is notified together with
 * IsBusy so that bindings to either one refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenteRa.MAUI.ViewModels;

public partial class BaseViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    [ObservableProperty] private string _statusMessage = string.Empty;

    public bool IsNotBusy => !IsBusy;

    // ── Busy wrapper ──────────────────────────────────────────────
    protected async Task RunSafeAsync(Func<Task> action, string busyMessage)
    {
        IsBusy        = true;
        StatusMessage = busyMessage;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // ApiService puts the server's error text into the message.
            await Shell.Current.DisplayAlertAsync("Error", ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
