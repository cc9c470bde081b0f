using System.Drawing;
using System.IO;

namespace SelveNor
{
    /// <summary>
    /// The icon the system shows for a file, as an image for lists (16 pixels) and rows (32 pixels).
    /// </summary>
    public static class ShellIcon
    {
        /// <summary>
        /// Set at start by policy (EnableShellIcons); when off, no icon is looked up and null is returned.
        /// </summary>
        public static bool EnableGetIcon { get; set; }

        public static Image GetSmallIcon(string fileName)
        {
            return GetIcon(fileName, 16);
        }

        public static Image GetLargeIcon(string fileName)
        {
            return GetIcon(fileName, 32);
        }

        /// <summary>
        /// Null when icons are off or the file is not there.
        /// </summary>
        private static Image GetIcon(string fileName, int size)
        {
            if (!EnableGetIcon || string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return null;
            using (var icon = Icon.ExtractAssociatedIcon(fileName))
            {
                if (icon == null)
                    return null;
                using (var bitmap = icon.ToBitmap())
                    return new Bitmap(bitmap, size, size);
            }
        }
    }
}
