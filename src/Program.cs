/*
 * Runs a display-firmware update that spans a reboot. A run reads the board product through WMI,
 * the PNP IDs of the video controllers, and the panel code and input byte from each monitor's
 * EDID. It then starts helper executables from the current directory either to flash the firmware
 * or to change the graphics mode. Two flag files under %windir%\Temp and a scheduled task that
 * reruns the program with /f at logon carry state from one run to the next. Results go out as
 * process exit codes, and on the /f path also as message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using FileAttributes = System.IO.FileAttributes;

namespace EDIDTool
{
    internal class Program
    {
        /// <summary>
        /// Created just before the restart that follows a successful flash; if it exists at
        /// startup, the run verifies the update instead of detecting from scratch.
        /// </summary>
        private static string t_FWUpdateFinsh_flag = Environment.GetEnvironmentVariable("windir") +
                                                     "\\Temp\\c_finshFWUpdate.flg";

        /// <summary>
        /// Created before the restart that follows setHybridMode; on the next run it turns a still
        /// non-hybrid machine into failswitchGFX instead of another switch.
        /// </summary>
        private static string t_NonSupportGFX_flag = Environment.GetEnvironmentVariable("windir") +
                                                     "\\Temp\\c_nonSupportGFXMode.flg";

        /// <summary>
        /// Compared ignoring case with Win32_BaseBoard.Product in SysIDChk.
        /// </summary>
        private const string t_SysID = "878A";

        /// <summary>
        /// These are prefixes matched with StartsWith against PNPDeviceID, so any longer device ID
        /// under the same prefix also matches.
        /// </summary>
        private const string t_PNPID_Intel = "PCI\\VEN_8086";
        private const string t_PNPID_N18E_G1B = "PCI\\VEN_10DE&DEV_1F15";
        private const string t_PNPID_N18E_G0 = "PCI\\VEN_10DE&DEV_2191";
        /// <summary>
        /// Compared with EDID bytes 11 and 10 printed as hex, byte 11 first (see MonitorChk).
        /// </summary>
        private const string t_PanelCode = "0040";
        /// <summary>
        /// s_VideoInDef is the EDID byte 20 expected before flashing and t_VideoInDef the one
        /// expected after; seeing the latter after the restart is what marks the update done.
        /// </summary>
        private const string s_VideoInDef = "95";
        private const string t_VideoInDef = "A5";

        /// <summary>
        /// Defaults to true and is set false only when the first argument is /f, which is the
        /// argument the scheduled task passes.
        /// </summary>
        private static bool s_mode = true;
        /// <summary>
        /// Starts true and only VidoeCardChk clears it, so it means something only after that
        /// method has run in this process.
        /// </summary>
        private static bool hybird_mode = true;

        /// <summary>
        /// Used only by Main's switch; initialization matches no case, so Main returns normally
        /// with exit code 0 and no dialog.
        /// </summary>
        public enum tool_Status
        {
            initialization = 0,
            nonSupportPlatform,
            nonSupportGFXMode,
            failswitchGFX,
            failFWUpdate,
            finshFWUpdate,
            done
        }

        private static void Main(string[] args)
        {
            tool_Status status = tool_Status.initialization;
            string errMsg = string.Empty;
            bool nonSupportGFXFlag = false;

            if ((args.Length != 0) && args[0].Equals("/f", StringComparison.OrdinalIgnoreCase))
                s_mode = false;

            // A missing task file means no restart cycle is pending, so any leftover flags are
            // deleted before they can steer this run.
            if (File.Exists(Environment.GetEnvironmentVariable("windir") + "\\System32\\Tasks\\HPSetup_EDID") == false)
            {
                resetFlag(t_FWUpdateFinsh_flag);
                resetFlag(t_NonSupportGFX_flag);
            }

            // Only done skips the detection block below. A failFWUpdate set here can be replaced
            // by the /f checks, which flash again if the monitor still reports s_VideoInDef.
            if (File.Exists(t_FWUpdateFinsh_flag))
            {
                if (MonitorChk(t_VideoInDef) == true)
                    status = tool_Status.done;
                else
                    status = tool_Status.failFWUpdate;
            }

            if (File.Exists(t_NonSupportGFX_flag))
                nonSupportGFXFlag = true;

            if (status != tool_Status.done)
            {
                // In silent mode no task is registered and no dialog is shown. The process exit
                // code is the only result: 3010 after a flash, 3 when the flasher fails, 0 when
                // the platform does not match.
                // Any other combination falls through to the status switch with status still at
                // initialization, so no case runs.
                if (s_mode)
                {
                    processDetailFile();
                    Console.WriteLine("Setup Tool is executed in Silend Mode");
                    // The && chain short-circuits, so VidoeCardChk, and with it the update to
                    // hybird_mode, runs only after SysIDChk passes.
                    if (SysIDChk() && VidoeCardChk() && MonitorChk(s_VideoInDef))
                    {
                        if (hybird_mode)
                        {
                            if (FlashEDID() != 0)
                                Environment.Exit(3);
                            Environment.Exit(3010);
                        }
                    }
                    else
                    {
                        Environment.Exit(0);
                    }
                }
                else
                {
                    Console.WriteLine("Setup Tool is executed in Loud Mode");

                    Console.WriteLine("Register a task schedule to run Setup after reboot");
                    // The task is registered before any check. A failed check then leads to
                    // nonSupportPlatform, whose ResetFWEnvironment removes the task again.
                    RegisterTask();

                    if (SysIDChk() && MonitorChk(s_VideoInDef))
                    {
                        // VidoeCardChk is only reached when both board and monitor match, so on
                        // any earlier failure hybird_mode stays at its initial true.
                        if (VidoeCardChk())
                        {
                            if (hybird_mode)
                            {
                                if (FlashEDID() != 0)
                                    status = tool_Status.failFWUpdate;
                                else
                                    status = tool_Status.finshFWUpdate;
                            }
                            else
                            {
                                // The flag shows that a mode switch and restart have already
                                // happened, so finding no hybrid mode again reports failure
                                // instead of switching and restarting again.
                                if (nonSupportGFXFlag)
                                    status = tool_Status.failswitchGFX;
                                else if (setHybridMode() != 0)
                                    status = tool_Status.failswitchGFX;
                                else
                                    status = tool_Status.nonSupportGFXMode;
                            }
                        }
                        else
                        {
                            status = tool_Status.nonSupportPlatform;
                        }
                    }
                    else
                    {
                        status = tool_Status.nonSupportPlatform;
                    }
                }
            }

            switch (status)
            {
                case tool_Status.done:
                {
                    Console.WriteLine("Firmware Update Completed.");
                    errMsg = "Firmware Update Completed.";
                    // ProcessDetailFile.exe must run before ResetFWEnvironment, because that call
                    // deletes it.
                    processDetailFile();
                    ResetFWEnvironment();
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        Environment.Exit(3010);
                    break;
                }
                case tool_Status.finshFWUpdate:
                {
                    Console.WriteLine("Reboot is required to active this firmware update");
                    errMsg = "Reboot is required to active this firmware update, Reboot now?";
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.No)
                        Environment.Exit(0);

                    File.Create(t_FWUpdateFinsh_flag);
                    // /r restarts the machine and /d p:... records a planned shutdown reason;
                    // Exit(0) follows so this process ends without waiting.
                    Process.Start("shutdown.exe", "/r /d p:4:1");
                    Environment.Exit(0);
                    break;
                }
                case tool_Status.failFWUpdate:
                {
                    Console.WriteLine("Fail to update firmware, please contact with IXVEVO Support.");
                    ResetFWEnvironment();
                    errMsg = "Fail to update firmware, please contact with IXVEVO Support.";
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        Environment.Exit(3);
                    break;
                }
                case tool_Status.nonSupportGFXMode:
                {
                    Console.WriteLine("Enabled the settings for firmware update and reboot is required.");
                    errMsg = "Enabled the settings for firmware update and reboot is required.";
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                    {
                        File.Create(t_NonSupportGFX_flag);
                        Process.Start("shutdown.exe", "/r /d p:4:1");
                        Environment.Exit(0);
                    }
                    break;
                }
                case tool_Status.failswitchGFX:
                {
                    Console.WriteLine("Fail to apply the settings for firmware update, contact IXVEVO Support");
                    ResetFWEnvironment();
                    errMsg = "Fail to apply the settings for firmware update, please contact IXVEVO Support";
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        Environment.Exit(2);
                    break;
                }
                case tool_Status.nonSupportPlatform:
                {
                    Console.WriteLine("The platform is not supported by this utility.");
                    ResetFWEnvironment();
                    errMsg = "The platform is not supported by this utility.";
                    if (MessageBox.Show(errMsg, "IXVEVO Firmware Utility", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.OK)
                        Environment.Exit(1);
                    break;
                }
            }
        }

        /// <summary>
        /// Starts ProcessDetailFile.exe from the current directory with no window, waits for it to
        /// exit and then pauses 500 ms. Its exit code is only logged, so a failure does not change
        /// Main's flow.
        /// </summary>
        private static void processDetailFile()
        {
            int osExitCode = 0;
            Process cmd = new Process();
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\ProcessDetailFile.exe";
            cmd.Start();
            cmd.WaitForExit();
            Thread.Sleep(500);
            osExitCode = cmd.ExitCode;
            cmd.Close();
            Console.WriteLine("Install {0} with ExitCode {1}", cmd.StartInfo.FileName, osExitCode);
        }

        /// <summary>
        /// Clears all state kept across restarts and deletes the helper executables. It is called
        /// on the four final outcomes, but not on finshFWUpdate or nonSupportGFXMode, because those
        /// rely on the flags and the task surviving the restart.
        /// </summary>
        private static void ResetFWEnvironment()
        {
            resetFlag(t_FWUpdateFinsh_flag);
            resetFlag(t_NonSupportGFX_flag);
            DeregisterTask();
            RemoveFWTool();
        }

        /// <summary>
        /// All three deletions share one try, so an exception on one file skips the files after it.
        /// </summary>
        private static void RemoveFWTool()
        {
            try
            {
                if (File.Exists(Directory.GetCurrentDirectory() + "\\WMICommand.exe"))
                    File.Delete(Directory.GetCurrentDirectory() + "\\WMICommand.exe");
                if (File.Exists(Directory.GetCurrentDirectory() + "\\new3.exe"))
                    File.Delete(Directory.GetCurrentDirectory() + "\\new3.exe");
                if (File.Exists(Directory.GetCurrentDirectory() + "\\ProcessDetailFile.exe"))
                    File.Delete(Directory.GetCurrentDirectory() + "\\ProcessDetailFile.exe");
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} Exception occured", ex.ToString());
            }
        }


        private static void DeregisterTask()
        {
            using (var ts = new TaskService())
            {
                try
                {
                    // With false as the second argument, the delete does not throw when no task
                    // exists, so a reset works even if registration never happened.
                    ts.RootFolder.DeleteTask("HPSetup_EDID", false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} Exception occured", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Does nothing when the task file already exists, so repeated /f runs keep the first
        /// registration and its recorded directory.
        /// </summary>
        private static void RegisterTask()
        {
            using (var ts = new TaskService())
            {
                try
                {
                    if (File.Exists(Environment.GetEnvironmentVariable("windir") +
                                    "\\System32\\Tasks\\HPSetup_EDID") == false) //check if the task is registerd
                    {
                        TaskDefinition td = ts.NewTask();
                        td.RegistrationInfo.Description = "Enable HPSetup run after reboot"; //create new task description

                        var tRig = new LogonTrigger(); //work at logon
                        // Fires when a user logs on, 5 seconds after logon.
                        tRig.Delay = TimeSpan.FromSeconds(5);
                        td.Triggers.Add(tRig);

                        // The program started at logon runs with the highest privileges available
                        // to that user.
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                        //create new task action
                        var newAct = new ExecAction();
                        // The path and working directory come from the current directory at
                        // registration time, so this executable and its helpers have to stay there
                        // until ResetFWEnvironment runs. /f selects the non-silent path on the
                        // rerun.
                        newAct.Path = Directory.GetCurrentDirectory() + "\\EDIDTool.exe";
                        newAct.Arguments = "/f";
                        newAct.WorkingDirectory = Directory.GetCurrentDirectory();
                        td.Actions.Add(newAct);

                        // Register the task in the root folder
                        ts.RootFolder.RegisterTaskDefinition("HPSetup_EDID", td);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} Exception occured", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes the file if it exists; a failed delete is only logged and never thrown to the
        /// caller.
        /// </summary>
        private static void resetFlag(string trg_File)
        {
            try
            {
                if (File.Exists(trg_File))
                    File.Delete(trg_File);
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} Exception occured", ex.ToString());
            }
        }

        /// <summary>
        /// Starts WMICommand.exe with fixed arguments, waits for it, pauses 1 s and returns its
        /// exit code; Main treats any non-zero value as failswitchGFX.
        /// </summary>
        private static int setHybridMode()
        {
            int osExitCode = 0;
            Process cmd = new Process();
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\WMICommand.exe";
            cmd.StartInfo.Arguments = "/Cmd=2 /CmdType=0x52 /SizeIn=4 /Data=\"0x00,0x00,0x00,0x00\" /SizeOut=0";
            cmd.Start();
            cmd.WaitForExit();
            Thread.Sleep(1000);
            osExitCode = cmd.ExitCode;
            cmd.Close();
            Console.WriteLine("Install {0} with ExitCode {1}", cmd.StartInfo.FileName, osExitCode);
            return osExitCode;
        }

        /// <summary>
        /// Starts new3.exe, waits for it and then for 5 s more, and returns its exit code. Both
        /// callers treat 0 as success; any other value leads to exit code 3 or to failFWUpdate.
        /// </summary>
        private static int FlashEDID()
        {
            int osExitCode = 0;
            Process cmd = new Process();
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\new3.exe";

            cmd.Start();
            cmd.WaitForExit();
            Thread.Sleep(5000);
            osExitCode = cmd.ExitCode;
            cmd.Close();
            Console.WriteLine("Install {0} with ExitCode {1}", cmd.StartInfo.FileName, osExitCode);
            return osExitCode;
        }


        private static bool SysIDChk()
        {
            string SysID = string.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM Win32_BaseBoard");
            try
            {
                // With several baseboard objects, the last one's Product wins. A null Product
                // throws, the exception is logged, and SysID keeps the value from earlier objects.
                foreach (ManagementObject queryObj in searcher.Get())
                    SysID = queryObj["Product"].ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} Exception occured", ex.ToString());
            }

            Console.WriteLine("SysID : {0}", SysID);

            return (!string.IsNullOrEmpty(SysID) && string.Equals(SysID, t_SysID, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets Intel_flag when a t_PNPID_Intel device appears and DGPU_flag when either N18E
        /// device appears, then returns DGPU_flag. It also clears hybird_mode unless both flags are
        /// set.
        /// </summary>
        private static bool VidoeCardChk()
        {
            bool Intel_flag = false;
            bool DGPU_flag = false;
            int index = 0;
            string PNPID = string.Empty;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM Win32_VideoController");
            try
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // A null PNPDeviceID throws here; the catch ends the scan but keeps the flags
                    // gathered so far.
                    PNPID = queryObj["PNPDeviceID"].ToString();
                    Console.WriteLine("Video Controller[{1}] PNPID : {0}", PNPID, index);
                    if (!string.IsNullOrEmpty(PNPID))
                    {
                        if (PNPID.StartsWith(t_PNPID_Intel, StringComparison.OrdinalIgnoreCase))
                            Intel_flag = true;
                        if (PNPID.StartsWith(t_PNPID_N18E_G0, StringComparison.OrdinalIgnoreCase) ||
                            PNPID.StartsWith(t_PNPID_N18E_G1B, StringComparison.OrdinalIgnoreCase)) DGPU_flag = true;
                    }

                    index++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} Exception occured", ex.ToString());
            }

            if (Intel_flag && DGPU_flag)
                return true;
            // Example: an N18E device with no t_PNPID_Intel device returns true with hybird_mode
            // false, which leads the /f path to setHybridMode. With neither device it returns
            // false.
            hybird_mode = false;

            return DGPU_flag;
        }

        /// <summary>
        /// Reads EDID block 0 of each monitor through WmiMonitorDescriptorMethods. It returns true
        /// at the first monitor whose panel code equals t_PanelCode and whose byte 20 equals
        /// c_VideoInDef, and false if no monitor matches or there are none.
        /// </summary>
        private static bool MonitorChk(string c_VideoInDef)
        {
            int index = 0;
            string PanelID = string.Empty;
            string VideoInput = string.Empty;

            ManagementClass wmiMonitorMth = new ManagementClass(string.Format(@"\\{0}\root\wmi:{1}",
                Environment.MachineName, "WmiMonitorDescriptorMethods"));

            // GetInstances sits outside the try, so a failure to reach the WMI class goes up to
            // Main; errors for a single monitor are logged, and the loop moves on to the next
            // monitor.
            foreach (ManagementObject monitorMth in wmiMonitorMth.GetInstances())
            {
                Console.WriteLine(string.Format("Monitor[0] : {0}", monitorMth.GetPropertyValue("InstanceName")), index);

                var inParams = monitorMth.GetMethodParameters("WmiGetMonitorRawEEdidV1Block");
                inParams["BlockID"] = 0;

                ManagementBaseObject outParams = null;
                try
                {
                    outParams = monitorMth.InvokeMethod("WmiGetMonitorRawEEdidV1Block", inParams, null);
                    // Only block type 1 is parsed; a monitor that returns any other type is
                    // skipped.
                    if (Convert.ToUInt16(outParams["BlockType"]) == 1)
                    {
                        Console.WriteLine("EDID [0] : ");
                        var rawEdidV1Block = (byte[]) outParams["BlockContent"];
                        for (var i = 0; i < rawEdidV1Block.Length; ++i)
                        {
                            Console.Out.Write("{0:X2} ", rawEdidV1Block[i]);

                            if (i%16 == 15)
                                Console.Out.WriteLine();
                        }

                        // EDID keeps the product code little-endian in bytes 10 and 11, so byte 11
                        // is printed first. Example: byte 10 = 0x40 and byte 11 = 0x00 give
                        // "0040". Byte 20 is the video input definition, and a block shorter than
                        // 21 bytes throws and is caught below.
                        PanelID = rawEdidV1Block[11].ToString("X2") + rawEdidV1Block[10].ToString("X2");
                        VideoInput = rawEdidV1Block[20].ToString("X2");

                        Console.WriteLine("PanelID[0] : {0}", PanelID, index);
                        Console.WriteLine("InputDef[0] : {0}", VideoInput, index);

                        if (!string.IsNullOrEmpty(PanelID) && !string.IsNullOrEmpty(VideoInput) &&
                            string.Equals(PanelID, t_PanelCode, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(VideoInput, c_VideoInDef, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} Exception occured", ex.ToString());
                }
            }

            return false;
        }
    }
}
