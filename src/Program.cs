/*
 * Checks a remote server for newer copies of two game files by comparing their byte sizes with
 * local files, downloads whichever differs, and then either exits or launches the next executable.
 * Main first probes the regional host, then fetches two size text files. A size mismatch on the
 * client DLL or the login executable starts an async download that reports back through the shared
 * UpdateStatus field. Main polls that field before it swaps files into place. Every path ends in
 * StartClient or in a forced exit, and any exception falls through to StartClient.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdate_LanlaLia
{
    static class Program
    {
        /// <summary>
        /// Used only for the login size request; the second client below fetches the DLL size file.
        /// </summary>
        private static readonly WebClient _client = new WebClient();
        private static readonly WebClient _client2 = new WebClient();
        static ManualResetEvent _waitDownload = new ManualResetEvent(false);
        /// <summary>
        /// Shared with the completion handler: 0 means the download is still running, 1 means it
        /// failed and 2 means it succeeded.
        /// </summary>
        static int UpdateStatus = 0;
        /// <summary>
        /// Holds the parent of the startup folder, with a trailing separator, so the updated files
        /// sit one level above this program.
        /// </summary>
        static string subPath = "";
        static string UrlUpdate = "http://hk.launcher.example";

        /// <summary>
        /// Scales a byte count to the largest unit it strictly exceeds, starting at 1024^3. For
        /// example, 1536 fails the GB and MB tests, passes the KB test (1536 &gt; 1024) and gives
        /// "1.5 KB". Exactly 1024 gives "1024 Bytes", and any value of 1 or less falls out of the
        /// loop as "0 Bytes".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long unit = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (var item in Suffix)
            {
                if (bytes > unit) return $"{decimal.Divide(bytes, unit):##.##} {item}";
                unit /= 1024;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Update LoginClient
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                subPath = Path.GetFullPath(Path.Combine(Application.StartupPath, "..\\"));
                Console.WriteLine($"subPath: {subPath}");
                // An unreachable host within the probe's timeout, or one that throws, switches the
                // base URL to the other server by dropping its host prefix.
                var isGlobal = !CheckConnectToHost(UrlUpdate.Replace("http://", "").Replace("https://", ""));
                if (isGlobal)
                {
                    UrlUpdate = UrlUpdate.Replace("hk.", "");
                    Console.WriteLine("Connect to Global! ");
                }
                else
                {
                    Console.WriteLine("Connect to VN! ");
                }

                _client.Headers[HttpRequestHeader.AcceptEncoding] = "utf-8";
                _client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var res = _client.DownloadString($"{UrlUpdate}/autoupdate/loginsize.txt");

                _client2.Headers[HttpRequestHeader.AcceptEncoding] = "utf-8";
                _client2.Headers[HttpRequestHeader.ContentType] = "application/json";
                var res2 = _client2.DownloadString($"{UrlUpdate}/autoupdate/yb_zalrotec_size.txt");

                // The local sizes start at 1 and the server sizes at 0, so a missing local file
                // differs from an unparsable server value. A failed TryParse leaves the server
                // size at 0.
                long serverLoginSize = 0;
                long currentLoginSize = 1;
                long serverClientSize = 0;
                long currentClientSize = 1;
                long.TryParse(res, out serverLoginSize);
                long.TryParse(res2, out serverClientSize);

                var login = $"{subPath}\\YulgangLogin.exe";
                if (File.Exists(login))
                {
                    currentLoginSize = new FileInfo(login).Length;
                }

                var client = $@"{subPath}\Client\yb_zalrotec.dll";
                if (File.Exists(client))
                {
                    currentClientSize = new FileInfo(client).Length;
                }
                ///Check ForceUpdate yb_zalrotec.dll
                if (serverClientSize != currentClientSize)
                {
                    _waitDownload.Set();
                    var wc = new WebClient();
                    wc.DownloadProgressChanged += client_DownloadProgressChanged;
                    wc.DownloadFileCompleted += client_DownloadFileCompleted;
                    var url = string.Format("{0}/autoupdate/yb_zalrotec.dll", UrlUpdate);
                    // The download goes to a temporary name, so the existing DLL stays in place if
                    // the transfer fails.
                    wc.DownloadFileAsync(new Uri(url), $"{subPath}\\Client\\yb_zalrotec_Temp.dll");
                    _waitDownload.WaitOne();

                    _waitDownload = new ManualResetEvent(false);
                    // Polls every 50 ms until the completion handler sets UpdateStatus to a
                    // nonzero value.
                    while (UpdateStatus == 0)
                    {
                        Thread.Sleep(50);
                    }
                    if (UpdateStatus == 1)
                    {
                        // The outer catch turns this failure into a normal StartClient launch, and
                        // the temporary file is left in place.
                        throw new WebException("Download Error");
                    }
                    //Copy File lại
                    Thread.Sleep(500);
                    if (File.Exists($@"{subPath}\Client\yb_zalrotec.dll"))
                    {
                        File.Delete($@"{subPath}\Client\yb_zalrotec.dll");
                    }
                    File.Move($@"{subPath}\Client\yb_zalrotec_Temp.dll", $@"{subPath}\Client\yb_zalrotec.dll");
                    Thread.Sleep(500);
                    //Tắt Launcher
                    Console.WriteLine("Vao lai game!");
                    Thread.Sleep(500);
                    Application.Exit();
                    // Kill follows Application.Exit because no message loop runs here, so Exit
                    // alone would not end the process.
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                if (serverLoginSize != currentLoginSize)
                {
                    //Tắt các tiến trình Login đang chạy
                    var loginProcessNames = new[] { "YulgangLogin_New", "YulgangLogin_Old", "YulgangLogin", "Login" };
                    // Running login processes are killed so their executables can be deleted and
                    // replaced below.
                    foreach (var processName in loginProcessNames)
                    {
                        foreach (var p in Process.GetProcessesByName(processName))
                        {
                            p.Kill();
                        }
                    }

                    //Login exe
                    _waitDownload.Set();
                    var wc = new WebClient();
                    wc.DownloadProgressChanged += client_DownloadProgressChanged;
                    wc.DownloadFileCompleted += client_DownloadFileCompleted;
                    var url = string.Format("{0}/autoupdate/YulgangLogin.exe", UrlUpdate);
                    wc.DownloadFileAsync(new Uri(url), $"{subPath}\\LoginTemp.exe");
                    _waitDownload.WaitOne();

                    _waitDownload = new ManualResetEvent(false);
                    while (UpdateStatus == 0)
                    {
                        Thread.Sleep(50);
                    }
                    if (UpdateStatus == 1)
                    {
                        throw new WebException("Download Error");
                    }

                    var oldLoginFiles = new[]
                    {
                    "ChayKhiLoginBiLoi.bat",
                    "ChayKhiLoginBiLoi_QuocTe.bat",
                    "ChayKhiLoginBiLoi_VietNam.bat",
                    "Login.exe",
                    "YulgangLogin.exe",
                    "YulgangLogin_New.exe",
                    "YulgangLogin_Old.exe",
                };
                    // Removes every older login executable and batch helper so only the freshly
                    // downloaded one remains. Missing entries are skipped.
                    foreach (var fileName in oldLoginFiles)
                    {
                        var path = $@"{subPath}\{fileName}";
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                            Console.WriteLine($"Remove File: {path}");
                            Thread.Sleep(500);
                        }
                        Thread.Sleep(100);
                    }
                    // File.Move fails if the target already exists, which is why the old login
                    // executable is deleted above first.
                    File.Move($@"{subPath}\LoginTemp.exe", $@"{subPath}\YulgangLogin.exe");
                    Thread.Sleep(500);

                    ///Check AutoUpdate Login
                    if (File.Exists($"{subPath}\\YulgangLogin.exe"))
                    {
                        ///Start Process Login
                        Directory.SetCurrentDirectory(subPath);
                        // The executable is started by relative name, so the current directory
                        // change just above must happen first.
                        var p = new Process();
                        p.StartInfo.FileName = "YulgangLogin.exe";
                        p.Start();
                    }
                    else
                    {
                        MessageBox.Show("Không thể chạy file YulgangLogin", "Yulgang Login AutoUpdate", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    //Tắt Launcher
                    Thread.Sleep(500);
                    Application.Exit();
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                ///Start Client
                StartClient(Environment.GetCommandLineArgs());
            }
            catch (Exception)
            {
                // Any failure in checking, downloading or swapping still tries to launch the game
                // client.
                StartClient(Environment.GetCommandLineArgs());
            }
        }

        /// <summary>
        /// Opens a TCP connection to port 80 and waits up to 3 seconds. It returns false on timeout
        /// or on any exception, such as a failed name lookup.
        /// </summary>
        public static bool CheckConnectToHost(string nameOrAddress)
        {
            using (var tcp = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    var ar = tcp.BeginConnect(nameOrAddress, 80, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3), false))
                    {
                        tcp.Close();
                        return false;
                    }
                    tcp.EndConnect(ar);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Relaunches the client executable from the startup folder unless this process already is
        /// that executable, and forwards the command line. The first argument is the program's own
        /// path and is dropped. Each remaining argument that contains a space is quoted, so
        /// ["app.exe", "-a", "my server"] becomes -a "my server". In every case the method ends the
        /// process.
        /// </summary>
        private static void StartClient(string[] arguments)
        {
            //Nếu chương trình hiện tại không phải là YGOnline.exe và tồn tại YGOnline.exe trong thư mục chương trình thì chạy nó
            if (AppDomain.CurrentDomain.FriendlyName != "YGOnline.exe" &&
                File.Exists(Application.StartupPath + "\\YGOnline.exe"))
            {
                Directory.SetCurrentDirectory(Application.StartupPath);
                var lists = new System.Collections.Generic.List<string>(arguments);
                lists.RemoveAt(0);
                arguments = lists.ToArray();
                var p = new Process();
                p.StartInfo.FileName = "YGOnline.exe";
                p.StartInfo.Arguments = string.Join(" ", Array.ConvertAll(arguments, a => a.Contains(" ") ? $"\"{a}\"" : a));
                p.Start();
            }
            else
            {
                MessageBox.Show("Không tìm thấy tập tin Client." + Environment.NewLine +
                                "Vui lòng tạm tắt các chương trình diệt virus rồi cài lại game!", "Yulgang Login",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Application.Exit();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Time of the last progress line, used to limit output to about two lines per second.
        /// </summary>
        private static DateTime updateTimer = DateTime.Now;

        private static void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DateTime.Now.Subtract(updateTimer).TotalMilliseconds > 500)
            {
                updateTimer = DateTime.Now;
                Console.WriteLine($"Downloading: {FormatBytes(e.BytesReceived)}/{FormatBytes(e.TotalBytesToReceive)} ({e.ProgressPercentage}%)");
            }
        }

        /// <summary>
        /// Runs once per download. Main waits on the status code it sets to decide whether to throw
        /// or to continue with the swap.
        /// </summary>
        private static void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine("Failed -- Download Error.");
                UpdateStatus = 1;
            }
            else
            {
                Console.WriteLine("Success -- Update YulgangLogin!");
                UpdateStatus = 2;
            }
        }
    }
}
