/*
 * Plain fields for a session's name, Uuid, Token, Xuid and Official flag.
 */
namespace BloodLauncher
{
    public sealed class Session
    {
        public string Name, Uuid, Token, Xuid = "";
        public bool Official;
    }
}
