/*
 * Reads and writes the API address, the pupil's class and the pupil's name straight through
 * Preferences.Default, keyed by property name, with nothing cached. Until a value is stored, the
 * getters return a built-in address, class 8 and an empty name.
 */
namespace RenteRa.MAUI.Services;

public class SettingsService
{
    // ── Stored in the device's preferences ───────────────────────
    public string ApiBaseUrl
    {
        get => Preferences.Default.Get(nameof(ApiBaseUrl), "https://api.studyhelper.example");
        set => Preferences.Default.Set(nameof(ApiBaseUrl), value);
    }

    public string StudentClass
    {
        get => Preferences.Default.Get(nameof(StudentClass), "8");
        set => Preferences.Default.Set(nameof(StudentClass), value);
    }

    public string StudentName
    {
        get => Preferences.Default.Get(nameof(StudentName), string.Empty);
        set => Preferences.Default.Set(nameof(StudentName), value);
    }
}
