using System.Text.RegularExpressions;
using RenteRa.MAUI.ViewModels;

namespace RenteRa.MAUI.Tests;

// One test for each job of shared/JOBS.md, done through the phone stand-in as a pupil would.
public class JobTests
{
    /// <summary>
    /// Plain study text that RuleTests also uploads; answers and summaries below are asserted to
    /// quote its isotope sentence, so editing it means editing those assertions.
    /// </summary>
    internal const string Atoms =
        "Atoms are the smallest units of matter. Every atom has a nucleus made of protons and neutrons. " +
        "Electrons move around the nucleus in shells. The number of protons is called the atomic number. " +
        "Isotopes are atoms of the same element with different numbers of neutrons.";

    // ── 1. Start ──────────────────────────────────────────────────
    [Fact]
    public void Start_ShowsFiveTabsWithChatFirst()
    {
        // The two answer lines fill the name and class prompts, so first-visit setup is done
        // before the screen is read.
        var phone = new Phone("Asha\n9\n");
        // The current tab is shown in brackets, so Chat must be both first and selected.
        Assert.StartsWith("Tabs: [Chat] Summary Quiz Doubts Settings", phone.Screen);
        Assert.Contains("(📨 Send)", phone.Screen);
    }

    // ── 2. Chat, first visit ──────────────────────────────────────
    [Fact]
    public void ChatFirstVisit_AsksNameAndClass_CancelAndBlankGiveStudentOfClass8()
    {
        var named = new Phone("Asha\n9\n");
        Assert.Contains("[prompt] Welcome! 👋: What is your name?", named.Output);
        Assert.Contains("[prompt] Hi Asha! 📚: Which class are you in? (6–10)", named.Output);
        Assert.Contains("Hi Asha! I'm your FENLARIX Tutor for Class 9.", named.Screen);

        // ":cancel" dismisses the name prompt and the empty line leaves the class blank; both fall
        // back to the defaults checked next.
        var cancelled = new Phone(":cancel\n\n");
        Assert.Contains("Hi Student! I'm your FENLARIX Tutor for Class 8.", cancelled.Screen);
    }

    // ── 3. Chat, ask ──────────────────────────────────────────────
    [Fact]
    public void ChatAsk_ShowsTheAnswerAsHtmlWithTheImages_BlankInputDoesNothing()
    {
        var phone = new Phone("Ravi\n8\n");
        var vm = phone.Get<ChatViewModel>();
        // The material goes in as a PDF for class 8, so the answer can carry the page's picture as
        // an image link.
        phone.Api(api => api.UploadPdfAsync(File.OpenRead(Phone.Pdf(
            "Photosynthesis happens in the leaves of green plants.",
            "Chlorophyll absorbs sunlight to make glucose from carbon dioxide and water.")), "plants.pdf", "8"));

        // A whitespace-only question must be ignored: the message list keeps its single existing
        // entry.
        phone.Type("Ask a question", " ");
        phone.Tap("Send");
        Assert.Single(vm.Messages);

        phone.Type("Ask a question", "How do leaves make glucose?");
        var screen = phone.Tap("Send");
        Assert.Contains("How do leaves make glucose?", screen);
        Assert.Contains("Chlorophyll absorbs sunlight to make glucose", screen);
        Assert.Matches(@"\[image http://127\.0\.0\.1:\d+/images/\w+\]", screen);
        // The last message is the reply, and its HTML names the pupil in bold.
        Assert.Contains("<strong>Ravi</strong>", vm.Messages[^1].HtmlContent);
        // The typing placeholder shown while waiting must be gone once the answer arrives.
        Assert.DoesNotContain(vm.Messages, m => m.IsTypingIndicator);
    }

    // ── 4. Chat, history ──────────────────────────────────────────
    [Fact]
    public void ChatHistory_ComesBackWithoutPrompts_ClearDeletesIt()
    {
        var first = new Phone("Asha\n9\n");
        first.Upload(Atoms);
        first.Type("Ask a question", "What is an isotope?");
        first.Tap("Send");

        // Same data folder and no answers: with a saved profile no prompt is read, and the earlier
        // chat is reloaded from disk.
        var again = new Phone("", first.DataDir);
        Assert.DoesNotContain("[prompt]", again.Output);
        Assert.Contains("What is an isotope?", again.Screen);
        Assert.Contains("Isotopes are atoms of the same element", again.Screen);

        var cleared = again.Tap("Clear chat");
        Assert.Contains("Chat cleared. Ask away, Asha!", cleared);
        Assert.DoesNotContain("isotope", cleared);
        // Clearing deletes the history file rather than leaving it on disk.
        Assert.False(File.Exists(Path.Combine(first.DataDir, "chat_history.json")));
    }

