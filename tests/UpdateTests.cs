using System;
using System.IO;
using Xunit;

public class UpdateTests {
    [Fact]
    public void InstallsOutdatedAndMissingFilesThenLaunchesTheApplication() {
        using (var u = new Updater()) {
            u.Local("a.txt", "old a");
            u.Local("b.txt", "same b");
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
            u.Registry("InstallPath", app + "\"; ");
            u.Served("a.txt", "new a");
            u.Service();
            u.Start();
            u.Closes();
            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Null(u.Read("a.txt"));
            Assert.Equal(app, u.Launched(app));
        }
    }

    [Fact]
    public void CallsTheServiceAndDownloadsThroughTheProxyWithItsCredentials() {
        using (var u = new Updater()) {
            u.Config("Renvizo.Updater.UpdaterWS.UpdaterService", "http://updates.test:" + u.Port + "/UpdaterService.asmx");
            u.Registry("ProxyURL", "http://127.0.0.1:" + u.Port);
            u.Registry("ProxyUserName", "user");
            u.Registry("ProxyPassword", "secret");
            u.Served("a.txt", "new a");
            u.Service("--proxy-auth", "user:secret");
            u.Start();
            u.Closes();
            Assert.Equal("new a", u.Read("a.txt"));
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
