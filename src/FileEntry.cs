/*
 * Holds one file's name, paths, size and disabled flag, and formats them for display as name,
 * optional "[disabled]" marker and size.
 */
using System.IO.Compression;
using System.Windows.Forms;

namespace BloodLauncher
{
    internal sealed class FileEntry
    {
        public string Full;
        public string Name;
        public string ActivePath;
        public bool Disabled;
        public long Size;
        public override string ToString() { return Name + (Disabled ? "  [disabled]" : string.Empty) + "  ·  " + UiKit.Bytes(Size); }
    }
}
