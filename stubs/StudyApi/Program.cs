// Stand-in for the study API (FastAPI + ChromaDB + Gemini in production), which can't be had here.
// It serves exactly the calls that the app's ApiService makes, keeps its index in memory, and builds
// every answer from the uploaded material by plain rules: word overlap ranks the chunks, and the
// answers are sentences taken from the best ones. No language model runs.
// Start: dotnet run --project stubs/StudyApi -- --urls http://127.0.0.1:8000
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var chunks = new List<Chunk>();
var images = new Dictionary<string, (byte[] Bytes, string Type)>();

app.MapGet("/health", () => new { Status = "ok" });

// ── Indexing ──────────────────────────────────────────────────────
app.MapPost("/pdf/upload", async (HttpRequest request) =>
{
    var (form, bytes, name) = await ReadUploadAsync(request);
    var pages = new List<(int Page, string Text, List<string> ImageIds)>();
    try
    {
        using var pdf = PdfDocument.Open(bytes);
        foreach (var page in pdf.GetPages())
        {
            var ids = new List<string>();
            foreach (var image in page.GetImages())
            {
                var id = $"{Guid.NewGuid():N}";
                lock (images) images[id] = image.TryGetPng(out var png) ? (png, "image/png") : (image.RawBytes.ToArray(), "image/jpeg");
                ids.Add(id);
            }
            pages.Add((page.Number, string.Join(" ", page.GetWords().Select(w => w.Text)), ids));
        }
    }
    catch
    {
        return Refuse(400, $"{name} is not a readable PDF.");
    }
    return Index(form, name, pages);
});

app.MapPost("/pdf/upload-text", async (HttpRequest request) =>
{
    var (form, bytes, name) = await ReadUploadAsync(request);
    return Index(form, name, [(1, System.Text.Encoding.UTF8.GetString(bytes), [])]);
});

app.MapGet("/pdf/info", () =>
{
    lock (chunks)
        return new { CollectionName = "study_material", TotalChunks = chunks.Count, Sources = chunks.Select(c => c.FileName).Distinct().ToList() };
});

app.MapGet("/images/{imageId}", (string imageId) =>
{
    lock (images)
        return images.TryGetValue(imageId, out var image) ? Results.File(image.Bytes, image.Type) : Refuse(404, "No such image.");
});

// ── Answers ───────────────────────────────────────────────────────
app.MapPost("/chat", (ChatRequest body, HttpRequest request) =>
{
    if (string.IsNullOrWhiteSpace(body.Question)) return Refuse(400, "Question must not be empty.");
    var best = Rank(body.Question, body.StudentClass).Take(Math.Max(1, body.TopK)).ToList();
    if (best.Count == 0)
        return Results.Ok(new { Answer = $"I found nothing about \"{body.Question.Trim()}\" in the uploaded material for Class {body.StudentClass}.", ContextUsed = false, Sources = new List<string>(), Images = new List<object>() });

    var lines = BestSentences(best, Stems(body.Question), 4).Select(s => "- " + s);
    var sources = best.Select(c => $"{c.FileName}, page {c.Page}").Distinct().ToList();
    var answer = $"**{body.StudentName}**, here is what your material says:\n\n{string.Join("\n", lines)}\n\n*From {string.Join("; ", sources)}*";
    var pictures = best.DistinctBy(c => (c.FileName, c.Page))
        .SelectMany(c => c.ImageIds.Select(id => new { ImageId = id, Url = $"{request.Scheme}://{request.Host}/images/{id}", Source = c.FileName, c.Page }))
        .ToList();
    return Results.Ok(new { Answer = answer, ContextUsed = true, Sources = sources, Images = pictures });
});

app.MapPost("/doubt", (DoubtRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.Doubt)) return Refuse(400, "Doubt must not be empty.");
    var best = Rank(body.Doubt, body.StudentClass).Take(3).ToList();
    if (best.Count == 0)
        return Results.Ok(new { Explanation = $"I found nothing about \"{body.Doubt.Trim()}\" in the uploaded material.", ContextUsed = false });
    var steps = BestSentences(best, Stems(body.Doubt), 4).Select((s, i) => $"{i + 1}. {s}");
    return Results.Ok(new { Explanation = $"### Step by step\n\n{string.Join("\n", steps)}", ContextUsed = true });
});

app.MapPost("/summary", (SummaryRequest body) =>
{
    var material = OfChapter(body.Chapter);
    if (material.Count == 0) return Refuse(404, $"No material found for chapter \"{body.Chapter}\".");
    var count = body.DetailLevel switch { "brief" => 3, "detailed" => 12, _ => 6 };
    var frequency = material.SelectMany(c => Words(c.Text)).CountBy(w => w).ToDictionary();
    var sentences = material.SelectMany(c => Sentences(c.Text)).Distinct().ToList();
    var key = sentences.Select(s => (Sentence: s, Words: Words(s)))
                       .OrderByDescending(x => x.Words.Sum(w => frequency[w]) / (double)(x.Words.Count + 1))
                       .Take(count).Select(x => x.Sentence).OrderBy(sentences.IndexOf);
    var summary = $"## {body.Chapter}\n\n{string.Join("\n", key.Select(s => "- " + s))}";
    return Results.Ok(new { Summary = summary, body.Chapter, body.Subject, body.StudentClass });
});

