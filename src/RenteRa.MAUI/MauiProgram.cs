/*
 * Builds the MAUI app and its dependency injection container. Every service, view model and page
 * is registered as a singleton, so each is created once and keeps its state for the container's
 * lifetime. Pages such as ChatPage and DoubtsPage get their view models through constructor
 * injection.
 */
using RenteRa.MAUI.Services;
using RenteRa.MAUI.ViewModels;
using RenteRa.MAUI.Views;

namespace RenteRa.MAUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // ── Services ──────────────────────────────────────────────
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<ApiService>();

        // ── View models and pages ─────────────────────────────────
        builder.Services.AddSingleton<ChatViewModel>();
        builder.Services.AddSingleton<SummaryViewModel>();
        builder.Services.AddSingleton<QuizViewModel>();
        builder.Services.AddSingleton<DoubtsViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();

        builder.Services.AddSingleton<ChatPage>();
        builder.Services.AddSingleton<SummaryPage>();
        builder.Services.AddSingleton<QuizPage>();
        builder.Services.AddSingleton<DoubtsPage>();
        builder.Services.AddSingleton<SettingsPage>();

        return builder.Build();
    }
}
