using System;
using Microsoft.Win32;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Registers the app in the per-user startup list so it comes back after a reboot.
    /// </summary>
    public static class Startup
    {
        private const string _valueName = "BelvoVex";
        private const string _runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Quotes the path so it survives spaces. Writes nothing when the value is already right.
        /// </summary>
        public static void ensureRegistered()
        {
            string? path = Environment.ProcessPath;

            if (string.IsNullOrEmpty(path))
            {
                wLogger.log("[Startup] Could not resolve the executable path. Skipped.");
                return;
            }

            string expected = "\"" + path + "\"";

            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(_runKeyPath, writable: true))
                {
                    if (key == null)
                    {
                        wLogger.log("[Startup] Could not open the Run key.");
                        return;
                    }

                    if (key.GetValue(_valueName) is string current && current == expected)
                    {
                        return;
                    }

                    key.SetValue(_valueName, expected, RegistryValueKind.String);
                    wLogger.log($"[Startup] Registered the Run entry. (name={_valueName}, path={path})");
                }
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Startup] Failed to register the Run entry");
            }
        }
    }
}
