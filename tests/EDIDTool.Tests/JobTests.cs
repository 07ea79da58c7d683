/*
 * Drives EDIDTool end to end against a fake machine. Tests change the copied sysfs tree and windir
 * as they need (board name, EDID bytes, PCI devices, task file, flag files), run the tool once or
 * twice through Run, and then check the exit code, EDID byte 20 and which task and flag files
 * remain. The constructor builds that per-test state and Dispose removes it, while Shell does the
 * copying and the window lookups. Run passes the fake roots through the windir and SYSFS_ROOT
 * variables, which the System.Management and TaskScheduler stubs read. Two-run tests depend on the
 * files the first run leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EDIDTool.Tests
{
    // Runs the built EDIDTool.exe under Mono as a user does, each test in temp folders of its own: a copy
    // of the output folder as the current folder, a copy of stubs/machine as SYSFS_ROOT and a made-up
    // windir. Message boxes are answered with xdotool on $DISPLAY. One class, so the tests run one by one.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes this root recursively, along with whatever the tool wrote inside it.
        /// </summary>
        private readonly string temp = Directory.CreateTempSubdirectory("edidtool").FullName;
        private readonly string tool, sys, win;

        public JobTests()
        {
            string repo = AppContext.BaseDirectory;
            // Walks up from the test output folder to the repository root; the tool is copied from
            // the Debug net48 build there, so that build must exist before the tests run.
            while (!File.Exists(Path.Combine(repo, "src", "EDIDTool.csproj")))
                repo = Path.GetDirectoryName(repo);
            tool = Path.Combine(temp, "tool");
            sys = Path.Combine(temp, "sys");
            win = Path.Combine(temp, "win");
            // The empty Temp and System32/Tasks folders are where the tool's flag files and the
            // TaskScheduler stub's task file land.
            Shell($"cp -r '{repo}/src/bin/Debug/net48' '{tool}' && cp -r '{repo}/stubs/machine' '{sys}' && " +
                  $"mkdir -p '{win}/Temp' '{win}/System32/Tasks'");
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        private string Edid => Path.Combine(sys, "class/drm/card0-eDP-1/edid");
        private string BoardName => Path.Combine(sys, "class/dmi/id/board_name");
        private string TaskFile => Path.Combine(win, "System32/Tasks/HPSetup_EDID");
        private string FinishFlag => Path.Combine(win, "Temp/c_finshFWUpdate.flg");
        private string GraphicsFlag => Path.Combine(win, "Temp/c_nonSupportGFXMode.flg");

        private static string Shell(string command)
        {
            // Only standard output is captured and trimmed, so callers can compare it with an
            // empty string to learn that xdotool found no window.
            var start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(command);
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        // answer: the key that answers the run's message box (Return for OK / Yes, n for No).
        private (int, string) Run(string args, string answer = null)
        {
            var start = new ProcessStartInfo("mono", "EDIDTool.exe " + args)
                { WorkingDirectory = tool, RedirectStandardOutput = true };
            // MONO_IOMAP lets Mono resolve the tool's backslash paths and mismatched letter case
            // against Linux folders; windir and SYSFS_ROOT point the tool and the stubs at this
            // test's copies.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["windir"] = win;
            start.Environment["SYSFS_ROOT"] = sys;
            using var process = Process.Start(start);
            // Reading starts before the wait loop, so a full output pipe cannot stall the tool
            // while the loop polls.
            var output = process.StandardOutput.ReadToEndAsync();
            DateTime deadline = DateTime.Now.AddSeconds(60);
            // Polls every 500 ms, and each poll inside the 60-second deadline may press the answer
            // key again while the dialog is still visible.
            while (!process.WaitForExit(500))
            {
                if (DateTime.Now > deadline)
                {
                    process.Kill();
                    Assert.Fail("EDIDTool did not end in time:\n" + output.Result);
                }
                // With no answer given, no window is searched for, so a dialog would stay open
                // until the deadline kills the process.
                string window = answer == null ? "" :
                    Shell("xdotool search --onlyvisible --name 'IXVEVO Firmware Utility' | head -n 1");
                if (window != "")
                    Shell($"xdotool windowfocus --sync {window} key {answer}");
            }
            return (process.ExitCode, output.Result);
        }

        private void SetVideoInput(byte value)
        {
            byte[] edid = File.ReadAllBytes(Edid);
            // Byte 20 of the EDID base block is its video input definition; the tests treat 0x95
            // as a panel still to flash and 0xA5 as one already flashed.
            edid[20] = value;
            File.WriteAllBytes(Edid, edid);
        }

        private void AssertCleanedUp()
        {
            Assert.False(File.Exists(TaskFile));
            Assert.False(File.Exists(FinishFlag));
            Assert.False(File.Exists(GraphicsFlag));
            // The second argument names the leftover helper in the failure message.
            foreach (string helper in new[] { "new3.exe", "WMICommand.exe", "ProcessDetailFile.exe" })
                Assert.False(File.Exists(Path.Combine(tool, helper)), helper);
        }

        [Fact]
        public void SilentModeFlashesTheSupportedPanel()
        {
            // Linux keeps only the low 8 bits of an exit status, so 3010 arrives as 3010 − 11 ×
            // 256 = 194.
            Assert.Equal(194, Run("").Item1); // 3010
            Assert.Equal(0xA5, File.ReadAllBytes(Edid)[20]);
            Assert.False(File.Exists(TaskFile));
        }

        [Fact]
        public void SilentModeLeavesAnUnsupportedBoardAlone()
        {
            // A board name the tool does not accept makes the silent run exit 0 without writing
            // the EDID, which keeps its shipped 0x95.
            File.WriteAllText(BoardName, "1234\n");
            Assert.Equal(0, Run("").Item1);
            Assert.Equal(0x95, File.ReadAllBytes(Edid)[20]);
        }

        [Fact]
        public void InteractiveModeRegistersTheTaskFlashesAndAsksForTheRestart()
        {
            // Answering n to the restart prompt still leaves the task registered and the panel
            // flashed, but there is no finish flag and no restart.
            var (code, output) = Run("/f", "n");
            Assert.Equal(0, code);
            Assert.Contains($"Command: {tool}\\EDIDTool.exe /f", File.ReadAllText(TaskFile));
            Assert.Contains($"WorkingDirectory: {tool}", File.ReadAllText(TaskFile));
            Assert.Equal(0xA5, File.ReadAllBytes(Edid)[20]);
            Assert.False(File.Exists(FinishFlag));
            Assert.DoesNotContain("restart requested", output);

            // Resetting byte 20 makes the second run flash again, and answering Return this time
            // writes the finish flag and requests the restart.
            SetVideoInput(0x95);
            (code, output) = Run("/f", "Return");
            Assert.Equal(0, code);
            Assert.True(File.Exists(FinishFlag));
            Assert.Contains("restart requested: /r /d p:4:1", output);
        }

        [Fact]
        public void ResumeAfterTheRestartCompletesAndCleansUp()
        {
            // An existing task file, the finish flag and a flashed panel together form the state a
            // restart leaves, so this run resumes and ends with 194.
            File.WriteAllText(TaskFile, "");
            File.WriteAllText(FinishFlag, "");
            SetVideoInput(0xA5);
            var (code, output) = Run("/f", "Return");
            Assert.Equal(194, code);
            Assert.Contains("Firmware Update Completed.", output);
            AssertCleanedUp();
        }

        [Fact]
        public void WithoutTheIntelControllerTheGraphicsModeIsSwitchedOnlyOnce()
        {
            // Removing this PCI device from the copied tree drops it from the
            // Win32_VideoController instances that the stub lists.
            Directory.Delete(Path.Combine(sys, "bus/pci/devices/0000:00:02.0"), true);
            var (code, output) = Run("/f", "Return");
            Assert.Equal(0, code);
            Assert.Contains("WMICommand.exe with ExitCode 0", output);
            Assert.True(File.Exists(GraphicsFlag));
            Assert.Contains("restart requested", output);

            // The second run finds the state the first one left, ends with 2 and removes the task,
            // the flags and the helpers.
            Assert.Equal(2, Run("/f", "Return").Item1);
            AssertCleanedUp();
        }

        [Fact]
        public void InteractiveModeRejectsAnUnsupportedBoard()
        {
            File.WriteAllText(BoardName, "1234\n");
            var (code, output) = Run("/f", "Return");
            Assert.Equal(1, code);
            Assert.Contains("The platform is not supported by this utility.", output);
            Assert.False(File.Exists(TaskFile));
        }

        [Fact]
        public void AFailedFlashEndsWithExit3AndCleansUp()
        {
            // Replacing the helper with a script that exits 1 makes the flash fail in both silent
            // and interactive mode.
            File.WriteAllText(Path.Combine(tool, "new3.exe"), "#!/bin/sh\nexit 1\n");
            Assert.Equal(3, Run("").Item1);
            Assert.Equal(3, Run("/f", "Return").Item1);
            AssertCleanedUp();
        }

        [Fact]
        public void LeftoverFlagsWithoutATaskAreRemovedAndDoNotForceAResume()
        {
            // Flags without a task file are stale: the silent run deletes them and, with the panel
            // already at 0xA5, exits 0 rather than with the 194 of the resume path.
            File.WriteAllText(FinishFlag, "");
            File.WriteAllText(GraphicsFlag, "");
            SetVideoInput(0xA5);
            Assert.Equal(0, Run("").Item1);
            Assert.False(File.Exists(FinishFlag));
            Assert.False(File.Exists(GraphicsFlag));
        }
    }
}