    // ── 5. Summary ────────────────────────────────────────────────
    [Fact]
    public void Summary_BlankChapterAlerts_GeneratesSharesAndClears()
    {
        var phone = new Phone("Asha\n9\n");
        phone.Upload(Atoms, chapter: "Structure of the Atom");
        // The summary's chapter field starts blank, so the first tap below must raise the
        // missing-chapter alert.
        phone.Do("tab Summary");

        phone.Tap("Generate Summary");
        Assert.Contains("[alert] Missing Info: Please enter a chapter name.", phone.Output);

        phone.Type("e.g. Crop Production", "Structure of the Atom");
        var screen = phone.Tap("Generate Summary");
        Assert.Contains("📖 Structure of the Atom", screen);
        Assert.Contains("Isotopes are atoms of the same element", screen);
        // The view model also holds an HTML form of the summary, with the chapter as its heading.
        Assert.Contains("Structure of the Atom</h2>", phone.Get<SummaryViewModel>().SummaryHtml);

        phone.Tap("Share");
        // Share writes a plain-text version to the output log: a title line, then the points as
        // dash bullets.
        Assert.Contains("[share] FENLARIX Summary – Structure of the Atom (Class 8 Science)", phone.Output);
        Assert.Contains("- Isotopes are atoms of the same element", phone.Output);

        var cleared = phone.Tap("Clear");
        Assert.DoesNotContain("Isotopes", cleared);
    }

    // ── 6. Quiz ───────────────────────────────────────────────────
    [Fact]
    public void Quiz_ChosenOptionsAreScored_BlankTopicAlerts_NewQuizResets()
    {
        var phone = new Phone("Asha\n9\n");
        phone.Upload(Atoms, chapter: "Structure of the Atom");
        phone.Do("tab Quiz");
        phone.Tap("Generate Quiz");
        Assert.Contains("[alert] Missing Info: Please enter a topic.", phone.Output);

        phone.Type("e.g. Electricity", "Structure of the Atom");
        // The question-count slider is found as the control whose line ends in its current value
        // 5, then slid to 3.
        phone.Do($"slide {Regex.Match(phone.Screen, @"\[(\d+)\] 5\n").Groups[1]} 3");
        phone.Tap("Generate Quiz");
        var questions = phone.Get<QuizViewModel>().Questions;
        Assert.Equal(3, questions.Count);
        Assert.All(questions, q => Assert.Equal(4, q.Options.Count));

        // The options stand four a question, in order, after the first radio button's number.
        var first = int.Parse(Regex.Match(phone.Screen, @"\[(\d+)\] \( \)").Groups[1].Value);
        // For example, if the first radio is number 20, the third option of question 1 is 20 + 4·1
        // + 2 = 26.
        void Choose(int q, string option) => phone.Do($"tap {first + 4 * q + questions[q].Options.IndexOf(option)}");
        Choose(0, questions[0].Answer);
        Assert.Equal(questions[0].Answer, questions[0].SelectedOption);
        // A choice in one question must leave the other questions untouched.
        Assert.Null(questions[1].SelectedOption);
        Choose(1, questions[1].Answer);
        // The last question gets a wrong option, so exactly two of three are right.
        Choose(2, questions[2].Options.First(o => o != questions[2].Answer));
        // Earlier choices must survive later taps.
        Assert.Equal(questions[0].Answer, questions[0].SelectedOption);

        var screen = phone.Tap("Submit");
        // Two of three is 66.67%, shown as 66%, so the percentage is truncated, not rounded.
        Assert.Contains("👍  Score: 2/3 (66%)", screen);
        // A wrong answer shows the correct option together with its explanation.
        Assert.Contains($"✅ Correct: {questions[2].Answer}", screen);
        Assert.Contains(questions[2].Explanation, screen);

        var reset = phone.Tap("New Quiz");
        // The questions collection was fetched before the reset, so New Quiz must empty that same
        // collection in place.
        Assert.Empty(questions);
        Assert.DoesNotContain("Score", reset);
    }

