// Stands in for the .NET 9 Windows Forms colour-mode and folder-dialog members Mono lacks.
using System.Reflection;

namespace System.Windows.Forms;

public enum SystemColorMode { Classic = 0, Dark = 2 }

public static class Net9Forms
{
    private static SystemColorMode colorMode;

    extension(Application)
    {
        /// <summary>Mono's controls have no dark mode, so whatever mode was asked for, the app paints light.</summary>
        public static bool IsDarkModeEnabled => false;
        public static SystemColorMode ColorMode => colorMode;
        public static void SetColorMode(SystemColorMode mode) => colorMode = mode;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's dialog opens at SelectedPath.</summary>
        public string InitialDirectory { set => dialog.SelectedPath = value; }

        /// <summary>Puts the Description set so far in the title of Mono's dialog window.</summary>
        public bool UseDescriptionForTitle
        {
            set
            {
                if (value && typeof(FolderBrowserDialog).GetField("form", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) is Form form)
                    form.Text = dialog.Description;
            }
        }
    }
}
