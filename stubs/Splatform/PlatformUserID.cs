// Stand-in for the game's Splatform.PlatformUserID: a user's id on a platform (e.g. "Steam_123"); default is no user.
namespace Splatform {
    public readonly struct PlatformUserID {
        readonly string m_id;

        public PlatformUserID(string platformPrefixedId) { m_id = platformPrefixedId; }

        public override string ToString() => m_id ?? "";
    }
}
