using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Package {
    internal const string Name = "SeldaTia.0";
    internal const string EntryPoint = "SeldaTia.0.exe";
    internal const string PayloadHash = "636fdb37c69dd93734990ab5d16f15da";
#if SIMULATOR
    internal static readonly bool Simulator = true;
#else
    internal static readonly bool Simulator = false;
#endif
}

internal static class Launcher {
    [STAThread]
    private static int Main(string[] args) {
        try {
            string folder = Unpack();
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, Package.EntryPoint)) {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory,
                Arguments = string.Join(" ", args.Select(Quote))
            };
            return Package.Simulator ? RunSimulator(start, args) : Run(start);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message,
                Package.Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string Unpack() {
        string localApp = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(localApp)) {
            localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        string root = Path.Combine(localApp, "DralaRa", "Portable", Package.Name);
        Directory.CreateDirectory(root);
        string folder = Path.Combine(root, Package.PayloadHash);
        if (Directory.Exists(folder)) {
            return folder;
        }
        string stage = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("portable.zip"))
            using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read)) {
                archive.ExtractToDirectory(stage);
            }
            if (!File.Exists(Path.Combine(stage, Package.EntryPoint))) {
                throw new InvalidDataException("실행 파일이 패키지에 없습니다.");
            }
            PublishCache(stage, folder);
            return folder;
        } finally {
            if (Directory.Exists(stage)) {
                Directory.Delete(stage, true);
            }
        }
    }

    private static void PublishCache(string stage, string destination) {
        for (int attempt = 0; ; attempt++) {
            try {
                Directory.Move(stage, destination);
                return;
            } catch (Exception ex) {
                if (!(ex is IOException || ex is UnauthorizedAccessException)) {
                    throw;
                }
                if (Directory.Exists(destination)) {
                    return;
                }
                if (attempt == 9) {
                    throw;
                }
                Thread.Sleep(100 * (attempt + 1));
            }
        }
    }

    private static int Run(ProcessStartInfo start) {
        using(Process process = Process.Start(start)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static int RunSimulator(ProcessStartInfo start, string[] args) {
        int preferred = 8775;
        if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], out preferred) ||
            preferred < 1 || preferred > 65535))) {
            throw new ArgumentException("포트는 1부터 65535 사이의 숫자 하나로 지정하세요.");
        }
        if (args.Length == 0) {
            preferred = AvailablePort(preferred);
        }
        start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
        start.Arguments = "start.cjs " + preferred;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.EnvironmentVariables["DRALARA_SERVER_HOST"] = "127.0.0.1";
        start.EnvironmentVariables["DRALARA_EXIT_WHEN_PAGES_CLOSED"] = "1";
        string url = "http://127.0.0.1:" + preferred + "/";
        using(ManualResetEventSlim ready = new ManualResetEventSlim())
        using(Process process = new Process { StartInfo = start }) {
            bool listening = false;
            string error = null;
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs) {
                if (eventArgs.Data == "Open: " + url) {
                    listening = true;
                    ready.Set();
                }
            };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs) {
                if (!string.IsNullOrWhiteSpace(eventArgs.Data) && error == null) {
                    error = eventArgs.Data;
                }
            };
            process.Start();
            try {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Stopwatch wait = Stopwatch.StartNew();
                while (!process.HasExited && !ready.Wait(100)) {
                    if (wait.Elapsed.TotalSeconds >= 20) {
                        throw new IOException("3D 시뮬레이터 서버의 시작 시간이 초과됐습니다.");
                    }
                }
                if (process.HasExited || !listening) {
                    process.WaitForExit();
                    throw new IOException(error ?? "3D 시뮬레이터 서버를 시작할 수 없습니다.");
                }
                ProcessStartInfo browser = new ProcessStartInfo(url + "2_3DSimulation/") { UseShellExecute = true };
                using(Process.Start(browser)) { }
                process.WaitForExit();
                return process.ExitCode;
            } finally {
                if (!process.HasExited) {
                    try {
                        process.Kill();
                    } catch(InvalidOperationException) {
                        if (!process.HasExited) {
                            throw;
                        }
                    }
                    process.WaitForExit();
                }
            }
        }
    }

    private static int AvailablePort(int preferred) {
        TcpListener listener = new TcpListener(IPAddress.Loopback, preferred);
        try {
            listener.ExclusiveAddressUse = true;
            listener.Start();
            return preferred;
        } catch(SocketException ex) {
            if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse &&
                ex.SocketErrorCode != SocketError.AccessDenied) {
                throw;
            }
        } finally {
            listener.Stop();
        }
        listener = new TcpListener(IPAddress.Loopback, 0);
        try {
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        } finally {
            listener.Stop();
        }
    }

    private static string Quote(string value) {
        return "\"" + Regex.Replace(value, @"(\\*)(""|\z)", delegate(Match match) {
            return new string('\\', match.Groups[1].Length * 2) + (match.Groups[2].Value == "\"" ? "\\\"" : "");
        }) + "\"";
    }
}
