/*
 * Backs the settings screen. It copies the saved API base URL and student profile from
 * SettingsService into observable properties, checks whether the API can be reached, and uploads
 * picked PDF or text files with a class and subject to ApiService. The constructor loads the saved
 * values and InitializeAsync fills in the live status. Profile edits are written back through the
 * generated change hooks, while the API URL is written only by SaveApiUrl. Each upload batch ends
 * by re-querying the collection so PdfStatus shows the new chunk total.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteRa.MAUI.Services;

namespace RenteRa.MAUI.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    private readonly SettingsService _settings;
    private readonly ApiService      _api;

    [ObservableProperty] private string _apiUrl        = string.Empty;
    /// <summary>
    /// Shown until RefreshPdfStatusAsync replaces it with a count, the empty message or the failure
    /// message.
    /// </summary>
    [ObservableProperty] private string _pdfStatus     = "Checking…";
    [ObservableProperty] private bool   _apiReachable  = false;

    // Profile
    [ObservableProperty]
    private string _studentClass = "8";

    [ObservableProperty]
    private string _studentName  = string.Empty;

    public List<string> Classes { get; } = ["6", "7", "8", "9", "10"];

    /// <summary>
    /// The toolkit calls this only when the value really changes, so the constructor's load
    /// triggers it whenever the saved class differs from the default "8", for example "9", and a
    /// status message appears on load.
    /// </summary>
    partial void OnStudentClassChanged(string value)
    {
        _settings.StudentClass = value;
        StatusMessage = $"✅ Saved — Class {value}, {_settings.StudentName}";
    }

    /// <summary>
    /// Stores the raw text on every change, while SaveProfile stores the trimmed form.
    /// </summary>
    partial void OnStudentNameChanged(string value)
        => _settings.StudentName = value;

    public SettingsViewModel(SettingsService settings, ApiService api)
    {
        _settings      = settings;
        _api           = api;
        ApiUrl         = _settings.ApiBaseUrl;
        // Class is assigned before name, so OnStudentClassChanged builds its message from the
        // saved name in _settings, not from this property.
        StudentClass   = _settings.StudentClass;
        StudentName    = _settings.StudentName;
    }

    [RelayCommand]
    private void SaveProfile()
    {
        _settings.StudentName  = StudentName.Trim();
        _settings.StudentClass = StudentClass;
        StatusMessage          = $"✅ Saved — {_settings.StudentName}, Class {StudentClass}";
    }

    /// <summary>
    /// Runs in sequence, so the connection message is set before PdfStatus is fetched, and the
    /// refresh swallows its own errors.
    /// </summary>
    public async Task InitializeAsync()
    {
        await CheckConnectionAsync();
        await RefreshPdfStatusAsync();
    }

    [RelayCommand]
    private void SaveApiUrl()
    {
        // Only the stored value changes and _api is not reconfigured here, so the message asks for
        // a restart.
        _settings.ApiBaseUrl = ApiUrl;
        StatusMessage        = "✅ API URL saved. Restart app to apply.";
    }

    [RelayCommand]
    private async Task CheckConnectionAsync()
    {
        ApiReachable  = await _api.IsReachableAsync();
        StatusMessage = ApiReachable
            ? "✅ API is reachable"
            : "❌ Cannot reach API";
    }

    [RelayCommand]
    private async Task UploadPdfAsync()
    {
        var results = await FilePicker.Default.PickMultipleAsync(new PickOptions
        {
            PickerTitle = "Select FENLARIX PDFs",
            FileTypes   = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.Android,    ["application/pdf"] },
                { DevicePlatform.iOS,        ["com.adobe.pdf"]   },
                { DevicePlatform.MacCatalyst,["com.adobe.pdf"]   },
                { DevicePlatform.WinUI,      [".pdf"]            },
            })
        });

        // A cancelled or empty pick returns before any prompt is shown.
        if (results is null || !results.Any()) return;

        var studentClass = await Shell.Current.DisplayPromptAsync(
            "Class", "Which class is this PDF for?",
            "OK", "Cancel", "e.g. 9", keyboard: Keyboard.Numeric);
        // Cancel returns null and aborts, while OK with an empty field gives an empty string that
        // is still sent after trimming.
        if (studentClass is null) return;

        var subject = await Shell.Current.DisplayPromptAsync(
            "Subject", "Which subject?",
            "OK", "Cancel", "e.g. Science");
        if (subject is null) return;

        await RunSafeAsync(async () =>
        {
            // Files upload one at a time and each status overwrites the last, so only the final
            // file's result stays visible; an exception ends the loop and skips the refresh, and
            // files already sent stay indexed.
            foreach (var file in results)
            {
                StatusMessage = $"Uploading {file.FileName}…";
                // The stream is disposed at the end of each iteration, before the next file is
                // opened.
                using var stream = await file.OpenReadAsync();
                var res = await _api.UploadPdfAsync(
                    stream, file.FileName, studentClass.Trim(), subject.Trim());
                StatusMessage = $"✅ {res.FileName} — {res.ChunksIndexed} chunks indexed";
            }
            await RefreshPdfStatusAsync();
        }, "Uploading PDFs…");
    }

    [RelayCommand]
    private async Task UploadTextAsync()
    {
        var results = await FilePicker.Default.PickMultipleAsync(new PickOptions
        {
            PickerTitle = "Select Text Files (.txt)",
            FileTypes   = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.Android,     ["text/plain"]      },
                { DevicePlatform.iOS,         ["public.plain-text"]},
                { DevicePlatform.MacCatalyst, ["public.plain-text"]},
                { DevicePlatform.WinUI,       [".txt"]            },
            })
        });

        if (results is null || !results.Any()) return;

        // Ask for class
        var studentClass = await Shell.Current.DisplayPromptAsync(
            "Class", "Which class is this content for?",
            "OK", "Cancel", "e.g. 9", keyboard: Keyboard.Numeric);
        if (studentClass is null) return;

        // Ask for subject
        var subject = await Shell.Current.DisplayPromptAsync(
            "Subject", "Which subject?",
            "OK", "Cancel", "e.g. Science");
        if (subject is null) return;

        // Ask for chapter (optional)
        var chapter = await Shell.Current.DisplayPromptAsync(
            "Chapter", "Chapter name (optional):",
            "OK", "Cancel", "e.g. Chapter 5 - Atoms");

        // Unlike class and subject, cancelling the chapter prompt does not abort, and the null
        // result is sent as an empty string.
        await RunSafeAsync(async () =>
        {
            foreach (var file in results)
            {
                StatusMessage = $"Uploading {file.FileName}…";
                using var stream = await file.OpenReadAsync();
                var res = await _api.UploadTextAsync(
                    stream, file.FileName,
                    studentClass.Trim(),
                    subject.Trim(),
                    chapter?.Trim() ?? "");
                StatusMessage = $"✅ {res.FileName} — {res.ChunksIndexed} chunks indexed";
            }
            await RefreshPdfStatusAsync();
        }, "Uploading text files…");
    }

    private async Task RefreshPdfStatusAsync()
    {
        // Any exception is caught here, so a failed status fetch never fails the upload commands
        // that call this method.
        try
        {
            var info      = await _api.GetCollectionInfoAsync();
            // For example, 42 chunks from 3 sources gives "✅ 42 chunks from 3 PDF(s)", and a null
            // Sources list counts as 0.
            PdfStatus     = info.TotalChunks != 0
                ? $"✅ {info.TotalChunks} chunks from {info.Sources?.Count ?? 0} PDF(s)"
                : "No PDFs indexed yet.";
        }
        catch { PdfStatus = "Could not fetch PDF info."; }
    }
}
