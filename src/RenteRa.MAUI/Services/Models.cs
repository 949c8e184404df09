/*
 * Immutable records that hold JSON payloads for chat answers with images, summaries, quizzes,
 * doubt explanations, PDF indexing and collection info; attributes map snake_case keys onto
 * PascalCase properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenteRa.MAUI.Services
{
    /// <summary>
    /// The property: target puts JsonPropertyName on the generated property, where System.Text.Json
    /// reads it, rather than on the constructor parameter.
    /// </summary>
    public record ChatResult(
        string Answer,
        [property: JsonPropertyName("context_used")] bool ContextUsed,
        List<string> Sources,
        List<ImageResult> Images
    );

    public record ImageResult(
        [property: JsonPropertyName("image_id")] string ImageId,
        string Url,
        string Source,
        int Page
    );

    public record SummaryResult(
        string Summary,
        string Chapter,
        string Subject,
        [property: JsonPropertyName("student_class")] string StudentClass
    );

    public record QuizResult(List<QuizQuestionApi> Questions, int Total);
    public record QuizQuestionApi(string Question, List<string> Options, string Answer, string Explanation);

    public record DoubtResult(
        string Explanation,
        [property: JsonPropertyName("context_used")] bool ContextUsed
    );

    public record PdfIndexResult(
        string Message,
        [property: JsonPropertyName("chunks_indexed")] int ChunksIndexed,
        [property: JsonPropertyName("file_name")] string FileName
    );

    /// <summary>
    /// Defaults let this record be built with no arguments; Sources then stays null, not an empty
    /// list.
    /// </summary>
    public record CollectionInfo(
        [property: JsonPropertyName("collection_name")] string CollectionName = "",
        [property: JsonPropertyName("total_chunks")] int TotalChunks = 0,
        List<string> Sources = null
    );
}
