using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The tests share port 80, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate_LanlaLia.Tests
{
    /// <summary>
    /// Runs the updater as users do, with mono, in a fresh game folder, against stubs/update-server.sh
    /// serving a fresh folder, with the stand-in from stubs/GameStandIn as YGOnline.exe and YulgangLogin.exe.
    /// Needs stubs/hosts in /etc/hosts and DISPLAY set (.ci/run does both).
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Bounds each wait: server start, updater exit, the appearance of started.txt and the
        /// error-box loop.
        /// </summary>
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string StandIn = Path.Combine(Root, "stubs/GameStandIn/bin/Debug/net48/GameStandIn.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("updater-").FullName;
        readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Collects the server's standard error lines, which are its request log; it is locked
        /// because the handler runs on another thread.
        /// </summary>
        readonly StringBuilder _served = new StringBuilder();
        string Game => Path.Combine(_dir, "GAME");
        string Client => Path.Combine(Game, "Client");
        string Served => Path.Combine(_dir, "srv", "autoupdate");

        public UpdaterTests()
        {
            Directory.CreateDirectory(Client);
            Directory.CreateDirectory(Served);
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/AutoUpdate_LanlaLia.exe"), Path.Combine(Client, "AutoUpdate_LanlaLia.exe"));
            File.Copy(StandIn, Path.Combine(Client, "YGOnline.exe"));
            File.Copy(StandIn, Path.Combine(Game, "YulgangLogin.exe"));
            File.Copy(StandIn, Path.Combine(Served, "YulgangLogin.exe"));
            // Served and local yb_zalrotec.dll start identical, so the library is unchanged unless
            // a test rewrites the served copy.
            File.WriteAllText(Path.Combine(Served, "yb_zalrotec.dll"), "library");
            File.Copy(Path.Combine(Served, "yb_zalrotec.dll"), Path.Combine(Client, "yb_zalrotec.dll"));
        }

        [Fact]
        public void UpToDateStartsTheClientWithItsArgumentsThroughTheGlobalHost()
        {
            Serve("127.0.0.1");

            var output = Run("-u", "player");

            Assert.Contains("Connect to Global!", output);
            Assert.Equal("YGOnline.exe -u player", WaitForLine(Path.Combine(Client, "started.txt")));
            lock (_served) Assert.Contains("GET /autoupdate/yb_zalrotec_size.txt", _served.ToString());
        }

        [Fact]
        public void ChangedLibraryIsDownloadedThroughTheVnHostAndTheClientIsNotStarted()
        {
            // "newer library" differs from the local "library" in both content and length, so the
            // updater must treat it as changed.
            File.WriteAllText(Path.Combine(Served, "yb_zalrotec.dll"), "newer library");
            Serve("127.0.0.2");

            var output = Run();

            Assert.Contains("Connect to VN!", output);
            Assert.Contains("Vao lai game!", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "yb_zalrotec.dll")), File.ReadAllBytes(Path.Combine(Client, "yb_zalrotec.dll")));
            Assert.False(File.Exists(Path.Combine(Client, "yb_zalrotec_Temp.dll")));
            // Gives a late client start time to write started.txt before its absence is asserted.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(Client, "started.txt")));

            // Runs on the same folder after the successful update, now with the served copy
            // removed.
            FailedDownloadKeepsTheOldFileAndStartsTheClient(Path.Combine(Client, "yb_zalrotec.dll"));
        }

        [Fact]
        public void ChangedLoginIsReplacedAndStartedAfterEndingTheRunningOne()
        {
            File.WriteAllText(Path.Combine(Game, "YulgangLogin.exe"), "old login");
            var old = new[] { "Login.exe", "YulgangLogin_Old.exe", "ChayKhiLoginBiLoi.bat" };
            foreach (var name in old)
            {
                File.WriteAllText(Path.Combine(Game, name), "old");
            }
            // A copy of sleep named YulgangLogin, asleep for 600 seconds, plays a running login
            // that the updater must end within 5 seconds.
            File.Copy("/bin/sleep", Path.Combine(_dir, "YulgangLogin"));
            var running = Start(Path.Combine(_dir, "YulgangLogin"), "600");
            Serve("127.0.0.2");

            Run();

            Assert.True(running.WaitForExit(5000), "the running login was not ended");
            Assert.All(old, name => Assert.False(File.Exists(Path.Combine(Game, name)), name));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "YulgangLogin.exe")), File.ReadAllBytes(Path.Combine(Game, "YulgangLogin.exe")));
            Assert.StartsWith("YulgangLogin.exe", WaitForLine(Path.Combine(Game, "started.txt")));

            FailedDownloadKeepsTheOldFileAndStartsTheClient(Path.Combine(Game, "YulgangLogin.exe"));
        }

        [Fact]
        public void WithoutServerTheClientStartsAndWithoutClientAnErrorBoxShows()
        {
            // No server is started, so nothing listens on port 80.
            Run("offline");
            Assert.Equal("YGOnline.exe offline", WaitForLine(Path.Combine(Client, "started.txt")));

            File.Delete(Path.Combine(Client, "YGOnline.exe"));
            // With YGOnline.exe gone, the updater should show a box titled "Yulgang Login" and
            // wait for it to be dismissed.
            var updater = StartUpdater();
            var window = "";
            var deadline = DateTime.Now + Limit;
            while (!updater.WaitForExit(500) && DateTime.Now < deadline)
            {
                // The first window id that xdotool finds is kept; Return is then sent every half
                // second until the updater exits or Limit passes.
                if (window == "") window = Output(Start("xdotool", "search", "--name", "^Yulgang Login$")).Split('\n')[0];
                if (window != "") Output(Start("xdotool", "windowfocus", "--sync", window, "key", "Return"));
            }
            Assert.NotEqual("", window);
            Assert.True(updater.HasExited, "the updater did not end after the box");
        }

        /// <summary>Removes the served copy of the game's file, so that its download fails, and runs the updater.</summary>
        void FailedDownloadKeepsTheOldFileAndStartsTheClient(string file)
        {
            // Overwriting the file with "old" lets the final check tell whether the failed
            // download replaced it.
            File.WriteAllText(file, "old");
            File.Delete(Path.Combine(Served, Path.GetFileName(file)));
            Run();
            Assert.Equal("old", File.ReadAllText(file));
            Assert.StartsWith("YGOnline.exe", WaitForLine(Path.Combine(Client, "started.txt")));
        }

        void Serve(string address)
        {
            var server = Start("bash", Path.Combine(Root, "stubs/update-server.sh"), Path.Combine(_dir, "srv"), address);
            // Reading the log from standard error must start before the test's requests arrive, or
            // they would be missing from _served.
            server.ErrorDataReceived += (_, e) => { lock (_served) _served.AppendLine(e.Data); };
            server.BeginErrorReadLine();
            var deadline = DateTime.Now + Limit;
            while (true)
            {
                try
                {
                    using (new TcpClient(address, 80)) return;
                }
                catch (SocketException) when (DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
            }
        }

        Process StartUpdater(params string[] args)
        {
            return Start("mono", new[] { Path.Combine(Client, "AutoUpdate_LanlaLia.exe") }.Concat(args).ToArray());
        }

        string Run(params string[] args) => Output(StartUpdater(args));

        Process Start(string file, params string[] args)
        {
            // Every process runs with _dir as its working directory.
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dir };
            info.Environment["MONO_IOMAP"] = "all";
            var process = Process.Start(info)!;
            _processes.Add(process);
            return process;
        }

        static string Output(Process process)
        {
            // Starting the read before waiting keeps a full output pipe from stalling the process
            // until the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit((int)Limit.TotalMilliseconds), "timed out");
            return output.Result;
        }

        static string WaitForLine(string path)
        {
            var deadline = DateTime.Now + Limit;
            while (!File.Exists(path) && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            return File.ReadAllText(path).Trim();
        }

        /// <summary>
        /// Walks up the parents of the test binary's folder until one holds
        /// AutoUpdate_LanlaLia.slnx.
        /// </summary>
        static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "AutoUpdate_LanlaLia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Kill(true) also ends the process's children.
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
            }
            Directory.Delete(_dir, true);
        }
    }
}
