/*
 * Drives one run of the built updater as a separate process for the tests. Each instance creates
 * its own temp folder, copies the build output into an install folder, picks a free loopback port
 * and writes the service URL into the copied config. Tests then fill served and local files and
 * the registry, call Service, which blocks until the Python service accepts connections, and then
 * call Start. Running and Closes read the process that Start created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the windows share one display

// One updater run as a user starts it: a copy of the build folder as the install folder, its own
// HOME (so its own registry), and the update service stand-in on a free loopback port.
public sealed class Updater : IDisposable {
    /// <summary>
    /// Folder name under svc that Served writes into, and the application GUID a test passes when
    /// it needs one explicitly.
    /// </summary>
    public const string App = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Inst;
    public readonly int Port;
    readonly StringBuilder log = new StringBuilder();
    readonly Dictionary<string, string> registry = new Dictionary<string, string>();
    /// <summary>
    /// Both stay null until Service and Start are called, and Dispose skips a null one.
    /// </summary>
    Process service, updater;
    public string RegisterSeconds = "0"; // how long the regsvr32 stand-in takes

    /// <summary>
    /// Reads an AssemblyMetadata value such as Build or Stubs from the test assembly; First throws
    /// if the key is absent.
    /// </summary>
    static string Meta(string key) {
        return typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
    }

    public Updater() {
        Inst = Path.Combine(Dir, "inst");
        Directory.CreateDirectory(Inst);
        // Copies only top-level files, so the install folder has no subfolders, which the
        // unwritable-file test relies on.
        foreach (string file in Directory.GetFiles(Meta("Build")))
            File.Copy(file, Path.Combine(Inst, Path.GetFileName(file)));
        // Binding port 0 makes the system pick a free port, and the listener is stopped at once so
        // the Python service can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Config("Renvizo.Updater.UpdaterWS.UpdaterService", "http://localhost:" + Port + "/UpdaterService.asmx");
        Application(Inst);
    }

    // the application's exe, current in its install folder and on the service
    public void Application(string folder) {
        Directory.CreateDirectory(folder);
        // Served returns the content, so the same script is installed and served and counts as
        // current; when run, it writes its working folder to launched.txt.
        File.WriteAllText(Path.Combine(folder, "Renvizo.exe"), Served("Renvizo.exe", "#!/bin/sh\npwd > launched.txt\n"));
        Process.Start("chmod", "+x \"" + Path.Combine(folder, "Renvizo.exe") + "\"").WaitForExit();
    }

    public void Local(string name, string content) { File.WriteAllText(Path.Combine(Inst, name), content); }
    public string Read(string name, string folder = null) { string f = Path.Combine(folder ?? Inst, name); return File.Exists(f) ? File.ReadAllText(f) : null; }

    public string Served(string name, string content, string set = "release") {
        string file = Path.Combine(Dir, "svc", App, set, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
        return content;
    }

    public void Config(string key, string value) {
        string file = Path.Combine(Inst, "Renvizo Updater.exe.config");
        XDocument config = XDocument.Load(file);
        config.Descendants("add").First(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
        config.Save(file);
    }

    // HKCU\Software\Renvizo as Mono keeps it under HOME
    public void Registry(string name, string value) {
        // The dictionary keeps earlier values, so each call rewrites values.xml with all of them;
        // Escape turns the quote in the InstallPath test into an XML entity.
        registry[name] = value;
        string folder = Path.Combine(Dir, "home/.mono/registry/CurrentUser/software/renvizo");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>" + string.Concat(registry.Select(v =>
            "<value name=\"" + v.Key + "\" type=\"string\">" + SecurityElement.Escape(v.Value) + "</value>")) + "</values>");
    }

    public void Service(params string[] options) {
        // Arguments are the script, the served folder, the port and then the options, joined with
        // spaces and unquoted, so no part may contain a space.
        var info = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Meta("Stubs"), "updater_service.py"), Path.Combine(Dir, "svc"), Port.ToString() }.Concat(options))) {
            UseShellExecute = false, RedirectStandardError = true };
        service = Process.Start(info);
        // Stderr lines arrive on another thread, hence the lock shared with Log; tests search
        // these lines for requests.
        service.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        service.BeginErrorReadLine();
        // Blocks until a TCP connect to the port succeeds, or throws after 60 seconds.
        Until(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, "the service to listen");
    }

    public void StopService() { service.Kill(); service.WaitForExit(); }

    public string Log { get { lock (log) return log.ToString(); } }

    public void Start(params string[] args) {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Inst, "Renvizo Updater.exe") + "\" " + string.Join(" ", args)) {
            UseShellExecute = false, WorkingDirectory = Dir };
        // HOME moves Mono's registry and the regsvr32 log under this run's folder.
        info.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["REGSVR32_DELAY"] = RegisterSeconds;
        // Stubs comes first so that its regsvr32 is found before any other.
        info.EnvironmentVariables["PATH"] = Meta("Stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        updater = Process.Start(info);
    }

    public bool Running { get { return !updater.HasExited; } }

    public void Closes() { Until(() => updater.HasExited, "the updater to close"); }

    // a key pressed in the updater's display; a window there whose name (a label's text) fits
    public static void Key(string key) { Process.Start("xdotool", "key " + key).WaitForExit(); }
    public static bool Window(string name) {
        // xdotool exits with 0 when the name of a visible window matches the regular expression.
        Process p = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        p.WaitForExit();
        return p.ExitCode == 0;
    }

    public static void AnswerTheMessage() {
        // Waits for the OK button, then presses Return to confirm the dialog.
        Until(() => Window("^OK$"), "the message");
        Key("Return");
    }

    public string Launched(string folder = null) {
        // Gives the launched script a second to write launched.txt, and Trim drops the newline
        // that pwd adds.
        Thread.Sleep(1000);
        return Read("launched.txt", folder)?.Trim();
    }

    public static void Until(Func<bool> done, string what) {
        // Checks done before each 200 ms sleep and throws once more than 60 seconds have passed.
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(200))
            if (watch.Elapsed.TotalSeconds > 60) throw new TimeoutException("waited for " + what);
    }

    public void Dispose() {
        foreach (Process p in new[] { updater, service })
            if (p != null && !p.HasExited) p.Kill();
        Directory.Delete(Dir, true);
    }
}
