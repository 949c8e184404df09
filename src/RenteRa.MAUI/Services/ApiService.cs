/*
 * Sends a student's class label, questions and uploaded files to a REST backend and turns its JSON
 * replies into result objects. Every JSON call builds an anonymous body, normalises the class
 * label with NormalizeClass and sends it through PostAsync. PostAsync serialises the body, turns
 * any non-success reply into an exception and deserialises the result. The two upload methods
 * build multipart forms directly, and the info and health calls are plain GETs. All calls share
 * one HttpClient and one set of read options.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace RenteRa.MAUI.Services;

public class ApiService
{
    private readonly HttpClient _http;
    private readonly SettingsService _settings;

    public ApiService(SettingsService settings)
    {
        _settings = settings;
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(120)
        };
    }

    // -- Normalise class labels: "IX"/"Class IX"/"class9" → "9" -------------
    private static readonly Dictionary<string, string> RomanMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["i"]="1",["ii"]="2",["iii"]="3",["iv"]="4",["v"]="5",
            ["vi"]="6",["vii"]="7",["viii"]="8",["ix"]="9",["x"]="10",
            ["xi"]="11",["xii"]="12"
        };

    private static string NormalizeClass(string cls)
    {
        // Null, empty or whitespace labels become "", which the JSON methods still send as
        // student_class.
        if (string.IsNullOrWhiteSpace(cls)) return "";
        // Extract everything that looks like a digit run
        var digits = new string(cls.Where(char.IsDigit).ToArray()).TrimStart('0');
        // Digits found anywhere in the label are joined in order after leading zeros are dropped,
        // so "Class 09" gives "9". A label of only zeros, such as "0", becomes empty here and
        // falls through to the word path.
        if (digits.Length > 0) return digits;
        // Resolve Roman numerals / word labels
        var word = cls.Trim().ToLowerInvariant()
                      .Replace("class","").Replace("std","").Trim(' ','.', '-', ':');
        // After "class"/"std" and edge punctuation are stripped, "Std. VIII" becomes "viii" and
        // maps to "8". A label that matches no map entry is returned trimmed but otherwise
        // unchanged, keeping its case.
        return RomanMap.TryGetValue(word, out var n) ? n : cls.Trim();
    }

    // ── Chat ──────────────────────────────────────────────────────────────────
    public async Task<ChatResult> ChatAsync(
        string question,
        string studentClass = "8",
        string studentName = "Student",
        int topK = 8,
        IEnumerable<ChatHistoryEntry>? history = null,
        CancellationToken ct = default)
    {
        // history defaults to an empty array so the request carries [] rather than null, and the
        // snake_case member names become the JSON field names exactly as written.
        var body = new
        {
            question,
            student_class = NormalizeClass(studentClass),
            student_name  = studentName,
            top_k         = topK,
            history       = history ?? Array.Empty<ChatHistoryEntry>()
        };
        return await PostAsync<ChatResult>("/chat", body, ct);
    }

    // ── Summary ───────────────────────────────────────────────────────────────
    public async Task<SummaryResult> SummaryAsync(
        string subject,
        string studentClass,
        string chapter,
        string detailLevel = "medium",
        CancellationToken ct = default)
    {
        var body = new
        {
            subject,
            student_class = NormalizeClass(studentClass),
            chapter,
            detail_level  = detailLevel
        };
        return await PostAsync<SummaryResult>("/summary", body, ct);
    }

    // ── Quiz ──────────────────────────────────────────────────────────────────
    public async Task<QuizResult> QuizAsync(
        string subject,
        string studentClass,
        string topic,
        int numQuestions = 5,
        string difficulty = "medium",
        CancellationToken ct = default)
    {
        var body = new
        {
            subject,
            student_class = NormalizeClass(studentClass),
            topic,
            num_questions  = numQuestions,
            difficulty
        };
        return await PostAsync<QuizResult>("/quiz", body, ct);
    }

    // ── Doubt ─────────────────────────────────────────────────────────────────
    public async Task<DoubtResult> DoubtAsync(
        string doubt,
        string studentClass = "8",
        List<object>? history = null,
        CancellationToken ct = default)
    {
        // History entries are typed as object, so System.Text.Json serialises each one by its
        // runtime type.
        var body = new
        {
            doubt,
            student_class = NormalizeClass(studentClass),
            history       = history ?? new List<object>()
        };
        return await PostAsync<DoubtResult>("/doubt", body, ct);
    }

    // ── PDF Upload ────────────────────────────────────────────────────────────
    public async Task<PdfIndexResult> UploadPdfAsync(
        Stream fileStream, string fileName,
        string studentClass = "", string subject = "", string chapter = "",
        CancellationToken ct = default)
    {
        // Disposing sc at method end also disposes the caller's fileStream, so that stream cannot
        // be reused after this call.
        using var content = new MultipartFormDataContent();
        using var sc = new StreamContent(fileStream);
        sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
        content.Add(sc, "file", fileName);
        // Optional fields are added only when non-empty, so a blank class, subject or chapter is
        // left out of the form rather than sent as an empty part.
        if (!string.IsNullOrEmpty(studentClass)) content.Add(new StringContent(NormalizeClass(studentClass)), "student_class");
        if (!string.IsNullOrEmpty(subject))      content.Add(new StringContent(subject),      "subject");
        if (!string.IsNullOrEmpty(chapter))      content.Add(new StringContent(chapter),      "chapter");

        var resp = await _http.PostAsync("/pdf/upload", content, ct);
        // Unlike PostAsync, a failure here throws HttpRequestException from
        // EnsureSuccessStatusCode, without the server's error body.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<PdfIndexResult>(JsonOpts, ct)
               ?? throw new Exception("Empty response from server.");
    }

    /// <summary>
    /// Builds the same form as UploadPdfAsync but labelled text/plain and posted to
    /// /pdf/upload-text, so form-field changes need making in both.
    /// </summary>
    public async Task<PdfIndexResult> UploadTextAsync(
        Stream fileStream, string fileName,
        string studentClass = "", string subject = "", string chapter = "",
        CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        using var sc = new StreamContent(fileStream);
        sc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
        content.Add(sc, "file", fileName);
        if (!string.IsNullOrEmpty(studentClass)) content.Add(new StringContent(NormalizeClass(studentClass)), "student_class");
        if (!string.IsNullOrEmpty(subject))      content.Add(new StringContent(subject),      "subject");
        if (!string.IsNullOrEmpty(chapter))      content.Add(new StringContent(chapter),      "chapter");

        var resp = await _http.PostAsync("/pdf/upload-text", content, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<PdfIndexResult>(JsonOpts, ct)
               ?? throw new Exception("Empty response from server.");
    }

    // ── Knowledge Base Info ───────────────────────────────────────────────────
    public async Task<CollectionInfo> GetCollectionInfoAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/pdf/info", ct);
        resp.EnsureSuccessStatusCode();
        // A JSON null reply yields an empty CollectionInfo instead of an exception, unlike the
        // other calls.
        return await resp.Content.ReadFromJsonAsync<CollectionInfo>(JsonOpts, ct)
               ?? new CollectionInfo("", 0, null);
    }

    // ── Health ────────────────────────────────────────────────────────────────
    public async Task<bool> IsReachableAsync()
    {
        // Any exception, including a timeout, maps to false. The call takes no cancellation token,
        // so it can wait the full 120-second timeout.
        try
        {
            var resp = await _http.GetAsync("/health");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────
    private async Task<T> PostAsync<T>(string endpoint, object body, CancellationToken ct)
    {
        // The body is serialised with default options, so member names go out as declared.
        // JsonOpts is used only for reading, letting response property names match in any case.
        var json    = JsonSerializer.Serialize(body);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp    = await _http.PostAsync(endpoint, content, ct);

        // A non-success reply throws with its status code and raw body, for example "API error
        // 500: {...}", so callers can show the server's message.
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new Exception($"API error {(int)resp.StatusCode}: {err}");
        }

        // A literal JSON null is turned into an exception, so callers never receive null.
        return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct)
               ?? throw new Exception("Empty response from API.");
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
