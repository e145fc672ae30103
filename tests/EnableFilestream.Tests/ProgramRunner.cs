using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EnableFilestream.Tests
{
    /// <summary>
    /// Runs the built program as its users do, "dotnet EnableFilestream.dll ARGS", and returns
    /// its exit code and standard output. An environment value of null removes that variable.
    /// </summary>
    static class ProgramRunner
    {
        public static (int ExitCode, string Output) Run(IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EnableFilestream.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            foreach (var pair in env)
            {
                if (pair.Value == null)
                    info.Environment.Remove(pair.Key);
                else
                    info.Environment[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
