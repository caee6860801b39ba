using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WindowsPatchingHelperClient
{
    class Program
    {
        // Set when an expand or DISM run fails, so its files are kept and no reboot is asked for.
        static bool PatchFailed;

        static void Main(string[] args)
        {
            CheckPatchFile();
        }//Main

        //See if there are any .msu files in the PatchDepot folder
        //if so pass them all to the ExpandMSU method
        static void CheckPatchFile()
        {
            //Get the Scripts Dir to start from
            string ScriptsDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;

            //Double check that the directory really exists
            if (Directory.Exists(ScriptsDir + @"\PatchDepot"))
            {
                string[] PatchFiles = Directory.GetFiles(ScriptsDir + @"\PatchDepot", "*.msu");

                // With no .msu files nothing is logged, cleaned up or rebooted.
                if (PatchFiles.Length > 0)
                {
                    ExpandMSU(PatchFiles);
                }//if (PatchFiles.Length > 0 )
            }//if (Directory.Exists(ScriptsDir + @"\PatchDepot"))
        }//CheckPatchFile

        static void ExpandMSU(string[] patches)
        {
            // The log is truncated on each run and written to the current working directory, not
            // the PatchDepot folder, so its location depends on how the tool is started.
            File.WriteAllText("patchlog.log", "");
            File.AppendAllText("patchlog.log", Environment.NewLine);

            string PatchDepotDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + @"\PatchDepot";

            foreach (string patchfile in patches)
            {
                using (Process p = new Process())
                {
                    File.AppendAllText("patchlog.log", "Expanding " + patchfile);
                    File.AppendAllText("patchlog.log", Environment.NewLine);

                    p.StartInfo.FileName = @"c:\windows\system32\expand.exe";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = true;
                    // Each package is unpacked into PatchDepot itself, so the .cab files land
                    // beside the .msu files that produced them.
                    p.StartInfo.Arguments = " \"" + patchfile + "\"  -F:* \"" + PatchDepotDir + "\"";
                    p.Start();
                    // Packages are expanded one at a time; servicing starts only after every
                    // expand has exited.
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        PatchFailed = true;
                        File.AppendAllText("patchlog.log", "Expand failed with exit code " + p.ExitCode);
                        File.AppendAllText("patchlog.log", Environment.NewLine);
                    }
                    //should have all the patches expanded over in PatchDepotDir
                }//using( Process p = new Process())
            }//foreach( string patchfile in patches)

            //Determine if running in 64 our 32 bit mode:
            if (Environment.Is64BitOperatingSystem)
            {
                RunDISMExe64(PatchDepotDir);
            }
            else
            {
                RunDISMExe32(PatchDepotDir);
            }
        }//ExpandMSU

        static void RunDISMExe64(string patchDepotDir)
        {
            // sysnative

            // .cab files
            foreach (string cabfile in Directory.GetFiles(patchDepotDir, "*.cab"))
            {
                using (Process p = new Process())
                {
                    File.AppendAllText("patchlog.log", "Running DISM " + cabfile);
                    File.AppendAllText("patchlog.log", Environment.NewLine);

                    // The trailing space in the file name is kept as written; the sysnative path
                    // in the arguments is expanded by cmd because UseShellExecute passes %windir%
                    // through the shell.
                    p.StartInfo.FileName =  Environment.SystemDirectory + @"\cmd.exe ";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = true;
                    // Sysnative only resolves for a 32-bit process on a 64-bit system, where it
                    // reaches the real 64-bit system32 instead of the redirected folder.
                    p.StartInfo.Arguments = @"/c %windir%\sysnative\dism.exe /online /add-package /norestart /packagepath:""" + cabfile + "\"";
                    p.Start();
                    p.WaitForExit();
                    // 3010: added, with the restart that /norestart holds back still needed.
                    if (p.ExitCode != 0 && p.ExitCode != 3010)
                    {
                        PatchFailed = true;
                        File.AppendAllText("patchlog.log", "DISM failed with exit code " + p.ExitCode);
                        File.AppendAllText("patchlog.log", Environment.NewLine);
                    }
                }//using( Process p = new Process())
            }//foreach (string cabfile in Directory.GetFiles(patchDepotDir, "*.cab"))
            // A one-second pause after the last servicing run, before the folder is listed and
            // emptied.
            Thread.Sleep(1000);
            // Every file left in PatchDepot is collected here, including the original .msu files,
            // so nothing is reapplied on the next run unless a patch failed.
            string[] allFiles= Directory.GetFiles( patchDepotDir );
            DoCleanupAndReboot( allFiles );

        }//RunDISMExe64

        static void RunDISMExe32(string patchDepotDir)
        {
            // system32
            // .cab files
            foreach (string cabfile in Directory.GetFiles(patchDepotDir, "*.cab"))
            {
                using (Process p = new Process())
                {
                    File.AppendAllText("patchlog.log", "Running DISM " + cabfile);
                    File.AppendAllText("patchlog.log", Environment.NewLine);

                    p.StartInfo.FileName = Environment.SystemDirectory + @"\cmd.exe ";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.UseShellExecute = true;
                    // The 32-bit branch runs dism from system32 directly, since no redirection
                    // applies there.
                    p.StartInfo.Arguments = @"/c %windir%\system32\dism.exe /online /add-package /norestart /packagepath:""" + cabfile + "\"";
                    p.Start();
                    p.WaitForExit();
                    // 3010: added, with the restart that /norestart holds back still needed.
                    if (p.ExitCode != 0 && p.ExitCode != 3010)
                    {
                        PatchFailed = true;
                        File.AppendAllText("patchlog.log", "DISM failed with exit code " + p.ExitCode);
                        File.AppendAllText("patchlog.log", Environment.NewLine);
                    }
                }//using( Process p = new Process())
            }//foreach (string cabfile in Directory.GetFiles(patchDepotDir, "*.cab"))
            Thread.Sleep(1000);
            string[] allFiles = Directory.GetFiles(patchDepotDir);
            DoCleanupAndReboot(allFiles);
        }//RunDISMExe32

        /// <summary>
        /// Remove the remaining files so we don't reboot constantly
        /// then issue a reboot for a fresh new day; after a failed run keep them all and don't reboot
        /// </summary>
        /// <param name="patchClean"></param>
        static void DoCleanupAndReboot(string[] patchClean)
        {
            if (PatchFailed)
            {
                File.AppendAllText("patchlog.log", "A patch failed: keeping PatchDepot's files, no reboot");
                File.AppendAllText("patchlog.log", Environment.NewLine);
                return;
            }

            foreach (string other in patchClean)
            {
                File.AppendAllText("patchlog.log", "Deleting " + other);
                File.AppendAllText("patchlog.log", Environment.NewLine);

                // Deletion happens before the reboot is requested, so a failed delete throws and
                // leaves the machine running.
                File.Delete(other);
            }//foreach (string other in patchClean)

            File.AppendAllText("patchlog.log", "Attempting Reboot" );
            File.AppendAllText("patchlog.log", Environment.NewLine);

            // The restart is requested without waiting; shutdown's default delay applies.
            Process.Start(@"c:\windows\system32\shutdown.exe", "/r");
        }//DoCleanupAndReboot

    }//class Program
}//WindowsPatchingHelperClient
