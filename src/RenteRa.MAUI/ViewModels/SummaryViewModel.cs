/*
 * Backs a chapter-summary screen where the user picks subject, class and detail level and types a
 * chapter name. GenerateSummaryAsync asks ApiService for a summary and stores its plain text, its
 * HTML and an estimated view height. Share and Clear then act on that stored result, and
 * HasSummary gates sharing until ClearSummary resets it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteRa.MAUI.Helpers;
using RenteRa.MAUI.Services;

namespace RenteRa.MAUI.ViewModels;

public partial class SummaryViewModel : BaseViewModel
{
    public List<string> Subjects { get; } = new()
    {
        "Science", "Mathematics", "Social Science", "History",
        "Geography", "Civics", "English", "Hindi"
    };
    public List<string> Classes { get; } = new() { "6", "7", "8", "9", "10" };
    public List<string> DetailLevels { get; } = new() { "Brief", "Medium", "Detailed" };

    private readonly ApiService _api;

    [ObservableProperty] private string _selectedSubject = "Science";
    [ObservableProperty] private string _selectedClass   = "8";
    [ObservableProperty] private string _chapterName     = string.Empty;
    [ObservableProperty] private string _detailLevel     = "Medium";
    [ObservableProperty] private string _summaryText     = string.Empty;
    [ObservableProperty] private string _summaryHtml     = string.Empty;
    [ObservableProperty] private double _summaryViewHeight = 300;
    [ObservableProperty] private bool   _hasSummary      = false;

    public SummaryViewModel(ApiService api, SettingsService settings)
    {
        _api = api;
        // The class saved in settings replaces the field's "8" default when the view model is
        // created.
        SelectedClass = settings.StudentClass;
    }

    [RelayCommand]
    private async Task GenerateSummaryAsync()
    {
        // Checked before RunSafeAsync so an empty chapter shows an alert without calling the
        // server.
        if (string.IsNullOrWhiteSpace(ChapterName))
        {
            await Shell.Current.DisplayAlert("Missing Info", "Please enter a chapter name.", "OK");
            return;
        }

        await RunSafeAsync(async () =>
        {
            // DetailLevel is lowercased, so "Medium" is sent as "medium", the same form as
            // ApiService's default.
            var result = await _api.SummaryAsync(
                SelectedSubject,
                SelectedClass,
                ChapterName,
                DetailLevel.ToLower());

            // These values are set only after the call returns. HasSummary is set last, once the
            // text, HTML and height are all in place.
            SummaryText       = result.Summary;
            SummaryHtml       = MarkdownHelper.ToHtml(result.Summary);
            SummaryViewHeight = EstimateHeight(result.Summary);
            HasSummary        = true;
        }, "Generating summary…");
    }

    [RelayCommand]
    private async Task ShareSummaryAsync()
    {
        if (!HasSummary) return;
        await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(
            new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest
            {
                Title = $"FENLARIX Summary – {ChapterName} (Class {SelectedClass} {SelectedSubject})",
                Text  = SummaryText
            });
    }

    [RelayCommand]
    private void ClearSummary()
    {
        // Resets to the same values as the field initialisers but keeps the chosen subject, class
        // and detail level.
        SummaryText       = string.Empty;
        SummaryHtml       = string.Empty;
        SummaryViewHeight = 300;
        HasSummary        = false;
        ChapterName       = string.Empty;
    }

    // Rough height estimate so the Grid doesn't scroll even if Summary uses it.
    // ~22 px per rendered line at default font size in this app.
    private static double EstimateHeight(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return 300;
        double height = 0;
        // Worked example: "## Intro", a blank line and an 80-character line give 30 + 10 +
        // ceil(80/38) × 22 = 30 + 10 + 66 = 106. Adding 80 gives 186, which is raised to the 300
        // floor.
        foreach (var line in markdown.Split('\n'))
        {
            var t = line.TrimStart();
            // Headings are tested on the indent-stripped text, but the wrap width below uses the
            // untrimmed line, so leading spaces count. Lines starting "#### " or deeper fall to
            // the text case, and any non-blank line costs at least 22.
            if      (t.StartsWith("# "))    height += 36;   // H1
            else if (t.StartsWith("## "))   height += 30;   // H2
            else if (t.StartsWith("### "))  height += 26;   // H3
            else if (string.IsNullOrWhiteSpace(t)) height += 10;
            else                            height += Math.Ceiling(Math.Max(1, line.Length / 38.0)) * 22;
        }
        return Math.Max(300, height + 80); // +80 for headingLabel/buttons/dividers
    }
}
