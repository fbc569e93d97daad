/*
 * Checks the updater by starting its built dll under dotnet as a child process, passing arguments
 * and reading what it prints to standard output. Run closes the child's input first, so a run that
 * waits for Enter carries on instead of hanging. MakeUpdate builds a game folder and an update zip
 * in each test's temporary directory. The tests then check the printed messages and the files that
 * end up in the game folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace FrontlineUpdater.Tests
{
    // Runs the built updater as its own process, the way the game starts it.
    public class UpdaterTests
    {
        static readonly string NoGame = int.MaxValue.ToString(); // a PID that no process has
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        string Zip => Path.Combine(dir, "update.zip");
        string Target => Path.Combine(dir, "game");

        static Process Start(params string[] args)
        {
            // Input is redirected so that Run can close it and DbgWaitsForEnter can press Enter,
            // and output is redirected so the tests can read the messages.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FrontlineUpdater.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        static string Run(params string[] args)
        {
            using var updater = Start(args);
            updater.StandardInput.Close();
            // ReadToEnd returns only after every process that holds the output pipe has closed it.
            return updater.StandardOutput.ReadToEnd();
        }

        // The update zip, over a game folder that holds an old a.txt; its files have the run bit.
        void MakeUpdate(params (string Name, string Text)[] files)
        {
            Directory.CreateDirectory(Target);
            File.WriteAllText(Path.Combine(Target, "a.txt"), "old");
            using var zip = ZipFile.Open(Zip, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                var entry = zip.CreateEntry(file.Name);
                // Octal 755 is 493, rwxr-xr-x, and the Unix mode goes in the upper 16 bits of the
                // attributes, so that run.sh can be run.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(file.Text);
            }
        }

        [Fact]
        public void CheckAnswersOk() => Assert.Equal("OK", Run("-check").Trim());

        [Theory]
        [InlineData("1", false)]
        [InlineData("60", true)]
        public void UpdateWaitsForTheGameOrKillsIt(string seconds, bool killed)
        {
            MakeUpdate(("a.txt", "new"), ("b.txt", "added"));
            // sleep acts as the game: the test expects 1 second to end before the updater gives up
            // and 60 seconds to be killed.
            using var game = Process.Start("sleep", seconds);
            var output = Run(game.Id.ToString(), Zip, Target);
            Assert.True(game.HasExited);
            Assert.Equal(killed, output.Contains("Frontline exe timed out. Terminating Process"));
            Assert.Contains("Update Succeful!", output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "a.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(Target, "b.txt")));
        }

        [Fact]
        public void RelaunchStartsTheNamedExe()
        {
            MakeUpdate(("run.sh", "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran\"\n"));
            // run.sh shares the updater's output, so Run returns only once the script has ended.
            Assert.Contains("Running EXE run.sh", Run(NoGame, Zip, Target, "run.sh"));
            Assert.True(File.Exists(Path.Combine(Target, "ran")));
        }

        [Fact]
        public void DbgWaitsForEnter()
        {
            using var updater = Start("-dbg");
            // Reading up to this message shows the updater has passed its argument check; the loop
            // also stops at end of output.
            while (updater.StandardOutput.ReadLine() is string line && line != "Wrong parameters supplied") { }
            // Still running after 500 ms means it is blocked waiting for input.
            Assert.False(updater.WaitForExit(500));
            updater.StandardInput.WriteLine();
            Assert.True(updater.WaitForExit(5000));
        }

        [Fact]
        public void MistakesAreReported()
        {
            MakeUpdate(("b.txt", "added"));
            // With no PID the arguments are rejected, and nothing is unpacked.
            Assert.Contains("Wrong parameters supplied", Run(Zip, Target));
            Assert.False(File.Exists(Path.Combine(Target, "b.txt")));
            Assert.Contains("Something went wrong. ", Run(NoGame, Path.Combine(dir, "missing.zip"), Target));
        }
    }
}
