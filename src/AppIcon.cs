using System.Drawing;
using System.Windows.Forms;

namespace AccuInfo
{
    /// <summary>
    /// The window icon. Placeholder: the program's icon art is missing, so every window gets
    /// a blank 32 x 32 icon until it is added.
    /// </summary>
    internal static class AppIcon
    {
        public static void Apply(Form form)
        {
            using (var blank = new Bitmap(32, 32))
                form.Icon = Icon.FromHandle(blank.GetHicon());
        }
    }
}
