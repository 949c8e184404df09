// Stand-ins for the platform services that a phone gives MAUI: the host thread's dispatcher,
// preferences and app data in a folder, and a file picker and share sheet on the console.
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>Runs posted work on the host's thread and counts the app's async void operations.</summary>
public sealed class HostSynchronizationContext : SynchronizationContext
{
    private readonly Queue<(SendOrPostCallback Callback, object? State)> _queue = new();
    private int _pending;

    public Thread Thread { get; set; } = Thread.CurrentThread;

    public override void Post(SendOrPostCallback d, object? state)
    {
        lock (_queue) { _queue.Enqueue((d, state)); Monitor.PulseAll(_queue); }
    }

    public override void OperationStarted() => Interlocked.Increment(ref _pending);

    public override void OperationCompleted()
    {
        lock (_queue) { _pending--; Monitor.PulseAll(_queue); }
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs posted work until nothing is queued and no async void operation is pending.</summary>
    public void RunUntilIdle(TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            (SendOrPostCallback Callback, object? State) item;
            lock (_queue)
            {
                while (_queue.Count == 0)
                {
                    if (Volatile.Read(ref _pending) <= 0) return;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("The app is still busy.");
                    Monitor.Wait(_queue, left);
                }
                item = _queue.Dequeue();
            }
            item.Callback(item.State);
        }
    }
}

sealed class HostDispatcher(HostSynchronizationContext context) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => Thread.CurrentThread != context.Thread;

    public bool Dispatch(Action action)
    {
        context.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        context.OperationStarted();
        Task.Delay(delay).ContinueWith(_ => { Dispatch(action); context.OperationCompleted(); });
        return true;
    }

    /// <summary>
    /// Timers are unavailable. This stub throws NotSupportedException, unlike MAUI's platform
    /// dispatchers, which return a working timer.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No timers on the host.");

    public IDispatcher GetForCurrentThread() => this;
}

/// <summary>Preferences kept in a JSON file, one dictionary for each shared name.</summary>
sealed class FilePreferences(string path) : IPreferences
{
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _stores = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path))!
        : new();

    private Dictionary<string, JsonElement> Store(string? sharedName)
    {
        var name = sharedName ?? "";
        if (!_stores.TryGetValue(name, out var store)) _stores[name] = store = new();
        return store;
    }

    private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_stores));

    public bool ContainsKey(string key, string? sharedName) => Store(sharedName).ContainsKey(key);

    public void Remove(string key, string? sharedName) { Store(sharedName).Remove(key); Save(); }

    public void Clear(string? sharedName) { Store(sharedName).Clear(); Save(); }

    public void Set<T>(string key, T value, string? sharedName)
    {
        Store(sharedName)[key] = JsonSerializer.SerializeToElement(value);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName) =>
        Store(sharedName).TryGetValue(key, out var value) ? value.Deserialize<T>()! : defaultValue;
}

sealed class HostFileSystem(string dataDir) : IFileSystem
{
    public string AppDataDirectory => dataDir;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    /// <summary>
    /// No app package exists here: opening a package file throws, and the existence check is always
    /// false, unlike a phone, where files bundled with the app can be read.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException("The app ships no package files.");
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

/// <summary>Reads the picked paths, separated by ';', from the host's input; an empty line cancels.</summary>
sealed class HostFilePicker(TextReader input, TextWriter output) : IFilePicker
{
    public async Task<FileResult?> PickAsync(PickOptions? options) =>
        (await PickMultipleAsync(options)).FirstOrDefault();

    public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options)
    {
        // Only the picker title is used. The options' file types are ignored, so any path is
        // accepted, unlike MAUI's picker, which limits the choice to those types.
        output.WriteLine($"[files] {options?.PickerTitle}");
        var paths = (input.ReadLine() ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return Task.FromResult<IEnumerable<FileResult?>>(paths.Select(p => new FileResult(Path.GetFullPath(p))).ToList());
    }
}

sealed class HostShare(TextWriter output) : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        output.WriteLine($"[share] {request.Title}");
        output.WriteLine(request.Text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// File shares throw NotSupportedException here, whereas MAUI's Share opens the platform share
    /// sheet for files too.
    /// </summary>
    public Task RequestAsync(ShareFileRequest request) => throw new NotSupportedException("Only text is shared.");
    public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException("Only text is shared.");
}

/// <summary>The window's services: the app's container plus the platform's dialogs, asked for by key.</summary>
sealed class WindowServices(IServiceProvider app, Dictionary<string, object> keyed) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is string key && keyed.TryGetValue(key, out var service)
            ? service
            : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType} for {serviceKey}.");
}

// Handlers that give each element a platform object and nothing more: nothing is drawn.
sealed class StubElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, StubElementHandler>())
{
    protected override object CreatePlatformElement() => new();
}

sealed class StubViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, StubViewHandler>())
{
    protected override object CreatePlatformView() => new();
}