app.MapPost("/quiz", (QuizRequest body) =>
{
    var material = OfChapter(body.Topic);
    if (material.Count == 0) material = Rank(body.Topic ?? "", body.StudentClass).ToList();
    var pool = material.SelectMany(c => Words(c.Text)).Where(w => w.Length > 3).Distinct().ToList();
    var questions = new List<object>();
    foreach (var sentence in material.SelectMany(c => Sentences(c.Text)).Distinct())
    {
        if (questions.Count >= body.NumQuestions) break;
        var answer = Words(sentence).Where(w => w.Length > 3).MaxBy(w => w.Length);
        var others = pool.Where(w => w != answer).OrderBy(_ => Random.Shared.Next()).Take(3).ToList();
        if (answer is null || others.Count < 3) continue;
        var question = Regex.Replace(sentence, $@"\b{answer}\b", "_____", RegexOptions.IgnoreCase);
        var options = others.Append(answer).OrderBy(_ => Random.Shared.Next()).ToList();
        questions.Add(new { Question = question, Options = options, Answer = answer, Explanation = sentence });
    }
    if (questions.Count == 0) return Refuse(404, $"No material found for topic \"{body.Topic}\".");
    return Results.Ok(new { Questions = questions, Total = questions.Count });
});

app.Run();

// ── Helpers ───────────────────────────────────────────────────────
static async Task<(IFormCollection Form, byte[] Bytes, string Name)> ReadUploadAsync(HttpRequest request)
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"] ?? throw new BadHttpRequestException("A file is required.");
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    return (form, buffer.ToArray(), file.FileName);
}

IResult Index(IFormCollection form, string name, List<(int Page, string Text, List<string> ImageIds)> pages)
{
    var added = pages
        .SelectMany(p => Split(p.Text).Select(text => new Chunk(text, name, p.Page,
            form["student_class"].ToString(), form["subject"].ToString(), form["chapter"].ToString(), p.ImageIds)))
        .ToList();
    if (added.Count == 0) return Refuse(400, $"No text found in {name}.");
    lock (chunks) chunks.AddRange(added);
    return Results.Ok(new { Message = $"Indexed {name}", ChunksIndexed = added.Count, FileName = name });
}

// Chunks of the pupil's class (or of no class) that share words with the query, most shared first.
IEnumerable<Chunk> Rank(string query, string? studentClass)
{
    var wanted = Stems(query);
    lock (chunks)
        return chunks.Where(c => c.StudentClass == "" || c.StudentClass == studentClass)
                     .Select(c => (Chunk: c, Score: Stems(c.Text).Intersect(wanted).Count()))
                     .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Select(x => x.Chunk).ToList();
}

// Chunks whose chapter field or text names the chapter.
List<Chunk> OfChapter(string? chapter)
{
    if (string.IsNullOrWhiteSpace(chapter)) return [];
    var name = chapter.Trim();
    lock (chunks)
        return chunks.Where(c => c.Chapter.Contains(name, StringComparison.OrdinalIgnoreCase)
                              || c.Text.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
}

static IEnumerable<string> BestSentences(List<Chunk> best, HashSet<string> wanted, int count) =>
    best.SelectMany(c => Sentences(c.Text)).Distinct()
        .OrderByDescending(s => Stems(s).Intersect(wanted).Count()).Take(count);

static HashSet<string> Words(string text) =>
    Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value)
         .Where(w => w.Length > 2 && !StopWords.Contains(w)).ToHashSet();

// Words with a plural "s" dropped, so "isotope" meets "isotopes".
static HashSet<string> Stems(string text) =>
    Words(text).Select(w => w.Length > 4 && w.EndsWith('s') ? w[..^1] : w).ToHashSet();

static List<string> Sentences(string text) =>
    Regex.Split(Regex.Replace(text, @"\s+", " ").Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToList();

// Sentences gathered into chunks of about 600 characters.
static List<string> Split(string text)
{
    var result = new List<string>();
    var current = "";
    foreach (var sentence in Sentences(text))
    {
        if (current.Length > 0 && current.Length + sentence.Length > 600) { result.Add(current); current = ""; }
        current = current.Length == 0 ? sentence : current + " " + sentence;
    }
    if (current.Length > 0) result.Add(current);
    return result;
}

static IResult Refuse(int status, string detail) => Results.Json(new { Detail = detail }, statusCode: status);

record Chunk(string Text, string FileName, int Page, string StudentClass, string Subject, string Chapter, List<string> ImageIds);
record ChatRequest(string? Question, string? StudentClass, string? StudentName, int TopK);
record DoubtRequest(string? Doubt, string? StudentClass);
record SummaryRequest(string? Subject, string? StudentClass, string? Chapter, string? DetailLevel);
record QuizRequest(string? Subject, string? StudentClass, string? Topic, int NumQuestions, string? Difficulty);

static partial class Program
{
    private static readonly HashSet<string> StopWords =
    [
        "the", "and", "for", "are", "was", "were", "what", "why", "how", "which", "this", "that", "with",
        "from", "into", "does", "its", "has", "have", "who", "when", "where", "can", "you", "your", "about",
        "they", "them", "their", "there", "then", "than", "also", "not", "but", "our", "all", "any", "tell"
    ];
}
