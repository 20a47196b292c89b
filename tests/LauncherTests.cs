/*
 * Integration tests that run the built launcher executables as child processes, with LOCALAPPDATA
 * pointed at a fresh temp folder, then check their output, exit codes and the cache folder they
 * unpack. Each test gets its own temp directory from the constructor, and Dispose deletes it
 * recursively. Every process from Start must go through Finish, which drains stdout before
 * waiting. The simulator test puts a shell script named node first on PATH to record how it is
 * invoked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class LauncherTests : IDisposable {
    private const string Plain = "Debug/net48/Launcher.exe";
    private const string Simulator = "simulator/net48/Launcher.exe";
    /// <summary>
    /// Resolved from the test output folder, four levels up and then into src/bin, so it depends on
    /// the build layout.
    /// </summary>
    private static readonly string Bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin");
    private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string packages;
    private readonly string cache;

    public LauncherTests() {
        packages = Path.Combine(temp, "DralaRa", "Portable", "SeldaTia.0");
        // After any number of starts, this must be the only subfolder under packages, and its name
        // is compared literally.
        cache = Path.Combine(packages, "636fdb37c69dd93734990ab5d16f15da");
        Directory.CreateDirectory(temp);
    }

    public void Dispose() {
        Directory.Delete(temp, true);
    }

    private Process Start(string launcher, string arguments, string tools = null) {
        ProcessStartInfo start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(Bin, launcher)), arguments) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = temp
        };
        // Keeps everything the launcher unpacks inside temp, so Dispose removes it.
        start.EnvironmentVariables["LOCALAPPDATA"] = temp;
        // The child does not inherit DISPLAY from the test runner.
        start.EnvironmentVariables.Remove("DISPLAY");
        if (tools != null) {
            // Prepending makes the fake node in tools shadow any installed one.
            start.EnvironmentVariables["PATH"] = tools + Path.PathSeparator + start.EnvironmentVariables["PATH"];
        }
        return Process.Start(start);
    }

    private static string Finish(Process process, out int exitCode) {
        using (process) {
            // Stdout is read to the end before waiting, so a full pipe cannot block the child, and
            // a child still running after 60 seconds fails the test.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            exitCode = process.ExitCode;
            return output;
        }
    }

    [Fact]
    public void LaunchHandsOnArgumentsFolderAndExitCode() {
        int exitCode;
        string output = Finish(Start(Plain,
            @"-e ""console.log(JSON.stringify([process.cwd()].concat(process.argv.slice(1)))); process.exit(7)"" " +
            @"""a b"" ""q\""uote"" ""back\\"" """""), out exitCode);
        Assert.Equal(7, exitCode);
        Assert.Equal("[\"" + temp + "\",\"a b\",\"q\\\"uote\",\"back\\\\\",\"\"]", output.Trim());
        Assert.Equal(new[] { cache }, Directory.GetDirectories(packages));
        Assert.True(File.Exists(Path.Combine(cache, "SeldaTia.0.exe")));
    }

    [Fact]
    public void SecondStartReusesTheCache() {
        int exitCode;
        Finish(Start(Plain, "-e 0"), out exitCode);
        string marker = Path.Combine(cache, "marker");
        // If the marker survives the second start, the cache was reused and not unpacked again.
        File.WriteAllText(marker, "");
        Finish(Start(Plain, "-e 0"), out exitCode);
        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(marker));
        Assert.Equal(new[] { cache }, Directory.GetDirectories(packages));
    }

    [Fact]
    public void ConcurrentFirstStartsShareOneCache() {
        // All eight are started before any is finished, so their first starts overlap.
        Process[] launchers = Enumerable.Range(0, 8).Select(i => Start(Plain, "-e 0")).ToArray();
        foreach (Process launcher in launchers) {
            int exitCode;
            Finish(launcher, out exitCode);
            Assert.Equal(0, exitCode);
        }
        Assert.Equal(new[] { cache }, Directory.GetDirectories(packages));
    }

    [Fact]
    public void SimulatorChecksThePortAndStartsTheServer() {
        string tools = Path.Combine(temp, "tools");
        string record = Path.Combine(temp, "record");
        Directory.CreateDirectory(tools);
        File.WriteAllText(Path.Combine(tools, "node"), "#!/bin/sh\n" +
            "printf '%s\\n' \"$(pwd -P)\" \"$*\" \"$DRALARA_SERVER_HOST\" \"$DRALARA_EXIT_WHEN_PAGES_CLOSED\" > '" + record + "'\n" +
            "echo \"Open: http://127.0.0.1:$2/\"\nexec sleep 30\n");
        Process.Start("chmod", "+x " + Path.Combine(tools, "node")).WaitForExit();
        Func<string, string> run = arguments => {
            int exitCode;
            // Deleting record first makes a null result mean the script never ran.
            File.Delete(record);
            Finish(Start(Simulator, arguments, tools), out exitCode);
            return File.Exists(record) ? File.ReadAllText(record) : null;
        };

        Assert.Null(run("0"));
        Assert.Null(run("abc"));
        Assert.Equal(cache + "\nstart.cjs 8931\n127.0.0.1\n1\n", run("8931"));
        // While 8775 is held on loopback, the empty-argument run must report some other port.
        TcpListener held = new TcpListener(IPAddress.Loopback, 8775);
        held.Start();
        try {
            string started = run("").Split('\n')[1];
            Assert.Matches(@"^start\.cjs \d+$", started);
            Assert.NotEqual("start.cjs 8775", started);
        } finally {
            held.Stop();
        }
    }
}
