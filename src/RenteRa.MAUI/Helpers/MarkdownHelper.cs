/*
 * ToHtml renders Markdown through one shared Markdig pipeline with the advanced extensions, and
 * treats null as empty text. Page wraps that body in a whole HTML document with a viewport and a
 * style sheet for the WebViews, as it does for the fixed typing placeholder.
 */
using Markdig;

namespace RenteRa.MAUI.Helpers;

public static class MarkdownHelper
{
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    // ── HTML pages for the WebViews ───────────────────────────────
    public static string ToHtml(string markdown) =>
        Page(Markdown.ToHtml(markdown ?? string.Empty, Pipeline));

    public static string TypingIndicatorHtml { get; } = Page("<p><i>Typing…</i></p>");

    private static string Page(string body) =>
        "<html><head><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        "<style>body{font-family:sans-serif;font-size:15px;color:#212121;margin:0;background:transparent}" +
        "img{max-width:100%}</style></head><body>" + body + "</body></html>";
}
