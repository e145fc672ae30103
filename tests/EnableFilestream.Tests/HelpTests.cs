/*
 * Checks that /? and /help, run with no extra environment variables, exit with 0 and print the
 * usage banner and the syntax line.
 */
using System.Collections.Generic;
using Xunit;

namespace EnableFilestream.Tests
{
    public class HelpTests
    {
        [Theory]
        [InlineData("/?")]
        [InlineData("/help")]
        public void HelpPrintsUsage(string arg)
        {
            var (exitCode, output) = ProgramRunner.Run(new Dictionary<string, string>(), arg);

            Assert.Equal(0, exitCode);
            Assert.StartsWith("SQL Server Configuration - Enabled FILESTREAM.", output);
            Assert.Contains("EnableFilestream [/Instance <InstanceName>] [/AccessLevel <0|1|2|3>]", output);
        }
    }
}
