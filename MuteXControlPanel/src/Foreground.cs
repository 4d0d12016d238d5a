using System.Windows.Forms;

namespace MuteXControlPanel
{
    /// <summary>Windows opened from a script or a shortcut come up in front, not behind.</summary>
    internal static class Foreground
    {
        /// <summary>Shows the form in front and runs it until it closes.</summary>
        public static void Run(Form form)
        {
            form.Shown += delegate { form.TopMost = true; form.Activate(); form.TopMost = false; };
            Application.Run(form);
        }

        /// <summary>Brings the window to the front once it has rendered. The caller runs it.</summary>
        public static void Run(System.Windows.Window win)
        {
            win.ContentRendered += delegate { win.Topmost = true; win.Activate(); win.Topmost = false; };
        }
    }
}
