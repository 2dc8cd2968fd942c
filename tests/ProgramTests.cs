/*
 * Runs the built SetProxy executable under mono against a private copy of a seeded home directory
 * and checks what it writes into Mono's file-backed registry. The constructor copies the seed tree
 * into a temp home, Run starts the process with HOME pointed there, and Values and Connections
 * read values.xml files back for comparison with the seed. Dispose deletes the temp home
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SetProxy.Tests
{
    // Each test runs the built SetProxy.exe under mono with HOME at its own copy of stubs/home,
    // so Mono's registry is the test's own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Registry key path relative to HOME, in the lowercase form Mono uses on disk.
        /// </summary>
        const string Settings = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings";
        /// <summary>
        /// Climbs four directories up from the test output directory to reach the folder holding
        /// src and stubs.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Seed = Path.Combine(Root, "stubs/home");
        /// <summary>
        /// Reuses the name of the test output directory's parent, so the exe is taken from the
        /// same-named build folder under src/bin, with the net48 target fixed.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/SetProxy.exe");
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temp home.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory("setproxy-test-").FullName;

        public ProgramTests()
        {
            foreach (var file in Directory.GetFiles(Seed, "*", SearchOption.AllDirectories))
            {
                // Keeps the seed's relative layout, so the registry path under the copy matches
                // Settings.
                var copy = Path.Combine(home, Path.GetRelativePath(Seed, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // File.Copy throws if the target exists; the fresh temp directory has none.
                File.Copy(file, copy);
            }
        }

        public void Dispose() => Directory.Delete(home, true);

        (int exit, string stderr) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardError = true };
            start.ArgumentList.Add(Exe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = home;
            using var process = Process.Start(start)!;
            // Reads stderr to the end before waiting, so a full pipe cannot stall the child while
            // the test waits for it to exit.
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, stderr);
        }

        // Mono keeps a key's values in values.xml: one <value name type> each, byte arrays in base64.
        static Dictionary<string, string> Values(string home, string key) =>
            XDocument.Load(Path.Combine(home, key, "values.xml")).Root!.Elements("value")
                .ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);

        /// <summary>
        /// Decodes every connection value from base64 into its raw bytes.
        /// </summary>
        static Dictionary<string, byte[]> Connections(string home) =>
            Values(home, Settings + "/connections").ToDictionary(v => v.Key, v => Convert.FromBase64String(v.Value));

        static void AssertSharedEntriesAsSeeded(Dictionary<string, byte[]> connections)
        {
            // Compares against the seed, proving these two shared entries are left untouched.
            Assert.Equal(Connections(Seed)["DefaultConnectionSettings"], connections["DefaultConnectionSettings"]);
            Assert.Equal(Connections(Seed)["SavedLegacySettings"], connections["SavedLegacySettings"]);
        }

        /// <summary>
        /// What remains are the per-connection entries; the seed holds two.
        /// </summary>
        static Dictionary<string, byte[]> PerConnection(Dictionary<string, byte[]> connections) =>
            connections.Where(c => c.Key != "DefaultConnectionSettings" && c.Key != "SavedLegacySettings").ToDictionary(c => c.Key, c => c.Value);

        [Fact]
        public void BadArgumentsFailBeforeAnySettingIsTouched()
        {
            // No arguments and "1" without address and port fail on indexing; "x" fails parsing
            // the mode.
            foreach (var (args, exception) in new[] {
                (new string[0], "IndexOutOfRangeException"),
                (new[] { "x" }, "FormatException"),
                (new[] { "1" }, "IndexOutOfRangeException") })
            {
                var (exit, stderr) = Run(args);
                Assert.NotEqual(0, exit);
                Assert.Contains(exception, stderr);
            }
            // After all three failed runs, every seeded file must still match byte for byte.
            foreach (var file in Directory.GetFiles(Seed, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(home, Path.GetRelativePath(Seed, file))));
        }

        [Fact]
        public void OneTurnsTheProxyOnInEveryConnection()
        {
            // The second proxy is shorter than the first: each entry is resized to it, and what
            // follows the proxy string stays as seeded.
            foreach (var (ip, port) in new[] { ("127.0.0.1", "8080"), ("localhost", "80") })
            {
                Assert.Equal(0, Run("1", ip, port).exit);

                var settings = Values(home, Settings);
                Assert.Equal("1", settings["ProxyEnable"]);
                Assert.Equal(ip + ":" + port, settings["ProxyServer"]);
                var connections = Connections(home);
                Assert.Equal(2, PerConnection(connections).Count);
                var proxy = Encoding.ASCII.GetBytes(ip + ":" + port);
                foreach (var (name, seeded) in PerConnection(Connections(Seed)))
                    Assert.Equal(seeded[..8].Concat(new byte[] { 3, 0, 0, 0 }).Concat(BitConverter.GetBytes(proxy.Length))
                        .Concat(proxy).Concat(seeded[16..]), connections[name]);
                AssertSharedEntriesAsSeeded(connections);
            }
        }

        [Fact]
        public void ZeroTurnsTheProxyOff()
        {
            // Enables first so that turning off has to change state; this run's exit code is not
            // checked.
            Run("1", "127.0.0.1", "8080");
            Assert.Equal(0, Run("0").exit);

            var settings = Values(home, Settings);
            Assert.Equal("0", settings["ProxyEnable"]);
            // With no address or port given, only the joining colon remains.
            Assert.Equal(":", settings["ProxyServer"]);
            var connections = Connections(home);
            Assert.Equal(2, PerConnection(connections).Count);
            // The flags byte at offset 8 drops to 1 in each per-connection entry.
            Assert.All(PerConnection(connections).Values, blob => Assert.Equal(1, blob[8]));
            AssertSharedEntriesAsSeeded(connections);
        }
    }
}
