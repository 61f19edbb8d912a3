// Stand-in for the host's platform-identity library (namespace Splatform): user ids and the distribution platform.
namespace Splatform
{
    /// <summary>
    /// Platform user ids are a platform and a user id joined at the first underscore; TryParse
    /// fails when the underscore is missing, first or last.
    /// </summary>
    public struct PlatformUserID
    {
        public static readonly PlatformUserID None = default;
        public string m_platform, m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public PlatformUserID(string text) { this = TryParse(text, out var id) ? id : new PlatformUserID("", text ?? ""); }
        public static bool TryParse(string text, out PlatformUserID id)
        {
            int i = text?.IndexOf('_') ?? -1;
            id = i > 0 && i < text!.Length - 1 ? new PlatformUserID(text.Substring(0, i), text.Substring(i + 1)) : None;
            return i > 0 && i < text!.Length - 1;
        }
        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.m_platform == b.m_platform && a.m_userID == b.m_userID;
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !(a == b);
        public override bool Equals(object? o) => o is PlatformUserID p && p == this;
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : m_platform + "_" + m_userID;
    }
    public class LocalUser { public PlatformUserID PlatformUserID; }
    public class DistributionPlatform { public LocalUser LocalUser = new LocalUser(); }
    public static class PlatformManager { public static DistributionPlatform DistributionPlatform = new DistributionPlatform(); }
}
