/*
 * Turns launch-at-login on or off and reports whether it is on. On Windows it uses a value named
 * AppName under the current user's Run registry key. Every other platform uses a desktop-entry
 * file under .config/autostart in the user profile, or a path given to the constructor. The public
 * methods choose the platform branch, log any exception, and return false, so false can mean
 * either "off" or "failed".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SelreRio.Core.Services
{
    public class AutostartManager
    {
        public const string AppName = "SelreRioSuite";
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// When set, this replaces the default desktop-file path; only the non-Windows branch reads
        /// it.
        /// </summary>
        private readonly string? _customAutostartPath;

        public AutostartManager(string? customAutostartPath = null)
        {
            _customAutostartPath = customAutostartPath;
        }

        /// <summary>
        /// Falls back to ApplicationData when the profile folder is empty. A profile of /home/x
        /// gives /home/x/.config/autostart/selreriosuite.desktop.
        /// </summary>
        public string GetLinuxAutostartFilePath()
        {
            if (!string.IsNullOrEmpty(_customAutostartPath))
            {
                return _customAutostartPath;
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile))
            {
                userProfile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            return Path.Combine(userProfile, ".config", "autostart", "selreriosuite.desktop");
        }

        /// <summary>
        /// Any platform other than Windows takes the desktop-file branch.
        /// </summary>
        public bool IsAutostartEnabled()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return IsWindowsAutostartEnabled();
                }
                else
                {
                    return IsLinuxAutostartEnabled();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Error checking autostart status: {ex.Message}", "WARN");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the platform branch reports success; an exception is logged as an
        /// error and returns false.
        /// </summary>
        public bool SetAutostart(bool enable)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return SetWindowsAutostart(enable);
                }
                else
                {
                    return SetLinuxAutostart(enable);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Error updating autostart configuration: {ex.Message}", "ERROR");
                return false;
            }
        }

        private bool IsWindowsAutostartEnabled()
        {
            try
            {
                // Repeats the platform test, so off Windows this returns false without touching
                // the registry.
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
                    // Only the value's presence is tested, so an entry pointing to a different
                    // executable still reads as enabled.
                    return key?.GetValue(AppName) != null;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Windows registry autostart query failed: {ex.Message}", "WARN");
            }
            return false;
        }

        private bool SetWindowsAutostart(bool enable)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Opened writable; when the Run key is absent, the method falls through and
                    // returns false.
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
                    if (key != null)
                    {
                        if (enable)
                        {
                            // Tries the process path, then the entry assembly location, then a
                            // bare file name. The path is quoted so spaces in it survive.
                            string exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "SelreRio.App.exe";
                            key.SetValue(AppName, $"\"{exePath}\"");
                        }
                        else
                        {
                            // Passing false means a missing value does not throw, so disabling
                            // twice still returns true.
                            key.DeleteValue(AppName, false);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log($"Windows registry autostart modification failed: {ex.Message}", "ERROR");
            }
            return false;
        }

        /// <summary>
        /// Only the file's existence counts; its contents are never read.
        /// </summary>
        private bool IsLinuxAutostartEnabled()
        {
            return File.Exists(GetLinuxAutostartFilePath());
        }

        /// <summary>
        /// Does no catching itself; I/O errors travel up to SetAutostart, which logs them and
        /// returns false.
        /// </summary>
        private bool SetLinuxAutostart(bool enable)
        {
            string desktopFilePath = GetLinuxAutostartFilePath();
            if (enable)
            {
                string? dirPath = Path.GetDirectoryName(desktopFilePath);
                if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                string execPath = Environment.ProcessPath ?? "selreriosuite";
                // Lines are joined with "\n" and end with a newline; Exec is quoted like the
                // Windows value.
                string content = string.Join("\n", new[]
                {
                    "[Desktop Entry]",
                    "Type=Application",
                    "Name=SelreRioSuite",
                    "Comment=Fallout 76 Mod Manager & Optimization Suite",
                    $"Exec=\"{execPath}\"",
                    "Icon=selreriosuite",
                    "Terminal=false",
                    "Categories=Game;Utility;",
                    "X-GNOME-Autostart-enabled=true"
                }) + "\n";

                // Overwrites any existing entry, so enabling again refreshes the executable path.
                File.WriteAllText(desktopFilePath, content, Encoding.UTF8);
                DiagnosticLogger.Log($"Created Linux desktop autostart entry at '{desktopFilePath}'.", "INFO");
                return true;
            }
            else
            {
                if (File.Exists(desktopFilePath))
                {
                    File.Delete(desktopFilePath);
                    DiagnosticLogger.Log($"Removed Linux desktop autostart entry at '{desktopFilePath}'.", "INFO");
                }
                // Returns true even when no file existed to remove.
                return true;
            }
        }
    }
}
