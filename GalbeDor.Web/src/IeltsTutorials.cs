namespace GalbeDor.Web;

using System.Text.Encodings.Web;

using GalbeDor.Persistence;

// One operating note as the home page shows it, folded over the profile.
public sealed record TutorialView(string Id, int Version, string Page, string Title, string[] Lines,
    string State);

// Each note keeps an ordered log; the last change since a reset decides its
// state, as long as it was made for the note's current version.
public static class IeltsTutorials
{
    public static object View(IEnumerable<IeltsEvent> events, ProfileSettings settings,
        bool showAll)
    {
        // Materialised so the log can be searched by index and then read again.
        var log = events.ToArray();
        // A profile reset begins afresh: changes from before it do not count.
        var reset = Array.FindLastIndex(log, e => e.Kind == "tutorials-reset");
        var states = new Dictionary<string, TutorialChange>(StringComparer.Ordinal);

        // FindLastIndex gives -1 when there is no reset, so Skip reads the whole log. A later
        // change for the same note replaces an earlier one.
        foreach (var e in log.Skip(reset + 1).Where(e => e.Kind == "tutorial"))
        {
            var change = Wire.Decode<TutorialChange>(e.Payload);
            states[change.Id] = change;
        }

        // A missing Tutorials setting counts as on; only an explicit false turns notes off, and
        // showAll overrides that.
        var enabled = showAll || settings.Tutorials is not false;
        var notes = Notes.Select(n =>
        {
            // A change saved for another version is ignored, so raising a note's Version reopens
            // it for everyone; task, at version 2, ignores changes saved for version 1.
            var state = states.TryGetValue(n.Id, out var change) && change.Version == n.Version
                ? change.State : "open";
            // "Show again" beats an old "never for me": darkening again in
            // the same breath would make the button lie.
            if (showAll && state == "hidden") state = "open";

            return new TutorialView(n.Id, n.Version, n.Page, n.Title, n.Lines,
                enabled ? state : "hidden");
        }).ToArray();

        // When notes are off every note reports hidden, so hidden then equals the full note count.
        return new { enabled, showAll, hidden = notes.Count(n => n.State == "hidden"), notes };
    }

    public static readonly TutorialNote[] Notes =
    {
        new("today", 1, "today", "How a session works", new[]
        {
            "Start practice picks a short mix based on your answers.",
            "Try first. Use a hint when you are stuck.",
            "Read why after each answer, then fix it with Save repair.",
        }),

        new("practice", 1, "practice", "Choosing practice", new[]
        {
            "Daily picks for you. Focused lets you choose a topic.",
            "Exam is timed, with no help.",
            "Comfort is easy review that never changes Progress.",
        }),

        new("task", 2, "task", "Answering a task", new[]
        {
            "Hints cost 1 credit, except free hints and Study or Comfort.",
            "Only the Choices button caps a part at 80%.",
            "Any help marks the answer as assisted; it builds no measures.",
        }),

        new("sounds", 1, "sounds", "Reading sound notes", new[]
        {
            "[[ipa:hiː]] is IPA, the dictionary standard.",
            "TR shows the same sound in Turkish letters: he reads hi.",
            "Choose IPA only in Settings under Sound notes.",
        }),

        new("progress", 1, "progress", "Reading your progress", new[]
        {
            "Start with the next steps at the top.",
            "Only answers without help build your measures.",
            "Pending answers never count as wrong.",
        }),

        new("guide", 1, "guide", "Using the guide", new[]
        {
            "Book A explains the test. Book B teaches techniques.",
            "Reading a guide marks related practice as assisted for 24 hours.",
        }),
    };
}
