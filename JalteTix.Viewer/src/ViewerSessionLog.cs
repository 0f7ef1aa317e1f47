/*
 * Appends diagnostic lines to viewer-session.log in a JalteTix folder under the local application
 * data directory, creating the folder when needed. Any error while creating the folder or writing
 * the line is swallowed, so a logging call never throws.
 */
using System;
using System.IO;

namespace JalteTix.Viewer
{
    /// <summary>Teşhis günlüğü: %LocalAppData%\JalteTix\viewer-session.log</summary>
    internal static class ViewerSessionLog
    {
        private static string LogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTix", "viewer-session.log");

        public static void Append(string message)
        {
            // Each line holds the local time to the millisecond, two spaces, the message, and a
            // line break.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}";
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.AppendAllText(LogPath, line);
            }
            catch
            {
                /* günlük ana akışı kıramasın */
            }
        }
    }
}
