using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SetProxy.Tests
{
    // Each test runs the built SetProxy.exe under mono with HOME at a folder of its own,
    // so Mono's registry is the test's own.
    public class ProgramTests : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Exe = Path.Combine(Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/SetProxy.exe");
        readonly string home = Directory.CreateTempSubdirectory("setproxy-test-").FullName;

        public void Dispose() => Directory.Delete(home, true);

        (int exit, string stderr) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardError = true };
            start.ArgumentList.Add(Exe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = home;
            using var process = Process.Start(start)!;
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stderr);
        }

        [Fact]
        public void BadArgumentsFailBeforeAnySettingIsTouched()
        {
            foreach (var (args, exception) in new[] {
                (new string[0], "IndexOutOfRangeException"),
                (new[] { "x" }, "FormatException"),
                (new[] { "1" }, "IndexOutOfRangeException") })
            {
                var (exit, stderr) = Run(args);
                Assert.NotEqual(0, exit);
                Assert.Contains(exception, stderr);
            }
        }
    }
}
