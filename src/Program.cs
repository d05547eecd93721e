/*
 * Removes a virtual display driver when an installer asks for it, and reports the outcome as a
 * process exit code. Main accepts one switch and passes control to RemoveParsecVdd. That method
 * first checks every uninstall path recorded in both registry views against fixed Program Files
 * locations. It then runs the silent uninstaller, deletes each matching driver-store package with
 * pnputil, and removes the uninstall registration only when its name and path match. A final
 * rescan of the INF folder and a check for the leftover UMDF file decide between success, a
 * restart-pending code and failure.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RenveVo.Setup.DriverHelper
{
    internal static class Program
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ParsecVDD";
        private const string ProductDirectoryName = "Parsec Virtual Display Driver";
        private const string UninstallerFileName = "uninstall.exe";
        private const string VddHardwareId = @"Root\Parsec\VDA";
        private const string VddProvider = "Parsec Cloud, Inc.";

        /// <summary>
        /// The helper's own exit codes (2 to 6) sit beside the Windows codes 3010 (reboot required)
        /// and 1641 (reboot initiated). The two Windows codes are passed through so the caller can
        /// tell a pending restart from a failure.
        /// </summary>
        private const int ErrorInvalidRequest = 2;
        private const int ErrorUnsafePath = 3;
        private const int ErrorUninstallerFailed = 4;
        private const int ErrorUninstallerTimedOut = 5;
        private const int ErrorDriverStillPresent = 6;
        private const int RestartRequired = 3010;
        private const int RestartInitiated = 1641;

        private static int Main(string[] args)
        {
            // Exactly one argument is accepted, compared case-insensitively, so both extra
            // arguments and no arguments return ErrorInvalidRequest.
            if (args.Length != 1 ||
                !string.Equals(args[0], "--remove-parsec-vdd", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Unsupported driver-helper request.");
                return ErrorInvalidRequest;
            }

            // Any exception that escapes the removal becomes exit code 4. This includes registry
            // access errors and Path.GetFullPath rejecting a malformed path.
            try
            {
                return RemoveParsecVdd();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Unexpected Parsec VDD cleanup failure: " + exception);
                return ErrorUninstallerFailed;
            }
        }

        private static int RemoveParsecVdd()
        {
            var bestReturnCode = 0;
            var allowedPaths = GetAllowedUninstallerPaths();
            // ToArray reads the registry once, because the array is used both for validation and
            // for picking the uninstaller.
            var registeredPaths = ReadRegisteredUninstallerPaths().ToArray();

            // ReadRegisteredUninstallerPaths never yields a blank path, so a non-null result means
            // at least one registered path failed to match an allowed location. In that case
            // nothing is run or deleted.
            var unsafePath = registeredPaths.FirstOrDefault(path => !IsAllowedUninstaller(path, allowedPaths));
            if (!string.IsNullOrWhiteSpace(unsafePath))
            {
                Console.Error.WriteLine("Refusing unexpected Parsec VDD uninstaller path: " + unsafePath);
                return ErrorUnsafePath;
            }

            // A registered path that exists on disk is preferred, since all of them have just been
            // validated. Otherwise the first existing default location is used. If neither exists,
            // the uninstaller step is skipped and only the package removal runs.
            var uninstaller = registeredPaths.FirstOrDefault(File.Exists) ??
                              allowedPaths.FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(uninstaller))
            {
                Console.WriteLine("Running Parsec VDD uninstaller: " + uninstaller);
                var startInfo = new ProcessStartInfo
                {
                    FileName = uninstaller,
                    Arguments = "/S",
                    WorkingDirectory = Path.GetDirectoryName(uninstaller),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        Console.Error.WriteLine("Parsec VDD uninstaller did not start.");
                        return ErrorUninstallerFailed;
                    }
                    if (!WaitForExitOrTerminate(process, "Parsec VDD uninstaller"))
                    {
                        return ErrorUninstallerTimedOut;
                    }
                    // A restart code from the uninstaller becomes the starting value of
                    // bestReturnCode. The package loop can raise it from 3010 to 1641 but never
                    // lowers it.
                    if (process.ExitCode == RestartRequired || process.ExitCode == RestartInitiated)
                    {
                        bestReturnCode = process.ExitCode;
                    }
                    else if (process.ExitCode != 0)
                    {
                        Console.Error.WriteLine("Parsec VDD uninstaller returned exit code " +
                                                process.ExitCode + ".");
                        return ErrorUninstallerFailed;
                    }
                }
            }

            // Each match is a published INF name such as oemNN.inf, which pnputil /delete-driver
            // expects; /uninstall also removes the driver from devices that use it.
            foreach (var packageName in FindParsecVddDriverPackages())
            {
                Console.WriteLine("Removing Parsec VDD driver package: " + packageName);
                var tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "pnputil.exe");
                var startInfo = new ProcessStartInfo
                {
                    FileName = tool,
                    Arguments = "/delete-driver \"" + packageName + "\" /uninstall /force",
                    WorkingDirectory = Path.GetDirectoryName(tool),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        Console.Error.WriteLine("PnPUtil did not start while removing " + packageName + ".");
                        return ErrorUninstallerFailed;
                    }
                    if (!WaitForExitOrTerminate(process, "PnPUtil"))
                    {
                        return ErrorUninstallerTimedOut;
                    }
                    if (process.ExitCode == RestartRequired || process.ExitCode == RestartInitiated)
                    {
                        // 1641 always wins, and 3010 only replaces 0. For example, package results
                        // 3010, 1641, 3010 move bestReturnCode from 0 to 3010, then to 1641, and
                        // it stays at 1641.
                        bestReturnCode = process.ExitCode == RestartInitiated
                            ? RestartInitiated
                            : bestReturnCode == 0 ? RestartRequired : bestReturnCode;
                        continue;
                    }
                    if (process.ExitCode != 0)
                    {
                        Console.Error.WriteLine("PnPUtil returned exit code " + process.ExitCode +
                                                " for " + packageName + ".");
                        return ErrorUninstallerFailed;
                    }
                }
            }
            // The registration is removed only after the uninstaller and every pnputil call have
            // succeeded. Any earlier failure returns first and leaves the entry in place.
            RemoveValidatedUninstallRegistration(allowedPaths);

            // The driver store is enumerated again from scratch, so this sees the state after the
            // deletions, not the earlier list.
            if (FindParsecVddDriverPackages().Any())
            {
                Console.Error.WriteLine("Parsec VDD is still present in the Windows Driver Store.");
                return ErrorDriverStillPresent;
            }

            // Windows may retain loaded driver files until the next boot. If the old UMDF
            // DLL still exists, do not present a false complete result to the installer.
            if (bestReturnCode != 0 || File.Exists(GetVddUmdfFilePath()))
            {
                Console.WriteLine("Parsec VDD removal is pending a Windows restart.");
                // If no tool reported a restart but the UMDF file still exists, 3010 is returned
                // so the installer treats removal as pending.
                return bestReturnCode != 0 ? bestReturnCode : RestartRequired;
            }

            Console.WriteLine("Parsec VDD removal completed.");
            return 0;
        }

        private static bool WaitForExitOrTerminate(Process process, string displayName)
        {
            // The wait is bounded at five minutes so a hung child process cannot block the
            // installer indefinitely.
            if (process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
            {
                return true;
            }

            Console.Error.WriteLine(displayName + " did not finish within five minutes; terminating it.");
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // It exited between the timeout and Kill().
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("Unable to terminate " + displayName + ": " + exception.Message);
            }
            // After Kill, this wait has no timeout, so the method returns only once the process
            // has actually ended. The result is false whether or not the kill succeeded.
            process.WaitForExit();
            return false;
        }

        private static string[] GetAllowedUninstallerPaths()
        {
            // Empty special-folder results are dropped, and Distinct keeps one entry when both
            // Program Files folders resolve to the same directory. Each entry is a normalized full
            // path to the expected uninstaller, used as the allow-list.
            return new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                }
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Select(root => Path.GetFullPath(Path.Combine(root, ProductDirectoryName, UninstallerFileName)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static IEnumerable<string> ReadRegisteredUninstallerPaths()
        {
            // The 64-bit and 32-bit registry views are both read, so the same path may be yielded
            // twice. Duplicates do no harm, because callers only test membership or take the first
            // existing one.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(UninstallKeyPath))
                {
                    var path = ExtractExecutablePath(key?.GetValue("UninstallString") as string);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        yield return Path.GetFullPath(path);
                    }
                }
            }
        }

        private static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            // Environment variables are expanded before parsing, so a value using variable
            // references is compared as the resolved path.
            var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            if (expanded[0] == '"')
            {
                var closingQuote = expanded.IndexOf('"', 1);
                return closingQuote <= 1 ? null : expanded.Substring(1, closingQuote - 1);
            }

            var extensionIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return extensionIndex < 0 ? null : expanded.Substring(0, extensionIndex + 4).Trim();
        }

        private static bool IsAllowedUninstaller(string candidate, IEnumerable<string> allowedPaths)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }
            // The candidate is normalized the same way as the allow-list entries, then compared
            // case-insensitively to match Windows path rules.
            var fullPath = Path.GetFullPath(candidate);
            return allowedPaths.Any(allowed => string.Equals(fullPath, allowed, StringComparison.OrdinalIgnoreCase));
        }

        private static void RemoveValidatedUninstallRegistration(IEnumerable<string> allowedPaths)
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = baseKey.OpenSubKey(UninstallKeyPath))
                {
                    if (key == null)
                    {
                        continue;
                    }
                    var displayName = key.GetValue("DisplayName") as string;
                    var uninstaller = ExtractExecutablePath(key.GetValue("UninstallString") as string);
                    // Both the display name and the uninstaller path must match before the key is
                    // deleted. The continue skips the deletion block below for that view only.
                    if (!string.Equals(displayName, ProductDirectoryName, StringComparison.OrdinalIgnoreCase) ||
                        !IsAllowedUninstaller(uninstaller, allowedPaths))
                    {
                        Console.Error.WriteLine("Keeping an unexpected registry entry in " + view + ".");
                        continue;
                    }
                }
                // The parent Uninstall key is reopened writable because a subkey tree can only be
                // deleted through its parent. A missing ParsecVDD subkey is not an error.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var root = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    if (root == null)
                    {
                        continue;
                    }
                    root.DeleteSubKeyTree("ParsecVDD", throwOnMissingSubKey: false);
                }
            }
        }

        private static IEnumerable<string> FindParsecVddDriverPackages()
        {
            var driverStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "INF");
            // Only top-level oem*.inf files are scanned, which is where third-party driver
            // packages are published.
            foreach (var informationFile in Directory.EnumerateFiles(driverStore, "oem*.inf",
                SearchOption.TopDirectoryOnly))
            {
                string contents;
                try
                {
                    // Files that cannot be read are skipped rather than failing the scan, so an
                    // unreadable match would go unnoticed here.
                    contents = File.ReadAllText(informationFile);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // A file counts only when it names both the hardware ID and the provider, which
                // keeps unrelated packages that share one of the two strings from being deleted.
                if (contents.IndexOf(VddHardwareId, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    contents.IndexOf(VddProvider, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return Path.GetFileName(informationFile);
                }
            }
        }

        private static string GetVddUmdfFilePath()
        {
            // This file's continued presence is treated as proof that the driver is still loaded,
            // and produces a restart-pending result.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "drivers", "UMDF", "mm.dll");
        }
    }
}
