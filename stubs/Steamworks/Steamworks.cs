// Stand-in for Steamworks (the Steam client library): no Steam client on this machine, so SteamClient is not valid.
namespace Steamworks
{
    public struct SteamId { public ulong Value; public override string ToString() => Value.ToString(); public static implicit operator ulong(SteamId s) => s.Value; }
    public static class SteamClient
    {
        public static bool IsValid => false;
        public static string Name => "";
        public static SteamId SteamId => default;
    }
}
