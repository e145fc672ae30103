/*
 * Runs the built program against a private copy of the sample WMI repository to check listing,
 * filtering by instance, setting AccessLevel, and the error messages and exit codes. xUnit creates
 * a new instance of the class for each test, so the constructor copies the sample into a fresh
 * temp folder and Dispose deletes it. This keeps tests that append to or rewrite
 * FilestreamSettings.tsv from affecting one another. Run points WMI_REPOSITORY at that copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EnableFilestream.Tests
{
    /// <summary>
    /// The jobs that reach WMI, each on a fresh copy of the sample repository stubs/wmi.
    /// </summary>
    public class WmiJobTests : IDisposable
    {
        readonly string repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
        readonly string settingsFile;

        public WmiJobTests()
        {
            var sample = Path.Combine(AppContext.BaseDirectory, "wmi");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(repository, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Tests read this file before and after a rejected AccessLevel to show nothing was
            // written, or append rows to it.
            settingsFile = Path.Combine(repository, "root", "Microsoft", "SqlServer", "ComputerManagement14", "FilestreamSettings.tsv");
        }

        public void Dispose()
        {
            Directory.Delete(repository, true);
        }

        (int ExitCode, string Output) Run(params string[] args)
        {
            return ProgramRunner.Run(new Dictionary<string, string> { ["WMI_REPOSITORY"] = repository }, args);
        }

        [Fact]
        public void NoArgumentsShowsEveryInstance()
        {
            var (exitCode, output) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("InstanceName: MSSQLSERVER", output);
            Assert.Contains("InstanceName: SQLEXPRESS", output);
            Assert.Contains("AccessLevel:  1", output);
        }

        [Theory]
        [InlineData("/Instance")]
        [InlineData("/InstanceName")]
        public void InstanceShowsOnlyThatInstance(string option)
        {
            var (exitCode, output) = Run(option, "SQLEXPRESS");

            Assert.Equal(0, exitCode);
            Assert.Contains("InstanceName: SQLEXPRESS", output);
            Assert.DoesNotContain("MSSQLSERVER", output);
        }

        [Fact]
        public void UnknownInstanceIsNotFound()
        {
            var (exitCode, output) = Run("/Instance", "NOSUCH");

            Assert.Equal(0, exitCode);
            Assert.Equal("Not found SQL Server Instance.", output.Trim());
        }

        [Fact]
        public void AccessLevelIsSetAndShown()
        {
            var (exitCode, output) = Run("/Instance", "SQLEXPRESS", "/AccessLevel", "2");

            Assert.Equal(0, exitCode);
            Assert.Contains("Changed AccessLevel.", output);
            // Searching only after the new-configuration heading keeps the old value shown before
            // it from satisfying the check; the later run rereads the file to show the level
            // persisted.
            var after = output.Substring(output.IndexOf("New FILESTREAM configuration:"));
            Assert.Contains("AccessLevel:  2", after);
            Assert.Contains("AccessLevel:  2", Run("/Instance", "SQLEXPRESS").Output);
        }

        [Fact]
        public void FailingAccessLevelReportsStatusCodeAndExits()
        {
            var before = File.ReadAllText(settingsFile);

            var (exitCode, output) = Run("/AccessLevel", "7");

            // 7 parses but falls outside the stub's 0 to 3, so InvokeMethod returns
            // InvalidArgument, 0x80070057, whose decimal form is the 2147942487 expected here.
            Assert.Equal(255, exitCode);
            Assert.Contains("The call to EnableFilestream failed with status code 2147942487.", output);
            Assert.Equal(before, File.ReadAllText(settingsFile));
        }

        [Fact]
        public void UnparsableAccessLevelIsRejected()
        {
            var before = File.ReadAllText(settingsFile);

            var (exitCode, output) = Run("/AccessLevel", "two");

            Assert.Equal(255, exitCode);
            Assert.Equal("Invalid AccessLevel: two", output.Trim());
            Assert.Equal(before, File.ReadAllText(settingsFile));
        }

        [Fact]
        public void UnreachableNamespaceIsReportedOnce()
        {
            // A null value removes WMI_REPOSITORY, so the stub's Connect throws Invalid namespace;
            // comparing the whole trimmed output shows the message appears once.
            var (exitCode, output) = ProgramRunner.Run(new Dictionary<string, string> { ["WMI_REPOSITORY"] = null });

            Assert.Equal(255, exitCode);
            Assert.Equal("An error occurred while querying for WMI data: Invalid namespace", output.Trim());
        }

        [Fact]
        public void InstanceNameWithBackslashAndQuoteIsFound()
        {
            // For the stub's regex to match, the program must send this name as HOST\\O\'NEIL,
            // which Get unescapes back to HOST\O'NEIL before comparing.
            File.AppendAllText(settingsFile, "HOST\\O'NEIL\t1\tONEIL\t2.0\n");

            var (exitCode, output) = Run("/Instance", "HOST\\O'NEIL");

            Assert.Equal(0, exitCode);
            Assert.Contains("InstanceName: HOST\\O'NEIL", output);
            Assert.DoesNotContain("SQLEXPRESS", output);
        }

        [Fact]
        public void NamespaceWithoutTheClassIsAFailingQuery()
        {
            // The empty folder has no FilestreamSettings.tsv, so a query run there makes the
            // stub's Get throw Invalid class, the message this test expects.
            Directory.CreateDirectory(Path.Combine(repository, "root", "Microsoft", "SqlServer", "ComputerManagement15"));

            var (exitCode, output) = Run();

            Assert.Equal(255, exitCode);
            Assert.Equal("An error occurred while querying for WMI data: Invalid class", output.Trim());
        }
    }
}