    // ── 7. Doubts ─────────────────────────────────────────────────
    [Fact]
    public void Doubts_SolveAddsTheExplanation_ClearStartsAfresh()
    {
        var phone = new Phone("Asha\n9\n");
        // The material is tagged class 9, and the Doubts class picker, found by the start of its
        // class list, is set to match.
        phone.Upload(Atoms, studentClass: "9");
        phone.Do("tab Doubts");
        phone.Pick("(6 | 7", "9");
        phone.Type("Why does ice float", "what is an isotope");

        var screen = phone.Tap("Solve");
        Assert.Contains("what is an isotope", screen);
        Assert.Contains("Isotopes are atoms of the same element", screen);

        var cleared = phone.Tap("Clear");
        // Clearing replaces the conversation with a fresh greeting, so no earlier text remains.
        Assert.Contains("Conversation cleared. Ask your next doubt!", cleared);
        Assert.DoesNotContain("isotope", cleared);
    }

    // ── 8. Settings, profile ──────────────────────────────────────
    [Fact]
    public void SettingsProfile_IsKeptAndOtherTabsStartOnTheSavedClass()
    {
        var phone = new Phone("Asha\n9\n");
        phone.Do("tab Settings");
        phone.Type("e.g. Asha", "Meena");
        // The class picker is found by its title; the saved line then echoes both the new name and
        // class.
        phone.Pick("Select Your Class", "10");
        Assert.Contains("✅ Saved — Meena, Class 10", phone.Tap("Save Profile"));

        var again = new Phone("Meena\n10\n", phone.DataDir);
        foreach (var tab in new[] { "Summary", "Quiz", "Doubts" })
            Assert.Contains(": 10 (6 | 7 | 8 | 9 | 10)", again.Do($"tab {tab}"));
        // The name field shows the saved name after its placeholder.
        Assert.Contains("e.g. Asha: Meena", again.Do("tab Settings"));
    }

    // ── 9. Settings, API server ───────────────────────────────────
    [Fact]
    public void SettingsApiServer_OpeningChecksIt_SavedUrlIsUsedFromTheNextStart()
    {
        var phone = new Phone("Asha\n9\n");
        var screen = phone.Do("tab Settings");
        Assert.Contains("✅ API is reachable", screen);
        Assert.Contains("No PDFs indexed yet.", screen);

        // The URL field, found by its placeholder, gets a loopback address where nothing listens.
        phone.Type("https://api.studyhelper.example", Phone.FreePort());
        Assert.Contains("✅ API URL saved. Restart app to apply.", phone.Tap("Save URL"));
        // This still succeeds because the running session keeps the old address until the next
        // start.
        Assert.Contains("✅ API is reachable", phone.Tap("Test Connection"));

        // A new phone on the same folder starts with the saved address, where nothing listens, so
        // both checks fail.
        var off = new Phone("Asha\n9\n", phone.DataDir).Do("tab Settings");
        Assert.Contains("❌ Cannot reach API", off);
        Assert.Contains("Could not fetch PDF info.", off);
    }

    // ── 10. Settings, content ─────────────────────────────────────
    [Fact]
    public void SettingsContent_UploadsTextAndPdfFilesToBeIndexed()
    {
        var folder = Directory.CreateTempSubdirectory("notes").FullName;
        var notes = Path.Combine(folder, "notes.txt");
        var more  = Path.Combine(folder, "more.txt");
        File.WriteAllText(notes, Atoms);
        File.WriteAllText(more, "Magnets attract iron. Like poles repel each other.");
        var pdf = Phone.Pdf("Photosynthesis happens in the leaves of green plants.");

        // Answers in prompt order: name and class; then, for Upload Text, both paths joined by
        // ";", class, subject and chapter; then, for Upload PDF, the path, class and subject, with
        // no line left for its chapter prompt.
        var phone = new Phone($"Asha\n9\n{notes};{more}\n9\nScience\nAtoms\n{pdf}\n8\nScience\n");
        phone.Do("tab Settings");
        var afterText = phone.Tap("Upload Text");
        Assert.Contains("[prompt] Chapter: Chapter name (optional):", phone.Output);
        // Each short file makes one chunk; the status names the last file uploaded, and the index
        // total counts both.
        Assert.Contains("✅ more.txt — 1 chunks indexed", afterText);
        Assert.Contains("✅ 2 chunks from 2 PDF(s)", afterText);

        var afterPdf = phone.Tap("Upload PDF");
        Assert.Contains("✅ plants.pdf — 1 chunks indexed", afterPdf);
        // The PDF adds a third source and a third chunk to the index totals.
        Assert.Contains("✅ 3 chunks from 3 PDF(s)", afterPdf);
    }
}
