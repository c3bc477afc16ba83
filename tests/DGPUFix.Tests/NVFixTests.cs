/*
 * Runs the built DGPUFix.exe as a separate process under Mono and a virtual X display. Each test
 * gives it a device table through a temporary file named by DGPUFIX_DEVICES, then checks the
 * rewritten table, standard error and exit code. Each table line holds a hardware ID, a driver
 * name and a presence state, separated by tabs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DGPUFix.Tests
{
    public class NVFixTests
    {
        /// <summary>
        /// Climbs five directories from the test output folder to the root, where the executable
        /// and the stubs folder are found.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        const string Intel = "PCI\\VEN_8086&DEV_9BC4&SUBSYS_65411558&REV_05\tIntel(R) UHD Graphics\tpresent\n";
        const string NoHardwareId = "\tGeneric software device\tpresent\n";
        const string BrokenNvidia = "PCI\\VEN_10DE&DEV_1F10&SUBSYS_65411558&REV_A1\tMicrosoft Basic Display Adapter\tpresent\n";

        // Runs DGPUFix.exe the way README starts it, against a device table; gives the table afterwards.
        static (string table, string errors, int exitCode) Run(string table)
        {
            string path = Path.GetTempFileName();
            try
            {
                // A null table deletes the temp file, so the program finds no table and the read
                // afterwards returns null.
                if (table != null) File.WriteAllText(path, table); else File.Delete(path);
                var start = new ProcessStartInfo("xvfb-run", "-a mono " + Path.Combine(Root, "src/DGPUFix/bin/Debug/net48/DGPUFix.exe"))
                {
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                start.Environment["DGPUFIX_DEVICES"] = path;
                // The dynamic loader searches the stubs folder first, so native libraries the
                // program loads come from there.
                start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
                using var process = Process.Start(start);
                // Standard output drains asynchronously while standard error is read, so a full
                // unread pipe cannot stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                output.Wait();
                return (File.Exists(path) ? File.ReadAllText(path) : null, errors, process.ExitCode);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RemovesNvidiaChipUnderGenericDriverAndRescans()
        {
            var (table, errors, exitCode) = Run(Intel + NoHardwareId + BrokenNvidia);

            Assert.Equal(0, exitCode);
            // The line without a hardware ID must survive, and the two kept lines must stay in
            // their order.
            Assert.Equal(Intel + NoHardwareId, table);
            Assert.Contains("re-enumerated devices", errors);
        }

        [Fact]
        public void LeavesNvidiaChipWithNvidiaDriver()
        {
            string devices = Intel + "PCI\\VEN_10DE&DEV_1F10&SUBSYS_65411558&REV_A1\tNVIDIA GeForce RTX 2070\tpresent\n";

            var (table, errors, _) = Run(devices);

            Assert.Equal(devices, table);
            Assert.DoesNotContain("re-enumerated", errors);
        }

        [Fact]
        public void LeavesNvidiaChipsOfOtherLaptops()
        {
            // These hardware IDs differ from BrokenNvidia only in the subsystem part, so neither
            // should be removed.
            string devices =
                "PCI\\VEN_10DE&DEV_1F10&SUBSYS_65411043&REV_A1\tMicrosoft Basic Display Adapter\tpresent\n" +
                "PCI\\VEN_10DE&DEV_1F10&SUBSYS_65431558&REV_A1\tMicrosoft Basic Display Adapter\tpresent\n";

            var (table, errors, _) = Run(devices);

            Assert.Equal(devices, table);
            Assert.DoesNotContain("removed", errors);
        }

        [Fact]
        public void RemovesOnlyTheFirstPresentChip()
        {
            string absent = "PCI\\VEN_10DE&DEV_1F10&SUBSYS_67811558&REV_A1\tMicrosoft Basic Display Adapter\tabsent\n";
            string second = "PCI\\VEN_10DE&DEV_1F10&SUBSYS_65A11558&REV_A1\tMicrosoft Basic Display Adapter\tpresent\n";

            // The absent chip comes first, so the removed line is the first present one; both
            // other lines must remain.
            var (table, errors, _) = Run(absent + BrokenNvidia + second);

            Assert.Equal(absent + second, table);
            Assert.Contains("removed PCI\\VEN_10DE&DEV_1F10&SUBSYS_65411558&REV_A1\n", errors);
        }

        [Fact]
        public void FailsWithoutDeviceTable()
        {
            var (_, errors, exitCode) = Run(null);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Error disabling hardware device (Code 2): SetupDiGetClassDevs", errors);
        }
    }
}
