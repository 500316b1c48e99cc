/*
 * Runs the TeamFoundation helper as a separate dotnet process against a history folder the
 * constructor writes, then checks the printed Info and Warning lines, the exit code and the files
 * written to a working folder. Each numbered folder holds the whole tree at that changeset, and
 * the matching numbered text file holds author, time and comment on three lines. The history is
 * passed to the program as a file URI, and each test gets new temporary folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// The TFS helper program run as the build server runs it, with the 2012 client,
    /// on a history folder that stubs/TeamFoundation serves.
    /// </summary>
    public class TeamFoundationProgramTests
    {
        private readonly string _history = Directory.CreateTempSubdirectory().FullName;
        private readonly string _work = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Changeset 2 edits Main/src/a.cs and adds a Dev branch copy; changeset 3 adds b.cs and
        /// drops readme.txt from Main.
        /// </summary>
        public TeamFoundationProgramTests()
        {
            Write("1/Proj/Main/src/a.cs", "v1");
            Write("1/Proj/Main/readme.txt", "readme");
            Write("1.txt", "ada\n2026-05-01 10:00:00Z\nInitial import");
            Write("2/Proj/Main/src/a.cs", "v2");
            Write("2/Proj/Main/readme.txt", "readme");
            Write("2/Proj/Branches/Dev/src/a.cs", "dev");
            Write("2.txt", "bob\n2026-05-02 11:00:00Z\nEdit a and branch");
            Write("3/Proj/Main/src/a.cs", "v2");
            Write("3/Proj/Main/src/b.cs", "new");
            Write("3/Proj/Branches/Dev/src/a.cs", "dev");
            Write("3.txt", "ada\n2026-05-03 12:00:00Z\nAdd b");
            // The user file pairs a user name with a password, separated by a colon.
            Write("users.txt", "ada:pa55");
        }

        private string Server => new Uri(_history).AbsoluteUri;

        [Fact]
        public void Check_ListsTheChangesetsAfterTheRevision()
        {
            // Changesets after revision 1 come newest first, each followed by its changes; the
            // quotes around the repository path are accepted.
            var newer = Run("--Server", Server, "--repositoryPath", "\"$/Proj\"", "--tfsVersion", "2012", "--action", "check", "--revision", "1");
            Assert.Equal(0, newer.ExitCode);
            Assert.Equal(new[] {
                "Info: Changeset 3 by ada on 2026-05-03 12:00:00: Add b",
                "Info: Add $/Proj/Main/src/b.cs",
                "Info: Delete $/Proj/Main/readme.txt",
                "Info: Changeset 2 by bob on 2026-05-02 11:00:00: Edit a and branch",
                "Info: Add $/Proj/Branches/Dev/src/a.cs",
                "Info: Edit $/Proj/Main/src/a.cs" }, newer.Output);

            // Short option names work too; revision 3 is the newest, so nothing is reported, and
            // basic authentication with the right password succeeds.
            var none = Run("-s", Server, "-rp", "$/Proj", "-v", "2012", "-a", "check", "-r", "3", "-u", "ada", "-p", "pa55", "-ba", "true");
            Assert.Equal(0, none.ExitCode);
            Assert.Equal(new[] { "Info: No changes were detected." }, none.Output);

            var branch = Run("-s", Server, "-rp", "$/Proj", "-rf", "Main/src", "-b", "$/Proj/Branches/Dev", "-rfub", "src", "-v", "2012", "-a", "check", "-r", "1");
            Assert.Equal(0, branch.ExitCode);
            // With a relative folder and a branch, only changes under Main/src and
            // Branches/Dev/src are listed, so the readme deletion is gone; main changes precede
            // the branch's, and header lines are filtered out.
            Assert.Equal(new[] { "Info: Add $/Proj/Main/src/b.cs", "Info: Edit $/Proj/Main/src/a.cs", "Info: Add $/Proj/Branches/Dev/src/a.cs" }, branch.Output.Where(line => !line.Contains("Changeset")));
        }

        [Fact]
        public void Get_WritesTheFilesOfTheRevisionAndOfTheNewest()
        {
            Assert.Equal(0, Run("-s", Server, "-rp", "$/Proj", "-v", "2012", "-a", "get", "-r", "1", "-w", Path.Combine(_work, "first")).ExitCode);
            Assert.Equal(new[] { "Main/readme.txt=readme", "Main/src/a.cs=v1" }, Files("first"));

            // A revision of -1 takes the newest changeset, where readme.txt no longer exists.
            Assert.Equal(0, Run("-s", Server, "-rp", "$/Proj", "-v", "2012", "-a", "get", "-r", "-1", "-w", Path.Combine(_work, "newest")).ExitCode);
            Assert.Equal(new[] { "Branches/Dev/src/a.cs=dev", "Main/src/a.cs=v2", "Main/src/b.cs=new" }, Files("newest"));
        }

        [Theory]
        [InlineData(new string[0], new[] { "a.cs=dev", "src/a.cs=v2", "src/b.cs=new" })]
        [InlineData(new[] { "--includeRelativeFolder", "true", "--includeBranchPath", "true" }, new[] { "Branches/Dev/a.cs=dev", "Main/src/a.cs=v2", "Main/src/b.cs=new" })]
        [InlineData(new[] { "--includeBranchPath", "true", "--includeRelativeFolderUnderBranch", "true" }, new[] { "Branches/Dev/src/a.cs=dev", "src/a.cs=v2", "src/b.cs=new" })]
        [InlineData(new[] { "--excludeBranchChanges", "true", "--includeBranchPath", "true" }, new[] { "src/a.cs=v2", "src/b.cs=new" })]
        public void Get_LaysOutTheRelativeFolderAndTheBranchByTheIncludeOptions(string[] options, string[] files)
        {
            // The relative folder Main and the branch's folder src are stripped unless an include
            // option keeps them: by default the branch file lands at a.cs and main files under
            // src; including the relative folder adds Main; including the branch path adds
            // Branches/Dev; including the relative folder under the branch keeps its src;
            // excluding branch changes drops the branch file.
            var result = Run(new[] { "-s", Server, "-rp", "$/Proj", "-rf", "Main", "-b", "$/Proj/Branches/Dev", "-rfub", "src", "-v", "2012", "-a", "get", "-w", Path.Combine(_work, "w") }.Concat(options).ToArray());

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(files, Files("w"));
        }

        [Theory]
        [InlineData("$/Proj", "-ba", "true", "Warning: Failed to authenticate with server file:///")]
        [InlineData("$/Proj/Nope", "-ba", "false", "Warning: The server path $/Proj/Nope does not exist.")]
        public void WrongPasswordAndMissingPathFail(string repositoryPath, string basicAuth, string basicAuthValue, string warning)
        {
            // The first case uses a wrong password with basic authentication, the second the right
            // one on a missing path; both exit with code 2 and print a single warning, checked
            // only by its start because the temporary path follows.
            var result = Run("-s", Server, "-rp", repositoryPath, "-v", "2012", "-a", "check", "-u", "ada", "-p", repositoryPath == "$/Proj" ? "wrong" : "pa55", basicAuth, basicAuthValue);

            Assert.Equal(2, result.ExitCode);
            Assert.StartsWith(warning, Assert.Single(result.Output));
        }

        [Theory]
        [InlineData("-rp $/Proj -v 2012 -a check", "Warning: Error : Invalid Arguments. Missing --server argument.")]
        [InlineData("-s {0} -v 2012 -a check", "Warning: Error : Invalid Arguments. Missing --repositoryPath argument.")]
        [InlineData("-s {0} -rp $/Proj -a check", "Warning: Error : Invalid Arguments. Missing --tfsVersion argument.")]
        [InlineData("-s {0} -rp $/Proj -v 2012 -a GET", "Warning: Error : Invalid Arguments. Missing --workingDirectory argument.")]
        [InlineData("-s {0} -rp $/Proj -v 2012 -a check -r \"2\"", "Warning: Error : Invalid Arguments. Only arguments set by the Continua CI are accepted: Invalid argument r: \"2\"")]
        [InlineData("-s {0} -rp $/Proj -v 2012 -a check --includeBranchPath {{0}}", "Warning: Error : Invalid Arguments. Only arguments set by the Continua CI are accepted: Invalid argument includebranchpath: {0}")]
        // The program's folder is named after it, so the missing client's path holds "TeamFoundation".
        [InlineData("-s {0} -rp $/Proj -v 2010 -a check", "Warning: Unable to access Team Foundation Source Control.")]
        public void InvalidArgumentsFailWithTheirOwnMessage(string arguments, string message)
        {
            // The arguments are split on spaces after {0} becomes the server URI; the doubled
            // braces survive formatting as a literal {0}, which is then refused as a value. A
            // quoted -r value is refused though a quoted repository path is not, and the GET case
            // shows the action matched regardless of case.
            var result = Run(string.Format(arguments, Server).Split(' '));

            Assert.Equal(2, result.ExitCode);
            Assert.StartsWith(message, result.Output[0]);
        }

        private void Write(string file, string text)
        {
            var path = Path.Combine(_history, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private string[] Files(string folder)
        {
            var root = Path.Combine(_work, folder);
            // Each file becomes its forward-slash relative path, "=" and its content, sorted
            // ordinally so the order is the same on every platform.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/') + "=" + File.ReadAllText(f))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }

        private static (int ExitCode, string[] Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Paths.Output("Continua.Modules.Builds.TeamFoundation", "Continua.Modules.Builds.TeamFoundation.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, and empty lines, including the one
                // after a final newline, are dropped; the exit code is returned for the test to
                // check.
                var output = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
