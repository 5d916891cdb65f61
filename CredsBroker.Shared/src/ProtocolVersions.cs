/*
 * Accepts protocol versions 1 and 2 only; 0 or 3 return false.
 */
namespace CredsBroker.Shared;

public static class ProtocolVersions
{
    public const int Legacy = 1;
    public const int Current = 2;

    public static bool IsSupported(int version)
        => version is Legacy or Current;
}
