/*
 * Holds launch options: page defaults to "play", and any non-empty Fixture string turns IsFixture
 * on.
 */
using System.Windows.Forms;

namespace BloodLauncher
{
    public sealed class ProgramOptions
    {
        public string Fixture = string.Empty;
        public string Page = "play";
        public string Screenshot = string.Empty;
        public bool IsFixture { get { return Fixture.Length > 0; } }
    }
}
