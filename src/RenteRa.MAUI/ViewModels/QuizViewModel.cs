/*
 * Requests a quiz from the API for the chosen subject, class, topic, difficulty and question
 * count, lets the user answer it, then scores it. Generating replaces Questions and resets the
 * submitted state and score. Submitting marks every question as submitted so each can report
 * whether it is correct, then builds the score line. Resetting returns to the empty state. HasQuiz
 * and IsSubmitted track which of these phases the view is in.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteRa.MAUI.Models;
using RenteRa.MAUI.Services;
using Microsoft.Maui.Controls;
using System.Linq;

namespace RenteRa.MAUI.ViewModels;

public partial class QuizViewModel : BaseViewModel
{
    private readonly ApiService _api;

    [ObservableProperty] private string _selectedSubject    = "Science";
    [ObservableProperty] private string _selectedClass      = "8";
    [ObservableProperty] private string _topic              = string.Empty;
    [ObservableProperty] private string _selectedDifficulty = "Medium";
    [ObservableProperty] private int    _numberOfQuestions  = 5;
    [ObservableProperty] private bool   _isSubmitted        = false;
    [ObservableProperty] private string _scoreText          = string.Empty;
    [ObservableProperty] private bool   _hasQuiz            = false;

    public List<string> Subjects     { get; } = ["Science","Mathematics","Social Science","History","Geography","Civics","English"];
    public List<string> Classes      { get; } = ["6","7","8","9","10"];
    public List<string> Difficulties { get; } = ["Easy","Medium","Hard"];

    public ObservableCollection<QuizQuestion> Questions { get; } = new();

    public QuizViewModel(ApiService api, SettingsService settings)
    {
        _api          = api;
        // The saved student class replaces the "8" default.
        SelectedClass = settings.StudentClass;
    }

    [RelayCommand]
    private async Task GenerateQuizAsync()
    {
        // With no topic, an alert is shown and the API is not called.
        if (string.IsNullOrWhiteSpace(Topic))
        {
            await Shell.Current.DisplayAlert("Missing Info", "Please enter a topic.", "OK");
            return;
        }

        await RunSafeAsync(async () =>
        {
            // Difficulty is sent in lower case, so "Medium" goes out as "medium".
            var result = await _api.QuizAsync(
                SelectedSubject, SelectedClass, Topic,
                NumberOfQuestions, SelectedDifficulty.ToLower());

            // The old questions are cleared only after the API returns, so a failed call keeps
            // them.
            Questions.Clear();
            foreach (var q in result.Questions)
                Questions.Add(new QuizQuestion
                {
                    Question    = q.Question,
                    Options     = q.Options,
                    Answer      = q.Answer,
                    Explanation = q.Explanation,
                });

            // These are reset because a new quiz may follow one that was already submitted.
            IsSubmitted = false;
            ScoreText   = string.Empty;
            HasQuiz     = true;
        }, "Generating quiz…");
    }

    [RelayCommand]
    private void SubmitQuiz()
    {
        // This guard also keeps total from being zero in the division below.
        if (!Questions.Any()) return;

        IsSubmitted = true;
        foreach (var q in Questions)
            q.IsSubmitted = true;

        var correct = Questions.Count(q => q.IsCorrect);
        var total   = Questions.Count;
        // The cast truncates rather than rounds: 2 of 3 correct gives 66.66…, shown as 66%.
        var pct     = (int)((double)correct / total * 100);

        // 80% or more gets the trophy and 50% or more the thumbs-up. Four correct out of five is
        // exactly 80, so it gets the trophy.
        ScoreText = $"{(pct >= 80 ? "🏆" : pct >= 50 ? "👍" : "📚")}  Score: {correct}/{total} ({pct}%)";
    }

    [RelayCommand]
    private void ResetQuiz()
    {
        Questions.Clear();
        IsSubmitted = false;
        ScoreText   = string.Empty;
        HasQuiz     = false;
        // The topic is cleared as well, so generating again asks for a new topic first.
        Topic       = string.Empty;
    }
}
