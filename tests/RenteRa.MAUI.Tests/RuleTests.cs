/*
 * Checks narrower rules the jobs depend on. These are how class labels are normalised before
 * sending, how a server error or a missing server ends as an alert without leaving busy or typing
 * state behind, and how long the Doubts history may grow.
 */
using System.Reflection;
using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Tests;

// The rules that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Roman numerals, a "Class" or "Std." prefix and leading zeros all become the bare number; a
    /// label with no number is only trimmed.
    /// </summary>
    [Theory]
    [InlineData("IX", "9")]
    [InlineData("Class 9", "9")]
    [InlineData("class09", "9")]
    [InlineData("Std. VIII", "8")]
    [InlineData("  Grade A ", "Grade A")]
    public void ApiService_SendsClassLabelsAsNumbers_UnknownOnesTrimmed(string label, string sent)
    {
        var phone = new Phone("Asha\n9\n");
        phone.Upload(JobTests.Atoms, chapter: "Structure of the Atom");
        // The summary result echoes the class the service sent, which is what gets compared.
        var result = phone.Api(api => api.SummaryAsync("Science", label, "Structure of the Atom"));
        Assert.Equal(sent, result.StudentClass);
    }

    [Fact]
    public void ServerErrorText_ReachesTheAlert_AndTheBusyStateEnds()
    {
        var phone = new Phone("Asha\n9\n");
        phone.Do("tab Summary");
        phone.Type("e.g. Crop Production", "Magnets");
        var screen = phone.Tap("Generate Summary");
        Assert.Contains("[alert] Error: API error 404: {\"detail\":\"No material found for chapter \\\"Magnets\\\".\"}", phone.Output);
        Assert.True(phone.Get<SummaryViewModel>().IsNotBusy);
        // No ellipsis on screen means the busy indicator is gone.
        Assert.DoesNotContain("…", screen);
    }

    [Fact]
    public void ChatWithoutServer_AlertsAndTheTypingBubbleGoes()
    {
        // A free port with nothing listening makes every API call fail.
        var phone = new Phone("Asha\n9\n", apiUrl: Phone.FreePort());
        phone.Type("Ask a question", "What is an atom?");
        var screen = phone.Tap("Send");
        Assert.Contains("[alert] Error: ", phone.Output);
        Assert.DoesNotContain("Typing…", screen);
        // The question stays in the chat after the failure.
        Assert.Contains("What is an atom?", screen);
    }

    [Fact]
    public void DoubtsHistory_KeepsTheLastSixPairs()
    {
        var phone = new Phone("Asha\n9\n");
        phone.Upload(JobTests.Atoms);
        phone.Do("tab Doubts");
        for (var i = 1; i <= 7; i++)
        {
            phone.Type("Why does ice float", $"atoms doubt {i}");
            phone.Tap("Solve");
        }
        // The private _history list is read by reflection.
        var history = (List<object>)typeof(DoubtsViewModel)
            .GetField("_history", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(phone.Get<DoubtsViewModel>())!;
        // Seven doubts would give fourteen entries; the cap of twelve keeps six
        // question-and-answer pairs and drops the first.
        Assert.Equal(12, history.Count);
        Assert.Contains("atoms doubt 2", history[0].ToString());
        // Entries alternate question then answer, so index 10 is the question of the sixth kept
        // pair, the seventh doubt.
        Assert.Contains("atoms doubt 7", history[10].ToString());
    }
}
