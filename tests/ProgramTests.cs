/*
 * Tests ExchangeScript.exe end to end by running it under Mono with the environment redirected
 * into a fresh temporary folder per test. Helpers build that folder's contents before each run:
 * Install writes registry keys in Mono's on-disk format, and Slow places a delaying script ahead
 * of the stubs/ scripts on PATH. Run then starts the program and returns its exit code and
 * standard output for the tests to check. Dispose deletes the folder, so no state carries between
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ExchangeScript.Tests
{
    // Runs the built ExchangeScript.exe with Mono as a user does, with the stand-ins of stubs/ first on PATH.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder (for example
        /// tests/bin/Debug/&lt;framework&gt;/) is the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The output folder's parent name, such as Debug, so the tests pick the program built in
        /// the same configuration.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        static readonly string Exe = Path.Combine(Root, "src", "bin", Configuration, "net48", "ExchangeScript.exe");
        /// <summary>
        /// Parallel to Versions: index 0 is the newest install, and higher indexes are older ones.
        /// </summary>
        static readonly string[] Keys = { "software/microsoft/exchangeserver/v15/setup", "software/microsoft/exchangeserver/v14/setup", "software/microsoft/exchange/setup" };
        static readonly string[] Versions = { "2013", "2010", "2007" };

        // Serves as HOME (the log), MONO_REGISTRY_PATH and TMPDIR (NET.EXE's state) for one test.
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        string LogFile => Path.Combine(folder, ".config\\ExchangeScript.log");

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // Writes the installed Exchange's key in Mono's registry format; the install path is C:\Ex<version>\.
        void Install(int version)
        {
            // Mono keeps each registry key as a directory under MONO_REGISTRY_PATH/LocalMachine,
            // with its values in values.xml.
            string key = Path.Combine(folder, "LocalMachine", Keys[version]);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), String.Format("<values>\n<value name=\"MsiInstallPath\" type=\"string\">C:\\Ex{0}\\</value>\n</values>\n", Versions[version]));
        }

        // Puts before stubs/ a host whose first call outlasts the program's waits (200 s at most); later calls go to the stand-in.
        void Slow(string host)
        {
            string file = Path.Combine(folder, host);
            File.Copy(Path.Combine(Root, "stubs", host), file); // keeps the stand-in's execute bit
            // Overwriting the copied file keeps its mode. The first call leaves a $0.slept marker
            // and sleeps, so every later call skips the sleep and runs the script in stubs/.
            File.WriteAllText(file, String.Format("#!/bin/sh\nif [ ! -e \"$0.slept\" ]; then touch \"$0.slept\"; exec sleep 201 >/dev/null; fi\nexec \"{0}\" \"$@\"\n", Path.Combine(Root, "stubs", host)));
        }

        (int Code, string Output) Run(bool stubsOnPath, params string[] args)
        {
            // Only standard output is captured, so the tests never see standard error.
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Exe);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["HOME"] = folder;
            start.Environment["MONO_REGISTRY_PATH"] = folder;
            start.Environment["TMPDIR"] = folder;
            // Without XDG_CONFIG_HOME, a configuration folder derived from it falls back under
            // HOME/.config, inside the test folder.
            start.Environment.Remove("XDG_CONFIG_HOME");
            if (stubsOnPath)
            {
                // The test folder comes first, so scripts written there by Slow shadow those of
                // the same name in stubs/.
                start.Environment["PATH"] = folder + ":" + Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            }
            using (Process p = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // while the test waits for it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Theory]
        [InlineData(0, "-command\n. 'C:\\Ex2013\\bin\\RemoteExchange.ps1'; Connect-ExchangeServer -auto; Get-Mailbox -Identity jdoe")]
        [InlineData(1, "-command\n. 'C:\\Ex2010\\bin\\RemoteExchange.ps1'; Connect-ExchangeServer -auto; Get-Mailbox -Identity jdoe")]
        [InlineData(2, "-PSConsoleFile\nC:\\Ex2007\\bin\\exshell.psc1\n-command\nGet-Mailbox -Identity jdoe")]
        public void RunsTheCommandInTheNewestInstalledExchange(int version, string powershellArguments)
        {
            // Installs the given version and every older one. For example, version 1 installs both
            // 2010 and 2007, and the program must choose 2010.
            for (int older = version; older < Keys.Length; older++)
            {
                Install(older);
            }
            var run = Run(true, "Get-Mailbox", "-Identity", "jdoe");
            Assert.Equal(0, run.Code);
            Assert.Contains(String.Format("Found Exchange {0} at C:\\Ex{0}\\\n", Versions[version]), run.Output);
            Assert.Contains("\n" + powershellArguments + "\nPowershell returns 0\n", run.Output);
        }

        [Theory]
        [InlineData(false, true, true, 1, "ExchangeScript needs some arguments.")]
        [InlineData(true, false, true, 1, "Did not find any Exchange!")]
        [InlineData(true, true, false, 1, "Exception occured:\nPlease send ExchangeScript.log file to support@seldenix.com for support with this!")]
        public void StopsOnMistakes(bool withArguments, bool withExchange, bool stubsOnPath, int code, string said)
        {
            // Each case removes exactly one prerequisite: the arguments, the registry key, or the
            // scripts on PATH.
            if (withExchange)
            {
                Install(0);
            }
            var run = Run(stubsOnPath, withArguments ? new[] { "Get-Mailbox" } : new string[0]);
            Assert.Equal(code, run.Code);
            // Lines are checked one by one because other output may appear between them.
            Assert.All(said.Split('\n'), line => Assert.Contains(line, run.Output));
        }

        [Theory]
        [InlineData(false, null, "Powershell returns 0\nNET STOP MSExchangeTransport returns 0\nNET START MSExchangeTransport returns 0\nok.")]
        [InlineData(true, null, "Powershell returns 0\nNET STOP MSExchangeTransport returns 2\nNET STOP MSExchangeTransport returns 2\nNET START MSExchangeTransport returns 0\nok.")]
        [InlineData(false, "powershell.exe", "Powershell returns nothing, it is still running\nNET STOP MSExchangeTransport returns 0\nNET START MSExchangeTransport returns 0\nok.")]
        [InlineData(false, "NET.EXE", "Powershell returns 0\nNET STOP MSExchangeTransport returns nothing, it is still running\nNET STOP MSExchangeTransport returns 0\nNET START MSExchangeTransport returns 0\nok.")]
        public void RestartsTheTransportService(bool alreadyStopped, string slowHost, string said)
        {
            Install(0);
            if (slowHost != null)
            {
                Slow(slowHost);
            }
            // The NET.EXE script in stubs/ records the stopped service as this file in TMPDIR.
            // When it already exists, the first stop returns 2 and is repeated.
            string state = Path.Combine(folder, "MSExchangeTransport.stopped");
            if (alreadyStopped)
            {
                File.WriteAllText(state, "");
            }
            var run = Run(true, "Get-Mailbox");
            // Keeps only the host result lines and the final ok. in order, so their exact sequence
            // is compared.
            Assert.Equal(said, String.Join("\n", run.Output.Split('\n').Where(line => line.StartsWith("Powershell returns ") || line.StartsWith("NET ") || line == "ok.")));
            // Once the run finishes, the service must be started again.
            Assert.False(File.Exists(state));
        }

        [Fact]
        public void KeepsTheLastThousandLinesOfTheLog()
        {
            Directory.CreateDirectory(Path.Combine(folder, ".config"));
            File.WriteAllLines(LogFile, Enumerable.Range(0, 1200).Select(i => "line " + i));
            // With no arguments the program stops with an error, but it still writes to the log.
            Run(true);
            string[] log = File.ReadAllLines(LogFile);
            Assert.Equal(1000, log.Length);
            Assert.Equal("line 202", log[0]);
            Assert.Matches(@"^\d.*\d:ExchangeScript needs some arguments\.$", log[999]);
        }
    }
}
