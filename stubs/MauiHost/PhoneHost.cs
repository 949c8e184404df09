// Stand-in for the phone: plugs MAUI's platform services into this process, starts the app through
// MauiProgram.CreateMauiApp(), and shows the current page as text. It does the platform's part only:
// pages, view models and services are the app's own. Dialogs are answered from the given input.
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using RenteRa.MAUI;

namespace MauiHost;

public sealed class PhoneHost
{
    private static readonly TimeSpan BusyLimit = TimeSpan.FromMinutes(3);
    private static bool _fileReadPatched;

    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly HostSynchronizationContext _context = new();
    private readonly List<View> _controls = new();
    private Window? _window;

    /// <summary>The app's service container, as MauiProgram built it.</summary>
    public IServiceProvider Services { get; }

    public PhoneHost(string dataDir, TextReader input, TextWriter output)
    {
        _input  = input;
        _output = output;
        Directory.CreateDirectory(dataDir);

        var dispatcher = new HostDispatcher(_context);
        DispatcherProvider.SetCurrent(dispatcher);
        Plug(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        Plug(typeof(FileSystem), "SetCurrent", new HostFileSystem(Path.GetFullPath(dataDir)));
        Plug(typeof(FilePicker), "SetDefault", new HostFilePicker(input, output));
        Plug(typeof(Share), "SetDefault", new HostShare(output));
        Plug(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(a => dispatcher.Dispatch(a)));
        PatchFileRead();

        Services = MauiProgram.CreateMauiApp().Services;
    }

    // ── Start ─────────────────────────────────────────────────────
    /// <summary>Opens the app's window with its Shell, shows the first tab and activates the window.</summary>
    public void Start() => Drive(() =>
    {
        var app = (Application)Services.GetRequiredService<IApplication>();
        var services = new WindowServices(Services, new()
        {
            ["Microsoft.Maui.Controls.DisplayAlert"]  = (Func<Page, AlertArguments, Task<bool>>)Alert,
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string>>)Prompt,
        });
        Attach(app, new StubElementHandler(), services);
        // No activation state is passed, where a phone's platform supplies one; the app's
        // CreateWindow ignores it anyway.
        _window = (Window)((IApplication)app).CreateWindow(null);
        Attach(_window, new StubElementHandler(), services);
        Attach(_window.Page!, new StubViewHandler(), services);
        _ = CurrentPage;
        ((IWindow)_window).Activated();
    });

    // ── Commands ──────────────────────────────────────────────────
    /// <summary>Carries out one command and waits until the app is idle; false for quit.</summary>
    public bool Run(string command)
    {
        var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        if (parts[0] == "quit") return false;
        try
        {
            var rest = parts.Length > 1 ? command.Trim()[(parts[0].Length + 1)..] : "";
            var text = parts.Length > 2 ? parts[2] : "";
            Drive(() =>
            {
                switch (parts[0])
                {
                    case "tab":   SelectTab(rest); break;
                    case "type":  Control<InputView>(parts).Text = text; break;
                    case "pick":  Pick(Control<Picker>(parts), text); break;
                    case "tap":   Tap(Control<View>(parts)); break;
                    case "slide": Control<Slider>(parts).Value = double.Parse(text, CultureInfo.InvariantCulture); break;
                    default: throw new ArgumentException($"unknown command '{parts[0]}'");
                }
            });
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            _output.WriteLine($"? {e.Message}");
        }
        return true;
    }

    private void SelectTab(string word)
    {
        var tab = Tabs.FirstOrDefault(t => t.Title.Contains(word, StringComparison.OrdinalIgnoreCase))
                  ?? throw new ArgumentException($"no tab '{word}'");
        ((IShellContentController)tab.CurrentItem).GetOrCreateContent();
        Shell.CurrentItem.CurrentItem = tab;
    }

    private T Control<T>(string[] parts) where T : View
    {
        if (parts.Length < 2 || !int.TryParse(parts[1], out var n) || n < 1 || n > _controls.Count)
            throw new ArgumentException("no control with that number");
        return _controls[n - 1] as T ?? throw new ArgumentException($"[{n}] is not a {typeof(T).Name}");
    }

    private static void Pick(Picker picker, string item)
    {
        var index = picker.Items.IndexOf(item);
        if (index < 0) throw new ArgumentException($"no item '{item}'");
        picker.SelectedIndex = index;
    }

