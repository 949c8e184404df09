using System.Text.Json.Serialization;

namespace RenteRa.MAUI.Services
{
    /// <summary>
    /// Represents a single entry in the chat history, containing the role (user or assistant)
    /// and the content of the message.
    /// </summary>
    public record ChatHistoryEntry(
        [property: JsonPropertyName("role")] string Role,
        [property: JsonPropertyName("content")] string Content
    );
}
