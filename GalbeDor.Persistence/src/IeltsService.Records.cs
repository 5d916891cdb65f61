/*
 * Nested record types of IeltsService: a public wallet adjustment and a private history of five
 * string arrays.
 */
namespace GalbeDor.Persistence;

public sealed partial class IeltsService
{
    public record WalletAdjustment(int Balance, string Reason);

    /// <summary>
    /// Record equality compares these arrays by reference, not element by element.
    /// </summary>
    private sealed record SelectionHistory(
        string[] Recent,
        string[] ComfortRecent,
        string[] Cooling,
        string[] Categories,
        string[] Picks);
}
