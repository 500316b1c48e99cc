/*
 * Builds a Mercurial repository with two commits, formats its tip with Template, feeds that record
 * to the RevisionInfo example program on standard input and compares the printed fields; other
 * cases feed records that cannot be parsed. Both hg and dotnet must be on the path, and every
 * process must exit with code 0.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// RevisionInfo through examples/RevisionInfo, fed the output of a real hg log.
    /// </summary>
    public class RevisionInfoTests
    {
        /// <summary>
        /// Gives the revision number, hash and date separated by commas, then the author and the
        /// description each after a [[&lt;&lt; marker, with one A:, M: or D: line per added,
        /// modified or deleted file between them.
        /// </summary>
        private const string Template = "{rev},{node},{date|isodatesec}[[<<{author}>>]]{file_adds % 'A:{file}\\n'}{file_mods % 'M:{file}\\n'}{file_dels % 'D:{file}\\n'}[[<<{desc}";

        [Fact]
        public void ParsesTheTipOfARealRepository()
        {
            var repo = Directory.CreateTempSubdirectory().FullName;
            Hg(repo, "init");
            File.WriteAllText(Path.Combine(repo, "a.txt"), "a");
            File.WriteAllText(Path.Combine(repo, "b.txt"), "b");
            // A fixed author and a date with a +1000 offset make the output predictable; the
            // expected commit time is the same moment ten hours earlier in UTC.
            Hg(repo, "commit", "-A", "-u", "Ada Admin <ada@example.com>", "-d", "2026-05-01 12:34:56 +1000", "-m", "first");
            File.AppendAllText(Path.Combine(repo, "a.txt"), "more");
            File.Delete(Path.Combine(repo, "b.txt"));
            // The space in this name checks that file names are kept whole.
            File.WriteAllText(Path.Combine(repo, "c d.txt"), "c");
            Hg(repo, "commit", "-A", "-u", "Ada Admin <ada@example.com>", "-d", "2026-05-01 12:34:56 +1000", "-m", "Second change\non two lines");
            var node = Hg(repo, "log", "-r", "tip", "--template", "{node}");

            var output = Parse(Hg(repo, "log", "-r", "tip", "--template", Template));

            Assert.Equal(string.Join("\n",
                "ChangesetId: 1",
                "ChangesetIdHash: " + node,
                "UserName: Ada Admin <ada@example.com>",
                "CommitDate: 2026-05-01 02:34:56 UTC",
                "CommitMessage: Second change",
                "on two lines",
                "AddedFiles: c d.txt",
                "ModifiedFiles: a.txt",
                "DeletedFiles: b.txt",
                "ErrorMessage: \n"), output);
        }

        [Theory]
        [InlineData("", "No tip revision found.")]
        [InlineData("tip,abc,2026-05-01 12:34:56 +1000[[<<ada>>]]A:a.txt\n[[<<message", "Could not determine the tip revision of the repository. Hg returned 'tip'.")]
        public void UnparsableRecordsKeepTheDefaultsAndSetTheError(string record, string error)
        {
            var output = Parse(record);

            // Both records fail early, so the changeset keeps its default of -1 and the
            // added-files list stays empty even though the second record has an A: line; in it,
            // 'tip' stands where a revision number is expected.
            Assert.Contains("ChangesetId: -1\n", output);
            Assert.Contains("AddedFiles: \n", output);
            Assert.EndsWith("ErrorMessage: " + error + "\n", output);
        }

        private static string Parse(string record)
        {
            return Run(Paths.Root, record, "dotnet", Paths.Output("examples/RevisionInfo", "RevisionInfo.dll"));
        }

        private static string Hg(string repo, params string[] args)
        {
            return Run(repo, null, "hg", args);
        }

        /// <summary>
        /// Standard input is written and then closed, so a program reading it sees its end; a null
        /// input writes nothing. Standard output is read to the end before WaitForExit, which keeps
        /// a full pipe from blocking the child.
        /// </summary>
        private static string Run(string directory, string input, string program, params string[] args)
        {
            var start = new ProcessStartInfo(program) { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
