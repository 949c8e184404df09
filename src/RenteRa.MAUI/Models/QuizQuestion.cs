/*
 * The question's text, options, answer and explanation are plain properties, while the pupil's
 * choice and submission raise change notifications. IsCorrect compares the choice with Answer by
 * exact, case-sensitive string equality.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenteRa.MAUI.Models;

public partial class QuizQuestion : ObservableObject
{
    public string Question { get; set; } = string.Empty;
    public List<string> Options { get; set; } = new();
    public string Answer { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;

    // Chosen and submitted after the question is on screen.
    [ObservableProperty] private string? _selectedOption;
    [ObservableProperty] private bool _isSubmitted;

    public bool IsCorrect => SelectedOption == Answer;
}
