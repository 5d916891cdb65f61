namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    // Sentences the app sends in place of an answer when the AI request fails; a saved assistant
    // reply that holds one is not an answer.
    private static readonly string[] LegacyNonAnswers =
    [
        "did not answer within",
        "before the AI provider answered",
        "did not accept this app's credential",
        "answered with an error (HTTP",
        "could not be reached",
        "nothing was sent to the AI provider",
        "so it was not saved",
        "The AI request failed inside the app.",
    ];
}
