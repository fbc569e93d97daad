/*
 * Updates the game from a console: it waits for the process with the given PID to exit, and kills
 * it after a timeout. It then extracts a zip over a target folder and can launch an executable
 * from that folder. The arguments are PID, zip path, extract path and an optional relative
 * executable path. A lone "-check" answers OK for a handshake, and "-dbg" keeps the console open
 * at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace FrontlineUpdater
{
    class Program
    {
        /// <summary>
        /// Applied separately to the normal wait and to the wait after Kill, so the updater waits
        /// up to 10000 ms in total.
        /// </summary>
        static int MaxWaitForProcessExitTimeMs = 5000;

        static void Main(string[] args)
        {
            bool showDebugMessages = false;
            foreach (var arg in args)
            {
                if (arg =="-dbg")
                {
                    showDebugMessages = true;
                }
            }

            //Make sure we can handshake
            if (args.Length == 1 && args[0] == "-check")
            {
                Console.WriteLine("OK");
                return;
            }

            Console.WriteLine("Updating Frontline. Please wait...");

            // With fewer than three arguments nothing is extracted; a PID that does not parse as
            // an int also skips all work without a message.
            if(args.Length < 3)
            {
                Console.WriteLine("Wrong parameters supplied");
            }
            else
            {
                var pidStr = args[0];//ID of process to wait for exit              
                if(int.TryParse(pidStr, out int pid))
                {
                    Process pr = null;
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that id, so
                        // pr stays null and the wait is skipped.
                        pr = Process.GetProcessById(pid);
                    }
                    catch (ArgumentException)
                    {
                        //Process has already exited
                    }

                    Console.WriteLine($"Waiting for PID {pid}");
                    if (pr != null && !pr.WaitForExit(MaxWaitForProcessExitTimeMs))
                    {
                        Console.WriteLine($"Frontline exe timed out. Terminating Process");
                        pr.Kill();//Kill the main game process
                        if (!pr.WaitForExit(MaxWaitForProcessExitTimeMs))
                        {
                            Console.WriteLine($"Something went wrong. Could not close Frontline exe. ABORTING");
                            // Blocks for input so the message stays readable, then exits without
                            // extracting.
                            Console.ReadLine();
                            return;
                        }
                    }

                    var zipPath = args[1];//Zip path
                    var targetPath = args[2];//Extract path

                    Console.WriteLine("Extracting zip "+zipPath+" to "+targetPath);

                    try
                    {
                        // Passing true overwrites files already present in targetPath.
                        ZipFile.ExtractToDirectory(zipPath, targetPath, true);
                        
                        Console.WriteLine("Update Succeful!");

                        if (args.Length >= 4)
                        {
                            var AfterUpdateLaunchExeRelativePath = args[3];

                            // For example, targetPath "C:\Game" with "Frontline.exe" gives
                            // "C:\Game\Frontline.exe".
                            var fullPath = Path.Combine(targetPath, AfterUpdateLaunchExeRelativePath);

                            Console.WriteLine($"Running EXE {AfterUpdateLaunchExeRelativePath}");
                            LaunchExe(fullPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from extraction lands here before any launch is attempted.
                        Console.WriteLine("Something went wrong. "+e.Message);
                    }
                }
            }

            if (showDebugMessages)
            {
                Console.ReadLine();
            }
        }

        static void LaunchExe(string path)
        {
            // The updater starts the program and returns without waiting for it.
            var prog = new Process
            {
                StartInfo =
                {
                    FileName = path,
                    Arguments = ""
                },
                EnableRaisingEvents = true
            };
            prog.Start();
        }
    }
}
