/*
 * Code-behind for the log viewer. Its button opens the application's log directory in Windows
 * Explorer. It does nothing if the directory is absent and logs a warning if starting Explorer
 * fails.
 */
using SimSwitch.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace SimSwitch.App.Views
{
    public partial class LogViewerView : UserControl
    {
        public LogViewerView()
        {
            InitializeComponent();
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            var logDir = AppPaths.LogDirectory;
            if (!Directory.Exists(logDir))
                return;

            try
            {
                // The path is quoted so that a directory containing spaces reaches Explorer as one
                // argument.
                var psi = new ProcessStartInfo("explorer.exe", $"\"{logDir}\"")
                {
                    UseShellExecute = false
                };
                // Disposing only releases this process handle; the Explorer window keeps running.
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to open log folder");
            }
        }
    }
}
