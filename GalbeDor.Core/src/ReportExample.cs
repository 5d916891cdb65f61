/*
 * Immutable record of one attempt: time, day, item, prompt, answers and mistakes.
 */
namespace GalbeDor;

public record ReportExample(DateTimeOffset At, string Day, string Item, string Prompt, string Answer, string Expected, string[] Mistakes);
