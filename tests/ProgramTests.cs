/*
 * Starts the built RennoTra.exe as a child process and checks the log it writes and the registry
 * entries it changes. Tests first set up registry state: the protection DWORD under the current
 * user's lock key, and product entries under the machine uninstall key, which the
 * System.Management searcher reads as Win32_Product. The constructor and Dispose both clear that
 * state, so leftovers from a failed test do not reach the next one. Run gives the child a fresh
 * temp folder, reads the single log it writes there and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace RennoTra.Tests
{
    // Each test starts the built program as a user would, from its output folder, and reads its log.
    public class ProgramTests : IDisposable
    {
        private const string LockKey = @"SOFTWARE\Lovelysoft\InTouchLock";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The display name the program is expected to search for and uninstall; tests register
        /// entries under it.
        /// </summary>
        private const string Product = "Tobii Peltemex Windows Settings Utility";
        /// <summary>
        /// Standard output captured from the last Run; the StartupWizard program prints its
        /// arguments there, so it shows how the wizard was called.
        /// </summary>
        private string output;

        public ProgramTests()
        {
            // Cleaning at construction as well covers keys left by a run whose Dispose never
            // happened.
            Dispose();
        }

        public void Dispose()
        {
            // Passing false makes a missing key a no-op instead of an error.
            Registry.CurrentUser.DeleteSubKeyTree(LockKey, false);
            // These two names are the only ones the tests register, so only they are removed and
            // other products stay.
            foreach (string name in new[] { "RennoTra.Tests.1", "RennoTra.Tests.2" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + @"\" + name, false);
            }
        }

        private string Run(bool withWizard = true)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string temp = Path.Combine(Path.GetTempPath(), "RennoTra.Tests." + Guid.NewGuid());
            Directory.CreateDirectory(temp);
            var start = new ProcessStartInfo(Path.Combine(folder, "RennoTra.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = withWizard ? folder : temp
            };
            // On Mono, Path.GetTempPath reads TMPDIR, so the program's log goes into this fresh
            // folder.
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (Process program = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child while the test waits.
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
            // Single fails the test unless exactly one matching log was written.
            string log = File.ReadAllText(Directory.GetFiles(temp, "StartupWizardMigrationUtility_*.log").Single());
            Directory.Delete(temp, true);
            return log;
        }

        private static void SetProtection(int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LockKey))
            {
                key.SetValue("IsProtectionActive", value, RegistryValueKind.DWord);
            }
        }

        private static void Register(string name, string displayName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\" + name))
            {
                key.SetValue("DisplayName", displayName);
            }
        }

        private static bool IsRegistered(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + name))
            {
                return key != null;
            }
        }

        [Fact]
        public void LogRunsFromBeginToFinishWithATimestampAboveEachMessage()
        {
            // Blank entries are dropped, so the lines alternate timestamp and message and the
            // first message is at index 1.
            string[] lines = Run().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal("Begin Startup Wizard Migration...", lines[1]);
            Assert.Equal("Finish Startup Wizard Migration.", lines.Last());
            // The even indices 0, 2, 4 and so on must all parse as timestamps.
            for (int i = 0; i < lines.Length; i += 2)
            {
                Assert.True(DateTime.TryParse(lines[i], out _), lines[i]);
            }
        }

        [Fact]
        public void ProtectionIsLoggedOnlyWhenTheValueIsOne()
        {
            SetProtection(1);
            Assert.Contains("InTouchLock appears to be running.", Run());

            SetProtection(0);
            // A value of 0 is treated the same as a missing key: nothing about InTouchLock is
            // logged.
            Assert.DoesNotContain("InTouchLock", Run());

            Registry.CurrentUser.DeleteSubKeyTree(LockKey);
            Assert.DoesNotContain("InTouchLock", Run());
        }

        [Fact]
        public void WizardIsStartedWithMigrateBeforeTheUninstall()
        {
            string log = Run();

            // The wizard prints its arguments, so this proves the program passed exactly -migrate.
            Assert.Equal("-migrate", output.Trim());
            int path = log.IndexOf("Path: " + Path.Combine("Tobii Peltemex", "Startup Wizard", "StartupWizard.exe"));
            // The range 0 to the index of the not-found message proves the path line exists and
            // comes before the product search result; a missing line gives -1 and fails.
            Assert.InRange(path, 0, log.IndexOf(Product + " not found."));

            // Without the wizard reachable, the error is logged, but the run still searches,
            // finishes and exits 0.
            log = Run(false);
            Assert.Contains("Error running Startup Wizard: ", log);
            Assert.Contains(Product + " not found.", log);
            Assert.EndsWith("Finish Startup Wizard Migration." + Environment.NewLine, log);
        }

        [Fact]
        public void RegisteredProductIsUninstalled()
        {
            // The uninstall entry makes the Win32_Product query find the product.
            Register("RennoTra.Tests.1", Product);

            string log = Run();

            Assert.Contains("Found " + Product, log);
            Assert.Contains("Begin uninstall " + Product, log);
            Assert.Contains(Product + " has been removed.", log);
            Assert.Contains("Successfully uninstalled Windows Settings Utility.", log);
            // The entry is gone because Uninstall on the found object deletes its registry key.
            Assert.False(IsRegistered("RennoTra.Tests.1"));
        }

        [Fact]
        public void OnlyTheFirstOfTwoMatchesIsUninstalled()
        {
            Register("RennoTra.Tests.1", Product);
            Register("RennoTra.Tests.2", Product);

            Run();

            // Exactly one of the two entries remains when the two results differ.
            Assert.NotEqual(IsRegistered("RennoTra.Tests.1"), IsRegistered("RennoTra.Tests.2"));
        }

        [Fact]
        public void ProductWhoseNameDiffersInCaseIsNotFound()
        {
            // The searcher's name comparison ignores case, so this entry is returned. The test
            // still expects the product to be reported as not found and left registered.
            Register("RennoTra.Tests.1", Product.ToUpper());

            string log = Run();

            Assert.Contains(Product + " not found.", log);
            Assert.DoesNotContain("Successfully", log);
            Assert.True(IsRegistered("RennoTra.Tests.1"));
        }
    }
}
