using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using RenteRa.MAUI.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

// MAUI's platform services are process-wide, so one phone runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenteRa.MAUI.Tests;

/// <summary>
/// The app started as the program joins it, in the phone stand-in, with dialogs answered from
/// <c>answers</c>. A new data folder gets a fresh study API stand-in on a free loopback port.
/// </summary>
sealed class Phone
{
    private readonly StringWriter _output = new();

    public PhoneHost Host { get; }
    public string DataDir { get; }
    public string Screen { get; private set; }
    public string Output => _output.ToString();

    public Phone(string answers, string? dataDir = null, string? apiUrl = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("phone").FullName;
        Host = new PhoneHost(DataDir, new StringReader(answers), _output);
        if (dataDir is null) Get<SettingsService>().ApiBaseUrl = apiUrl ?? StartStudyApi();
        Host.Start();
        Screen = Host.Screen();
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public string Do(string command)
    {
        Host.Run(command);
        return Screen = Host.Screen();
    }

    public string Tap(string text) => Do($"tap {Number(text)}");
    public string Type(string placeholder, string text) => Do($"type {Number(placeholder)} {text}");
    public string Pick(string title, string item) => Do($"pick {Number(title)} {item}");

    /// <summary>The number of the first control on screen whose line holds the text.</summary>
    public int Number(string text) =>
        int.Parse(Regex.Match(Screen, $@"\[(\d+)\][^\n]*{Regex.Escape(text)}").Groups[1].Value);

    /// <summary>A call through the app's own ApiService, waited for off the phone's thread.</summary>
    public T Api<T>(Func<ApiService, Task<T>> call) => Task.Run(() => call(Get<ApiService>())).Result;

    public void Upload(string text, string studentClass = "", string chapter = "") =>
        Api(api => api.UploadTextAsync(
            new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), "material.txt", studentClass, "Science", chapter));

    public static string FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static string StartStudyApi()
    {
        var url  = FreePort();
        var main = Assembly.Load("StudyApi").EntryPoint!;
        new Thread(() => main.Invoke(null, [new[] { "--urls", url }])) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; i < 200; i++)
        {
            try { if (http.GetAsync(url + "/health").Result.IsSuccessStatusCode) return url; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The study API stand-in did not start.");
    }

    /// <summary>A one-page PDF with the lines and a 1×1 picture.</summary>
    public static string Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 12, new PdfPoint(25, 700 - 20 * i), font);
        page.AddPng(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"),
            new PdfRectangle(25, 500, 125, 600));
        var path = Path.Combine(Directory.CreateTempSubdirectory("pdf").FullName, "plants.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }
}
