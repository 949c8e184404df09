/*
 * Runs a tutoring chat: each doubt is shown in Conversation, sent to the API with earlier
 * exchanges, and the tutor's explanation is appended. Two records are kept side by side,
 * Conversation for display and _history for the API, and clearing resets both.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteRa.MAUI.Models;
using RenteRa.MAUI.Services;

namespace RenteRa.MAUI.ViewModels;

public partial class DoubtsViewModel : BaseViewModel
{
    private readonly ApiService _api;
    /// <summary>
    /// Earlier student and tutor turns as anonymous role/content objects, passed with each request.
    /// </summary>
    private readonly List<object> _history = new();

    [ObservableProperty] private string _selectedClass = "8";
    [ObservableProperty] private string _doubtText = string.Empty;

    public List<string> Classes { get; } = ["6","7","8","9","10"];
    public ObservableCollection<ChatMessage> Conversation { get; } = new();

    public DoubtsViewModel(ApiService api, SettingsService settings)
    {
        _api = api;
        SelectedClass = settings.StudentClass;

        // Welcome message
        Conversation.Add(new ChatMessage
        {
            Content = "🤔 Stuck on a concept? Describe your doubt and I'll explain it step-by-step!",
            IsUser  = false
        });
    }

    [RelayCommand]
    private async Task SolveDoubtAsync()
    {
        if (string.IsNullOrWhiteSpace(DoubtText)) return;

        // The trimmed text is captured before the input is cleared, so the request and the chat
        // bubble still get it.
        var doubt = DoubtText.Trim();
        DoubtText = string.Empty;

        Conversation.Add(new ChatMessage { Content = doubt, IsUser = true });

        await RunSafeAsync(async () =>
        {
            // At this point _history holds only finished exchanges, not the current doubt.
            var result = await _api.DoubtAsync(doubt, SelectedClass, _history);

            Conversation.Add(new ChatMessage
            {
                Content = result.Explanation,
                IsUser  = false
            });

            // These turns are appended only after a reply arrives, so if DoubtAsync throws, no
            // unpaired student turn is left in the history.
            _history.Add(new { role = "student", content = doubt });
            // Turns are added two at a time, so the count grows 2, 4, … 12, then 14, and dropping
            // the oldest pair brings it back to 12, capping the history at six exchanges.
            _history.Add(new { role = "tutor",   content = result.Explanation });

            // Keep history manageable
            if (_history.Count > 12)
                _history.RemoveRange(0, 2);

        }, "Working out your doubt…");
    }

    [RelayCommand]
    private void ClearConversation()
    {
        Conversation.Clear();
        // Clearing _history as well means the next request starts with no earlier context.
        _history.Clear();
        Conversation.Add(new ChatMessage
        {
            Content = "Conversation cleared. Ask your next doubt!",
            IsUser  = false
        });
    }
}
