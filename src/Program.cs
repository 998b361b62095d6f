/*
 * Runs a PowerShell command line built from the program's arguments inside an Exchange management
 * shell, then restarts the MSExchangeTransport service, logging each step to the console and to a
 * rolling file. Main joins the arguments and picks the shell setup from the first install path it
 * finds in the registry. It then starts powershell.exe and waits a bounded time, and stops and
 * restarts the service through NET.EXE with one retry each. Every message passes through
 * log_and_console, which rewrites the log under the user's application data folder on each call.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Resources;
using Microsoft.Win32;
using System.Threading;
using System.IO;

namespace ExchangeScript
{
    class Program
    {
        /// <summary>
        /// Writes the message to the console, then rebuilds the log. It renames the current file to
        /// ".old", counts its lines, copies back only the newest ones and appends the message with
        /// a timestamp. Each call reads the whole old log twice, so the cost grows with the log
        /// size up to the cap.
        /// </summary>
        private static void log_and_console(String Comment)
        {
            Console.WriteLine(Comment);
            String filename = @"\ExchangeScript.log";
            // The copy loop keeps MaxLogSize - 1 old lines, so with the new entry the file holds
            // at most MaxLogSize lines.
            int MaxLogSize = 1000; //Number of lines
            try
            {
                String Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                String PathAndFile = Path + filename;
                String OldPathAndFile = PathAndFile + ".old";
                 // Create a file to write to.
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }
                // An empty file is created first so that File.Move below has a source on the very
                // first run.
                if (!File.Exists(PathAndFile))
                {
                    File.CreateText(PathAndFile).Close();
                }
                // File.Move throws if the target exists, so a leftover ".old" file from an
                // interrupted call is removed first.
                if (File.Exists(OldPathAndFile))
                {
                    File.Delete(OldPathAndFile);
                }
                File.Move(PathAndFile, OldPathAndFile);
                File.CreateText(PathAndFile).Close();

                // This first pass only counts lines; the count sets the threshold for the copy in
                // the second pass.
                int lines = 0;
                using (StreamReader reader = new StreamReader(OldPathAndFile))
                {
                    while (reader.ReadLine() != null)
                    {
                        lines++;
                    }
                }


                // Open the stream and write it to the file.
                using (StreamWriter w = File.AppendText(PathAndFile))
                {
                    // copy files
                    int skip = 0;
                    using (StreamReader reader = new StreamReader(OldPathAndFile))
                    {
                        String line;
                        
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Keeps lines whose index exceeds lines - MaxLogSize. With 1500 lines
                            // the threshold is 500, so indexes 501 to 1499 (999 lines) are copied.
                            // With fewer than 1000 lines the threshold is negative and every line
                            // is copied.
                            if (skip > (lines - MaxLogSize))
                            {
                                w.WriteLine(line);
                            }
                            skip++;
                        }
                    }
                    File.Delete(OldPathAndFile);


                    // DateTime.Now.ToString uses the current culture, so the timestamp format
                    // depends on system settings.
                    w.WriteLine(DateTime.Now.ToString() + ":" + Comment);

                    w.Flush();
                    w.Close();
                }
            }
            catch (IOException)
            {
                // dont worry
            }

        }

        static int Main(string[] args)
        {
            log_and_console("Seldenix ExchangeScript executing Exchange Shell Script...");

            // With no arguments there is no command to run, so Main logs this and returns 1 before
            // touching the registry.
            if (args.Length < 1)
            {
                log_and_console("ExchangeScript needs some arguments.");
                return 1;
            }
            try
            {
                // args ist ein string array mit den argumenten beginnend bei 0, also 
                // params[0] ist das erste argument nach "exchange.exe" und nicht "exchange.exe" selbst.

                string command = "";
                // Arguments are joined with single spaces and trimmed, so {"Get-Mailbox",
                // "-Identity", "x"} becomes "Get-Mailbox -Identity x". The text is placed as is
                // inside the double-quoted -command argument.
                for (int i = 0; i < args.Length; i++)
                {
                    command = command + " " + args[i];
                }
                command = command.Trim();

                string MSPath = @"c:\program files\microsoft\exchange server\v14\";
                string parms = "-command \". '" + MSPath + "bin\\RemoteExchange.ps1'; Connect-ExchangeServer -auto; ";
                
                string path2013 = "";
                string path2010 = "";
                string path2007 = "";

                // Registry.GetValue returns null when the key is absent, and returns the given
                // default "" when the key exists without the value. In both cases the path stays
                // empty.
                Object o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v15\Setup", "MsiInstallPath", "");
                if (o != null)
                {
                    path2013 = o.ToString();
                }
                o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\ExchangeServer\v14\Setup", "MsiInstallPath", "");
                if (o != null)
                {
                    path2010 = o.ToString();
                }
                o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Exchange\Setup", "MsiInstallPath", "");
                if (o != null)
                {
                    path2007 = o.ToString();
                }


                // The checks run in the order the keys were read, so the first non-empty path
                // wins. The first two branches dot-source RemoteExchange.ps1 and connect, while
                // the last one loads the exshell.psc1 console file instead. "bin\\" is appended
                // directly, so the stored path must end with a separator.
                if (path2013 != "")
                {
                    MSPath = path2013;
                    parms = "-command \". '" + MSPath + "bin\\RemoteExchange.ps1'; Connect-ExchangeServer -auto; " + command + "\"";
                    log_and_console(String.Format("Found Exchange 2013 at {0}", MSPath));
                }
                else if (path2010 != "")
                {
                    MSPath = path2010;
                    parms = "-command \". '" + MSPath + "bin\\RemoteExchange.ps1'; Connect-ExchangeServer -auto; " + command + "\"";
                    log_and_console(String.Format("Found Exchange 2010 at {0}", MSPath));
                }
                else if (path2007 != "")
                {
                    MSPath = path2007;
                    parms = "-PSConsoleFile \"" + MSPath + "bin\\exshell.psc1\" -command \"" + command + "\"";
                    log_and_console(String.Format("Found Exchange 2007 at {0}", MSPath));
                }
                else
                {
                    log_and_console("Did not find any Exchange!");
                    return 1;
                }


                log_and_console(String.Format("Executing Powershell {0}", parms));
                // WaitForExit(200000) waits up to 200 seconds. If PowerShell is still running,
                // Main leaves it running and goes on to the restart, and the PowerShell exit code
                // never affects Main's return value.
                Process p = Process.Start("powershell.exe", parms);
                p.WaitForExit(200000);
                log_and_console(String.Format("Powershell returns {0}", p.HasExited ? p.ExitCode.ToString() : "nothing, it is still running"));

                // service neu starten
                Thread.Sleep(2000);
                Process stop = Process.Start("NET.EXE", "STOP MSExchangeTransport");
                stop.WaitForExit(180000); //3 minuten warten
                log_and_console(String.Format("NET STOP MSExchangeTransport returns {0}", stop.HasExited ? stop.ExitCode.ToString() : "nothing, it is still running"));
                // A retry happens when the stop did not finish within 180 seconds or reported a
                // nonzero exit code. After a 60 second pause it waits up to 300 seconds more, and
                // the second result is logged but not checked.
                if (!stop.HasExited || stop.ExitCode != 0)
                {
                    Thread.Sleep(60000);
                    Process stop2 = Process.Start("NET.EXE", "STOP MSExchangeTransport");
                    stop2.WaitForExit(300000); //5 minuten warten
                    log_and_console(String.Format("NET STOP MSExchangeTransport returns {0}", stop2.HasExited ? stop2.ExitCode.ToString() : "nothing, it is still running"));
                }

                Thread.Sleep(5000);
                Process start = Process.Start("NET.EXE", "START MSExchangeTransport");
                start.WaitForExit(60000); //1 minuten warten
                log_and_console(String.Format("NET START MSExchangeTransport returns {0}", start.HasExited ? start.ExitCode.ToString() : "nothing, it is still running"));
                // Same retry rule for the start: a second attempt after 5 seconds, waiting up to
                // 180 seconds. Main still returns 0 whatever either attempt reports.
                if (!start.HasExited || start.ExitCode != 0)
                {
                    Thread.Sleep(5000);
                    Process start2 = Process.Start("NET.EXE", "START MSExchangeTransport");
                    start2.WaitForExit(180000);
                    log_and_console(String.Format("NET START MSExchangeTransport returns {0}", start2.HasExited ? start2.ExitCode.ToString() : "nothing, it is still running"));
                }
                log_and_console("ok.");
            } 
            catch (Exception e)
            {
                // Any exception thrown by the steps above is logged with its full text, and Main
                // returns 1.
                log_and_console("Exception occured:");
                log_and_console(e.ToString());
                Console.WriteLine("Please send ExchangeScript.log file to support@seldenix.com for support with this!");
                return 1;
            }
            return 0;



        }
    }
}
