/*
 * Runs a tutoring chat screen. On start it restores the saved conversation and student details
 * from a JSON file in app data; if there is none, it asks for a name and class and posts a
 * greeting. Sending a question builds the prior conversation, shows a typing bubble, calls the API
 * and appends the rendered answer with any images. The conversation is saved after each user
 * message and each reply, and clearing it deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using RenteRa.MAUI.Helpers;
using RenteRa.MAUI.Models;
using RenteRa.MAUI.Services;

namespace RenteRa.MAUI.ViewModels;

public partial class ChatViewModel : BaseViewModel
{
    private readonly ApiService _api;

    [ObservableProperty] private string _userInput = string.Empty;
    [ObservableProperty] private string _studentName = string.Empty;
    /// <summary>
    /// "8" is the starting class and also the fallback when the class prompt is left empty.
    /// </summary>
    [ObservableProperty] private string _studentClass = "8";

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    public ChatViewModel(ApiService api) { _api = api; }

    // ── Persistence ───────────────────────────────────────────────
    private static string HistoryPath =>
        Path.Combine(FileSystem.AppDataDirectory, "chat_history.json");

    private void SaveHistory()
    {
        try
        {
            // Typing bubbles and blank messages are left out, so a restored chat never shows a
            // stale indicator. Write errors are swallowed, and the chat keeps working without
            // persistence.
            var saved = new SavedChat(StudentName, StudentClass,
                Messages.Where(m => !m.IsTypingIndicator && !string.IsNullOrWhiteSpace(m.Content))
                        .Select(m => new SavedMessage(m.Content, m.IsUser, m.Timestamp))
                        .ToList());
            File.WriteAllText(HistoryPath, JsonSerializer.Serialize(saved));
        }
        catch { }
    }

    private bool TryLoadHistory()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return false;
            var json  = File.ReadAllText(HistoryPath);
            var saved = JsonSerializer.Deserialize<SavedChat>(json);
            // An empty saved list counts as no history, so the name and class prompts still run.
            if (saved == null || saved.Messages.Count == 0) return false;

            StudentName  = saved.StudentName;
            StudentClass = saved.StudentClass;

            foreach (var m in saved.Messages)
            {
                // HTML and heights are not saved, so they are rebuilt here. User messages get no
                // HTML and a fixed 200 height; bot messages are rendered from their markdown
                // again.
                Messages.Add(new ChatMessage
                {
                    Content       = m.Content,
                    IsUser        = m.IsUser,
                    Timestamp     = m.Timestamp,
                    HtmlContent   = m.IsUser ? string.Empty : MarkdownHelper.ToHtml(m.Content),
                    WebViewHeight = m.IsUser ? 200 : EstimateHeight(m.Content)
                });
            }
            return true;
        }
        catch { return false; }
    }

    // ── Init ──────────────────────────────────────────────────────
    public async Task InitializeAsync()
    {
        // A set name means the screen is already initialized, so returning to the page neither
        // reloads history nor prompts again.
        if (!string.IsNullOrEmpty(StudentName)) return;

        if (TryLoadHistory()) return;

        var name = await Shell.Current.DisplayPromptAsync(
            "Welcome! 👋", "What is your name?", "OK", "Cancel", placeholder: "e.g. Rahul");
        // Cancel gives null, which falls back to "Student" here.
        if (string.IsNullOrWhiteSpace(name)) name = "Student";

        var cls = await Shell.Current.DisplayPromptAsync(
            $"Hi {name}! 📚", "Which class are you in? (6–10)", "OK", "Cancel",
            placeholder: "e.g. 9", keyboard: Keyboard.Numeric);
        // The class is only trimmed and is not checked against the 6–10 range shown in the prompt.
        if (string.IsNullOrWhiteSpace(cls)) cls = "8";

        StudentName  = name.Trim();
        StudentClass = cls.Trim();

        Messages.Add(new ChatMessage
        {
            Content     = $"👋 Hi {StudentName}! I'm your FENLARIX tutor for Class {StudentClass}. Ask me anything!",
            HtmlContent = MarkdownHelper.ToHtml(
                $"👋 **Hi {StudentName}!** I'm your FENLARIX Tutor for **Class {StudentClass}**.\n\nAsk me anything from your textbooks!"),
            IsUser      = false
        });
    }

    // ── Send ──────────────────────────────────────────────────────
    [RelayCommand]
    private async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(UserInput) || IsBusy) return;

        var question = UserInput.Trim();
        UserInput = string.Empty;

        // History is taken before the new question is added, so it holds only earlier turns; the
        // question is passed to the API separately.
        var history = Messages
            .Where(m => !string.IsNullOrWhiteSpace(m.Content) && !m.IsTypingIndicator)
            .Select(m => new ChatHistoryEntry(m.IsUser ? "user" : "assistant", m.Content))
            .ToList();

        Messages.Add(new ChatMessage { Content = question, IsUser = true });
        SaveHistory();

        // The placeholder bubble has IsTypingIndicator set, so history building and saving both
        // skip it.
        var typingBubble = new ChatMessage { IsUser = false, IsTypingIndicator = true, HtmlContent = MarkdownHelper.TypingIndicatorHtml, WebViewHeight = 36 };
        Messages.Add(typingBubble);

        await RunSafeAsync(async () =>
        {
            ChatResult result;
            try
            {
                result = await _api.ChatAsync(question, StudentClass, StudentName, 8, history);
            }
            finally
            {
                // The finally block removes the bubble even when the call throws. The removal is
                // posted to the main thread because the collection is bound to the UI.
                MainThread.BeginInvokeOnMainThread(() => Messages.Remove(typingBubble));
            }
            var botMsg = new ChatMessage
            {
                IsUser        = false,
                Content       = result.Answer,
                HtmlContent   = MarkdownHelper.ToHtml(result.Answer),
                WebViewHeight = EstimateHeight(result.Answer),
                Images        = (result.Images ?? new List<ImageResult>())
                    .Select(i => new ImageItem { ImageId = i.ImageId, Url = i.Url, Source = i.Source, Page = i.Page })
                    .ToList()
            };
            Messages.Add(botMsg);
            SaveHistory();
        }, "Thinking…");
    }

    /// <summary>
    /// Estimates a web view height from markdown. Headings add a fixed amount, blank lines add 10,
    /// and text adds 22 per 38-character wrap of the untrimmed line. Example: "# Title\n\n" plus a
    /// 50-character line gives 36 + 10 + ceil(50/38)=2 × 22 = 44, so 90 in total; adding the 80
    /// padding gives 170.
    /// </summary>
    private static double EstimateHeight(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return 200;
        double h = 0;
        foreach (var line in markdown.Split('\n'))
        {
            var t = line.TrimStart();
            if      (t.StartsWith("# "))   h += 36;
            else if (t.StartsWith("## "))  h += 30;
            else if (t.StartsWith("### ")) h += 26;
            else if (string.IsNullOrWhiteSpace(t)) h += 10;
            else   h += Math.Ceiling(Math.Max(1, line.Length / 38.0)) * 22;
        }
        // Every non-empty message gets at least 150; empty markdown returned 200 earlier.
        return Math.Max(150, h + 80);
    }

    [RelayCommand]
    private void ClearChat()
    {
        // Delete errors are ignored. The new "cleared" message is not written to disk until the
        // next send saves.
        try { File.Delete(HistoryPath); } catch { }
        Messages.Clear();
        Messages.Add(new ChatMessage
        {
            Content     = "Chat cleared. Ask away, " + StudentName + "!",
            HtmlContent = MarkdownHelper.ToHtml("Chat cleared. **Ask away, " + StudentName + "!**"),
            IsUser      = false
        });
    }

    // ── Persistence records ───────────────────────────────────────
    private sealed record SavedMessage(string Content, bool IsUser, DateTime Timestamp);
    /// <summary>
    /// This record is the on-disk JSON shape; renaming its properties stops older saved files from
    /// loading their values.
    /// </summary>
    private sealed record SavedChat(string StudentName, string StudentClass, List<SavedMessage> Messages);
}
