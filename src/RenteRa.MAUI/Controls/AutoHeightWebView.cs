using System.Globalization;

namespace RenteRa.MAUI.Controls;

/// <summary>A WebView whose height follows its content once the page has loaded.</summary>
public class AutoHeightWebView : WebView
{
    public AutoHeightWebView()
    {
        Navigated += async (_, e) =>
        {
            if (e.Result != WebNavigationResult.Success) return;
            var height = await EvaluateJavaScriptAsync("document.body.scrollHeight");
            if (double.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && h > 0)
                HeightRequest = h;
        };
    }
}
