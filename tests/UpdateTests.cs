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
