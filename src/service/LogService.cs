using System;
using System.IO;

namespace PhotoViewerEnabler.service
{
    /// <summary>
    /// Appends errors to PhotoViewerEnabler.log in the user's temp folder.
    /// </summary>
    class LogService
    {
        /// <summary>
        /// Appends the time and the whole exception, stack trace included.
        /// </summary>
        public static void LogError(Exception ex)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "PhotoViewerEnabler.log"), DateTime.Now.ToString("o") + " " + ex + Environment.NewLine);
        }
    }
}
