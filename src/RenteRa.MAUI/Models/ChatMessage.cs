/*
 * One chat entry keeps its raw text and rendered HTML side by side, with a starting WebView height
 * of 200 and its creation time in local time. ImageItem holds an image's id and URL and the source
 * and page it belongs to.
 */
namespace RenteRa.MAUI.Models;

public class ChatMessage
{
    public string Content { get; set; } = string.Empty;
    public bool IsUser { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string HtmlContent { get; set; } = string.Empty;
    public double WebViewHeight { get; set; } = 200;
    public bool IsTypingIndicator { get; set; }
    public List<ImageItem> Images { get; set; } = new();
}

public class ImageItem
{
    public string ImageId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int Page { get; set; }
}
