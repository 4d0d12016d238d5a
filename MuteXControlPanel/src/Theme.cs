using System.Drawing;
using System.Runtime.CompilerServices;

namespace MuteXControlPanel
{
    /// <summary>The shell window's light or dark theme, and the colours it adds to <see cref="Brand"/>.</summary>
    /// <remarks>
    /// Program.Main names this class, and under Mono a WPF type in a field or a signature here
    /// would stop Main from running at all. So nothing here mentions WPF: the colours are
    /// System.Drawing ones, and the WPF work is in ShellWindow, reached only from inside
    /// SetTheme's body.
    /// </remarks>
    internal static class Theme
    {
        /// <summary>The current choice: true for dark.</summary>
        public static bool Dark { get; private set; }

        // Brand has no window background, divider or "all is well" colour; these go with it.
        /// <summary>Behind the cards.</summary>
        public static Color Page { get { return Dark ? Color.FromArgb(30, 32, 37) : Color.FromArgb(243, 241, 239); } }
        /// <summary>Card borders.</summary>
        public static Color Line { get { return Dark ? Color.FromArgb(68, 73, 82) : Color.FromArgb(222, 218, 214); } }
        /// <summary>Text that says something works.</summary>
        public static Color Good { get { return Dark ? Color.FromArgb(110, 200, 130) : Color.FromArgb(28, 128, 60); } }

        /// <summary>Keeps the choice and re-colours every open shell window, title bar included.</summary>
        // NoInlining keeps ShellWindow (a WPF type) out of any caller that inlining would pull it into.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTheme(bool dark)
        {
            Dark = dark;
            // Brand's colours follow IsDark, so it is set before anything reads them.
            Brand.IsDark = dark;
            ShellWindow.ApplyThemeToOpenWindows();
        }
    }
}
