/*
 * Runs a one-off migration: it opens a uniquely named log in the temp folder, notes a registry
 * protection flag, runs a wizard executable with "-migrate" and waits for it to exit, then
 * uninstalls a named product through WMI. Each step writes its outcome through the shared static
 * logger, and most failures are caught and logged so later steps still run; Main's only return
 * value is 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace RennoTra
{
    public class Program
    {
        /// <summary>
        /// Main assigns this before anything else, since UninstallProgram writes through it too.
        /// </summary>
        private static LogWriter logger;

        public static int Main(string[] args)
        {
            
            logger = new LogWriter();
            // The GUID keeps repeated runs from sharing a file; if Open fails, Write still buffers
            // messages in memory.
            logger.Open($"{System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StartupWizardMigrationUtility_" + System.Guid.NewGuid().ToString())}.log");
            logger.Write("Begin Startup Wizard Migration...");

            var inTouchLockKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Lovelysoft\InTouchLock", false);
            // GetValue falls back to 0 when the value is missing; the result is only logged and
            // does not change the flow.
            if (inTouchLockKey != null && (int)inTouchLockKey.GetValue("IsProtectionActive", 0) == 1)
            {
                logger.Write("InTouchLock appears to be running.");
            }

            var StartupWizPath = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Tobii Peltemex", "Startup Wizard"), "StartupWizard.exe");
            logger.Write("Running Startup Wizard to set user data.");
            logger.Write($"Path: {StartupWizPath}");

            Process StartupWiz = new Process
            {
                StartInfo =
                {
                    FileName = StartupWizPath,
                    Arguments = "-migrate"
                }
            };
            try
            {
                StartupWiz.Start();
                // Blocks until the wizard exits, with no timeout.
                CheckForProcessComplete(StartupWiz);
            }
            catch (Exception ex)
            {
                logger.Write("Error running Startup Wizard: " + ex);
            }
            // Runs even when Start threw, so the Process is always released.
            StartupWiz.Dispose();

            if (UninstallProgram("Tobii Peltemex Windows Settings Utility"))
            {
                logger.Write("Successfully uninstalled Windows Settings Utility.");
            }

            logger.Write("Finish Startup Wizard Migration.");

            return 0;
        }

        private static void CheckForProcessComplete(Process p)
        {
            while (!p.HasExited)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }

        private static bool UninstallProgram(string ProgramName)
        {
            try
            {
                // Backslashes are doubled before quotes are escaped, so "O'B" becomes "O\'B"
                // without that added backslash being doubled again.
                string escapedName = (ProgramName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product WHERE Name = '" + escapedName + "'");

                foreach (ManagementObject oAppCheck in searcher.Get())
                {
                    try
                    {
                        if (oAppCheck["Name"].ToString() == ProgramName)
                        {
                            logger.Write("Found " + ProgramName);
                            logger.Write("Begin uninstall " + ProgramName);
                            // A nonzero code is thrown, caught and logged below, and the loop
                            // moves on to the next match.
                            uint result = Convert.ToUInt32(oAppCheck.InvokeMethod("Uninstall", null));
                            if (result != 0)
                            {
                                throw new Exception("Uninstall returned " + result);
                            }
                            logger.Write($"{ProgramName} has been removed.");

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("Error uninstalling: " + ex);
                    }
                }

                // Reached when nothing matched or every matching uninstall failed.
                logger.Write(ProgramName + " not found.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Write("Error geting list of programs: " + ex);
                return false;
            }
        }
    }
}