    private static void Tap(View view)
    {
        switch (view)
        {
            case RadioButton radio: radio.IsChecked = true; break;
            // Tapping a disabled button is reported as an error here, whereas on a phone the tap
            // simply does nothing.
            case Button { IsEnabled: false }: throw new ArgumentException("that button is disabled");
            // Only the Command runs. Unlike a real tap, this raises no Clicked event, so Clicked
            // handlers never fire from here.
            case Button button: button.Command?.Execute(button.CommandParameter); break;
            default: throw new ArgumentException("only buttons and radio buttons are tapped");
        }
    }

    // ── Screen ────────────────────────────────────────────────────
    /// <summary>The tab bar, then the current page's visible elements, each usable one numbered.</summary>
    public string Screen()
    {
        _controls.Clear();
        var screen = new StringBuilder("Tabs: ")
            .AppendLine(string.Join(" ", Tabs.Select(t => t == Shell.CurrentItem.CurrentItem ? $"[{t.Title}]" : t.Title)));
        Render(CurrentPage, screen);
        return screen.ToString();
    }

    private void Render(Element element, StringBuilder screen)
    {
        if (element is VisualElement { IsVisible: false }) return;
        var line = element switch
        {
            Label label                  => label.Text ?? "",
            InputView input              => $"{Number(input)} {input.Placeholder}: {input.Text}",
            Picker picker                => $"{Number(picker)} {picker.Title}: {picker.SelectedItem} ({string.Join(" | ", picker.Items)})",
            Button button                => $"{Number(button)} ({button.Text})" + (button.IsEnabled ? "" : " disabled"),
            RadioButton radio            => $"{Number(radio)} ({(radio.IsChecked ? "•" : " ")}) {radio.Content}",
            Slider slider                => $"{Number(slider)} {slider.Value.ToString(CultureInfo.InvariantCulture)}",
            ActivityIndicator indicator  => indicator.IsRunning ? "…" : "",
            Image image                  => $"[image {(image.Source as UriImageSource)?.Uri}]",
            WebView { Source: HtmlWebViewSource html } => PlainText(html.Html),
            _ => null
        };
        if (line is not null)
        {
            if (line.Length > 0) screen.AppendLine(line);
            return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Render(child, screen);
    }

    private string Number(View view)
    {
        _controls.Add(view);
        return $"[{_controls.Count}]";
    }

    private static string PlainText(string? html)
    {
        var text = Regex.Replace(html ?? "", "<head>.*?</head>", "", RegexOptions.Singleline);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
        return string.Join(Environment.NewLine, text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    // ── Dialogs ───────────────────────────────────────────────────
    private Task<bool> Alert(Page page, AlertArguments alert)
    {
        _output.WriteLine($"[alert] {alert.Title}: {alert.Message}");
        // With fewer than two buttons, the alert returns false at once without reading input,
        // while on a phone the call waits until the user dismisses it.
        if (alert.Accept is null || alert.Cancel is null) return Task.FromResult(false);
        return Task.FromResult(_input.ReadLine()?.Trim() == "y");
    }

    private Task<string> Prompt(Page page, PromptArguments prompt)
    {
        _output.WriteLine($"[prompt] {prompt.Title}: {prompt.Message}");
        var answer = _input.ReadLine();
        return Task.FromResult(answer is null or ":cancel" ? null! : answer);
    }

    // ── Platform plumbing ─────────────────────────────────────────
    private Shell Shell => (Shell)_window!.Page!;
    private IList<ShellSection> Tabs => Shell.CurrentItem.Items;
    private Page CurrentPage =>
        (Page)((IShellContentController)Shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();

    /// <summary>Runs the action on the host's context, then the work it started until the app is idle.</summary>
    private void Drive(Action action)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_context);
        _context.Thread = Thread.CurrentThread;
        try
        {
            action();
            // Unlike a phone's endless UI loop, each command returns only once queued and pending
            // async work has drained. Work still running after three minutes throws a
            // TimeoutException that Run does not catch.
            _context.RunUntilIdle(BusyLimit);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private static void Attach(IElement element, IElementHandler handler, IServiceProvider services)
    {
        handler.SetMauiContext(new MauiContext(services));
        element.Handler = handler;
    }

    private static void Plug(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, arguments);

    // FileResult.OpenReadAsync ends in FileBase.PlatformOpenReadAsync, which a phone's platform layer
    // supplies; here it opens the file on disk.
    private static void PatchFileRead()
    {
        if (_fileReadPatched) return;
        _fileReadPatched = true;
        new Harmony("MauiHost.FileRead").Patch(
            AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"),
            prefix: new HarmonyMethod(typeof(PhoneHost), nameof(OpenReadPrefix)));
    }

    private static bool OpenReadPrefix(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
