// TEMPORARY compile shim: deleted when the real UI kit (branch ui) lands.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BloodLauncher
{
    public static class UiKit
    {
        public static Button Button(string t, bool primary = false, bool danger = false) { return new ModernButton { Text = t }; }
        public static Panel Card(string t, Control body) { var p = new Panel(); p.Controls.Add(body); return p; }
        public static Label Label(string t, float s, bool b = false, bool m = false) { return new Label { Text = t }; }
        public static Label DisplayLabel(string t, float s, bool b, bool m = false) { return new Label { Text = t }; }
        public static ComboBox Combo(params string[] items) { var c = new ComboBox(); c.Items.AddRange(items); return c; }
        public static TextBox TextBox(string t) { return new TextBox { Text = t }; }
        public static CheckBox Check(string t, bool c) { return new CheckBox { Text = t, Checked = c }; }
        public static DividerLine Divider(string s, bool v) { return new DividerLine(); }
        public static void OpenFolder(string p) { }
        public static void OpenUrl(string u) { }
        public static string Bytes(long b) { return b + " B"; }
    }
    public static class Palette { public static Color Bg, Panel, Panel2, Input, Text, Muted, Accent, AccentSoft, AccentDark, Success, Warning, Glass, Border; public static void Refresh(bool light) { } }
    public static class Res
    {
        public static Font Font(float s) { return new Font(FontFamily.GenericSansSerif, s); }
        public static Font UiFont(float s, FontWeight w) { return Font(s); }
        public static Font DisplayFont(float s, bool b) { return Font(s); }
        public static Bitmap Bitmap(string n) { return new Bitmap(1, 1); }
        public static Bitmap BitmapFromFile(string p) { return new Bitmap(p); }
        public static string PathFor(string n) { return n; }
    }
    public static class B { public static Color Accent, Mint, GoldDeep; }
    public static class Motion { public static bool Reduced; }
    public static class Gfx { public static GraphicsPath Rounded(RectangleF r, float radius) { var g = new GraphicsPath(); g.AddRectangle(r); return g; } }
    public class BloodDialog : Form { public Panel Body = new Panel(); public int BodyWidth, BodyHeight; public BloodDialog(string t, Size s) { Controls.Add(Body); } }
    public class RoundedPanel : Panel { public string Kind; public float Radius; }
    public class ChromePanel : Panel { public string Edge; public bool Flat; }
    public class DividerLine : Control { public string Surface; public bool Vertical; }
    public class NavButton : Control { public bool Selected; public NavButton(string p, string l) { } }
    public class HeroPanel : Panel { public Bitmap Scene; }
    public class SkinView : Control { public Bitmap Skin; public string Model; public bool Backdrop; }
    public class OpeningOverlay : Control { public float Progress; public OpeningOverlay(Bitmap s, Bitmap m) { } }
    public class ThemedListBox : ListBox { }
    public class ThemedConsoleBox : TextBox { }
    public class SlimListHost : Panel { public SlimListHost(ListBox l) { Controls.Add(l); } }
    public class SlimConsoleHost : Panel { public SlimConsoleHost(TextBox t) { Controls.Add(t); } }
    public class SlimScrollHost : Panel { public void Attach(Control c) { Controls.Add(c); } }
    public class SlimScrollBar : Control { }
    public class ModernButton : Button { }
    public class ListItem { public object Value; string text; public ListItem(string t, object v) { text = t; Value = v; } public override string ToString() { return text; } }
    public static class TaskbarProgress { public static void Normal(IntPtr h) { } public static void Error(IntPtr h) { } public static void Clear() { } }
    public static class BloodToast { public static void Show(IWin32Window o, string t, string title, Color c) { } }
}
