/*
 * End-to-end xUnit tests that run the built updater under Mono against a Python update service,
 * all through the Updater helper. Each test lays out local and served files, starts the service,
 * then starts the updater with optional arguments: a caller process id, an application GUID and an
 * executable name. It then waits for the updater to close, answering or cancelling its dialogs
 * through xdotool. Finally it checks the install folder, leftover .bak files, the folder the
 * application reported starting in, and the service's request log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdateTests {
    [Fact]
    public void InstallsOutdatedAndMissingFilesThenLaunchesTheApplication() {
        using (var u = new Updater()) {
            u.Local("a.txt", "old a");
            u.Local("b.txt", "same b");
            // The year-2000 write time is a marker: if b.txt were rewritten with the same text,
            // only a changed time would reveal it in the final check.
            File.SetLastWriteTime(Path.Combine(u.Inst, "b.txt"), new DateTime(2000, 1, 1));
            u.Served("a.txt", "new a");
            u.Served("b.txt", "same b");
            u.Served("c.txt", "new c");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
            Assert.Equal("new c", u.Read("c.txt"));
            Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTime(Path.Combine(u.Inst, "b.txt")));
            Assert.Empty(Directory.GetFiles(u.Inst, "*.bak"));
            // Renvizo.exe writes its working folder to launched.txt, so this shows the application
            // was started in the install folder.
            Assert.Equal(u.Inst, u.Launched());
        }
    }
}

public class RegistryTests {
    [Fact]
    public void InstallsIntoTheFolderTheRegistryNamesTrimmedToOneThatExists() {
        using (var u = new Updater()) {
            string app = Path.Combine(u.Dir, "app");
            u.Application(app);
            // The value carries a quote, a semicolon and a space after the real path, and the
            // updater is expected to trim them until the path names an existing folder.
            u.Registry("InstallPath", app + "\"; ");
            u.Served("a.txt", "new a");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt", app));
            Assert.Null(u.Read("a.txt"));
            Assert.Equal(app, u.Launched(app));
        }
    }

    [Fact]
    public void CallsTheServiceAndDownloadsThroughTheProxyWithItsCredentials() {
        using (var u = new Updater()) {
            // The host name in this URL is in the reserved .test domain and cannot resolve, so
            // requests succeed only if they go to the proxy, which is the same local service port.
            u.Config("Renvizo.Updater.UpdaterWS.UpdaterService", "http://updates.test:" + u.Port + "/UpdaterService.asmx");
            u.Registry("ProxyURL", "http://127.0.0.1:" + u.Port);
            u.Registry("ProxyUserName", "user");
            u.Registry("ProxyPassword", "secret");
            u.Served("a.txt", "new a");
            u.Service("--proxy-auth", "user:secret");
            u.Start();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
            // An absolute URL in the request line is the form a client sends to a proxy, and the
            // 200 shows the SOAP call was accepted.
            Assert.Contains("\"POST http://updates.test:" + u.Port + "/UpdaterService.asmx HTTP/1.1\" 200", u.Log);
            Assert.Contains("\"GET http://updates.test:" + u.Port + "/download/", u.Log);
        }
    }

    [Fact]
    public void UpdatesWithoutAProxyWhenDirect() {
        using (var u = new Updater()) {
            u.Registry("ProxyURL", "[Direct]");
            u.Served("a.txt", "new a");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
        }
    }
}

public class StartAndInstallTests {
    [Fact]
    public void WritesItsOwnNewExeBesideItself() {
        using (var u = new Updater()) {
            // The updater's own exe is in the listing, and the test expects the new copy written
            // beside it with a .new suffix.
            u.Served("Renvizo Updater.exe", "next updater");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("next updater", u.Read("Renvizo Updater.exe.new"));
            Assert.Equal(u.Inst, u.Launched());
        }
    }

    [Fact]
    public void InstallsTheStagingSetWhenStagingTxtIsInTheWorkingFolder() {
        using (var u = new Updater()) {
            // staging.txt goes in the working folder that Start sets, not in the install folder.
            File.WriteAllText(Path.Combine(u.Dir, "staging.txt"), "");
            u.Served("a.txt", "new a");
            u.Served("a.txt", "staged a", "staging");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("staged a", u.Read("a.txt"));
        }
    }

    [Fact]
    public void RegistersTheFilesTheServiceFlags() {
        using (var u = new Updater()) {
            u.Served("lib.dll", "MZ lib");
            u.Service("--register", "lib.dll");
            u.Start();
            u.Closes();
            // regsvr32 resolves to the script in the Stubs folder, which Start puts first on PATH,
            // and the expected log is exactly one line with the full installed path.
            Assert.Equal(Path.Combine(u.Inst, "lib.dll") + "\n", File.ReadAllText(Path.Combine(u.Dir, "home/regsvr32.log")));
            Assert.Equal(u.Inst, u.Launched());
        }
    }

    [Fact]
    public void WaitsForTheCallerToExit() {
        using (var u = new Updater())
        using (var caller = Process.Start("sleep", "60")) {
            u.Served("a.txt", "new a");
            u.Service();
            u.Start(caller.Id.ToString());
            Thread.Sleep(3000);
            // Three seconds in, the service log is still empty, so the updater has not yet
            // contacted the service.
            Assert.Equal("", u.Log);
            caller.Kill();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
        }
    }

    [Fact]
    public void ShowsTheUsageForAPidThatIsNotANumber() {
        using (var u = new Updater()) {
            u.Served("a.txt", "new a");
            u.Service();
            u.Start("abc");
            Updater.AnswerTheMessage();
            Thread.Sleep(2000);
            // After the message is dismissed the process is still expected to be running, with no
            // service request made and nothing installed.
            Assert.True(u.Running);
            Assert.Equal("", u.Log);
            Assert.Null(u.Read("a.txt"));
        }
    }
}

public class FailureTests {
    [Fact]
    public void ShowsTheFaultOfAnUnknownApplicationAndInstallsNothing() {
        using (var u = new Updater()) {
            u.Served("a.txt", "new a");
            u.Service();
            // A fresh random GUID as the application is unknown to the service.
            u.Start("0", Guid.NewGuid().ToString());
            // The service's fault text is expected to appear in a window; Window takes a regular
            // expression, so ^ anchors the match at the start.
            Updater.Until(() => Updater.Window("^Unknown application"), "the message in the window");
            Assert.True(u.Running);
            Assert.Null(u.Read("a.txt"));
            Assert.Null(u.Launched());
        }
    }

    // each file as it was: a.txt outdated, c.txt missing
    static void Unchanged(Updater u) {
        Assert.Equal("old a", u.Read("a.txt"));
        Assert.Null(u.Read("c.txt"));
        Assert.Empty(Directory.GetFiles(u.Inst, "*.bak"));
        Assert.Null(u.Launched());
    }

    static Updater Outdated() {
        var u = new Updater();
        u.Local("a.txt", "old a");
        u.Served("a.txt", "new a");
        u.Served("c.txt", "new c");
        return u;
    }

    [Fact]
    public void RestoresTheBackupsWhenAFlaggedFileCannotBeRegistered() {
        using (var u = Outdated()) {
            u.Served("lib.dll", "no module");
            u.Service("--register", "lib.dll");
            u.Start();
            Updater.AnswerTheMessage();
            u.Closes();
            Unchanged(u);
            Assert.Null(u.Read("lib.dll"));
        }
    }

    [Fact]
    public void RestoresTheBackupsWhenAnExtractedFileFailsVerification() {
        using (var u = Outdated()) {
            // --delay 2 keeps the downloads running long enough for the test to act while the
            // Downloading files window shows.
            u.Service("--delay", "2");
            u.Start();
            Updater.Until(() => Updater.Window("^Downloading files$"), "the downloads");
            // Changing c.txt after the listing was fetched makes the downloaded copy fail
            // verification.
            u.Served("c.txt", "changed on the service");
            Updater.AnswerTheMessage();
            u.Closes();
            Unchanged(u);
        }
    }

    [Fact]
    public void RestoresTheBackupsWhenAFileCannotBeWritten() {
        using (var u = Outdated()) {
            u.Served("sub/d.txt", "new d"); // into a folder that the install doesn't have
            u.Service();
            u.Start();
            Updater.AnswerTheMessage();
            u.Closes();
            Unchanged(u);
        }
    }

    [Fact]
    public void KeepsTheInstalledFilesWhenTheApplicationFailsToStart() {
        using (var u = Outdated()) {
            u.Service();
            // Pid 0, the known application GUID, and an executable name that doesn't exist; the
            // new files are expected to stay and the backups to be removed even though the launch
            // fails.
            u.Start("0", Updater.App, "Missing.exe");
            Updater.AnswerTheMessage();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
            Assert.Equal("new c", u.Read("c.txt"));
            Assert.Empty(Directory.GetFiles(u.Inst, "*.bak"));
        }
    }

    [Fact]
    public void CancelWhileRegisteringRestoresTheBackupsAndCloses() {
        using (var u = Outdated()) {
            u.Served("lib.dll", "MZ lib");
            u.Served("z.txt", "new z");
            // Slows regsvr32 by three seconds so that Escape lands while the Registering files
            // window is up.
            u.RegisterSeconds = "3";
            u.Service("--register", "lib.dll");
            u.Start();
            Updater.Until(() => Updater.Window("^Registering files$"), "the registration");
            Updater.Key("Escape");
            u.Closes();
            Unchanged(u);
            Assert.Null(u.Read("z.txt"));
        }
    }

    [Fact]
    public void CancelClosesWhenTheDownloadThenFails() {
        using (var u = Outdated()) {
            u.Service("--delay", "2");
            u.Start();
            Updater.Until(() => Updater.Window("^Downloading files$"), "the downloads");
            Updater.Key("Escape");
            // Killing the service makes the download in progress fail after the cancel.
            u.StopService();
            Updater.AnswerTheMessage();
            u.Closes();
            Unchanged(u);
        }
    }

    [Fact]
    public void CancelWithEscapeStopsBeforeTheBackupsAndCloses() {
        using (var u = Outdated()) {
            u.Service("--delay", "2");
            u.Start();
            Updater.Until(() => Updater.Window("^Downloading files$"), "the downloads");
            Updater.Key("Escape");
            u.Closes();
            Unchanged(u);
        }
    }
}
