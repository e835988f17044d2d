using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/* Setup の内部をテストの中で直接呼ぶ (差し替え口は静的なので、このクラスの中で順に走らせる) */
public class SetupTests
{
    const string Root = "/home/user/.local/share/Programs\\MoviHack";

    static void Version(string dir, string version, bool launcher)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "current.txt"), version + "\n");
        if(launcher) File.WriteAllText(Path.Combine(dir, "launcher\\launcher.py"), "");
    }

    [Fact]
    public void FinishAfterRebootSwapsInGivesWayToNewerAndGivesUpOnBrokenCopy()
    {
        string dir = InstallerTests.NewDir();
        string dest = Path.Combine(dir, "Programs\\MoviHack");
        string dnew = dest + ".new";
        Setup.quiet = true;
        Setup.StateDirOverride = Path.Combine(dir, "state");
        Setup.Lister = () => new List<Setup.ProcInfo>();
        List<string> runOnce = new List<string>();
        Setup.RegisterRunOnce = cmd => runOnce.Add(cmd);
        Setup.UnregisterRunOnce = () => runOnce.Clear();
        List<string> registered = new List<string>();
        Setup.AfterSwap = d => registered.Add(d);
        string finisher = Path.Combine(dir, "state", "setup_finish", "MoviHackSetup.exe");

        Version(dest, "1.0.0", true);
        Version(dnew, "2.0.0", true);
        File.WriteAllText(Path.Combine(dnew, "MoviHackSetup.exe"), "setup");
        Assert.True(Setup.SchedulePendingFinish(dnew, "2.0.0", 1));
        Assert.Equal(new[]{ "\"" + finisher + "\" /finish" }, runOnce);
        Assert.True(File.Exists(finisher));
        Assert.Equal(0, Setup.FinishPending(dest));
        Assert.Equal("2.0.0\n", File.ReadAllText(Path.Combine(dest, "current.txt")));
        Assert.False(File.Exists(Path.Combine(dest, Setup.PENDING_FILE)));
        Assert.Equal(new[]{ dest }, registered);
        Setup.ClearPendingFinish();
        Assert.Empty(runOnce);
        Assert.False(File.Exists(finisher));

        Version(dnew, "1.5.0", true);
        File.WriteAllText(Path.Combine(dnew, Setup.PENDING_FILE), "1.5.0\n1\n");
        Assert.Equal(2, Setup.FinishPending(dest));
        Assert.False(Directory.Exists(dnew));
        Version(dnew, "3.0.0", false);
        File.WriteAllText(Path.Combine(dnew, Setup.PENDING_FILE), "3.0.0\n1\n");
        Assert.Equal(1, Setup.FinishPending(dest));
        Assert.False(Directory.Exists(dnew));
        Assert.Equal(2, Setup.FinishPending(dest));
        Assert.Equal("2.0.0\n", File.ReadAllText(Path.Combine(dest, "current.txt")));
    }

    [Fact]
    public void QuietCloseLeftoversKillsAppAndLeavesOtherApps()
    {
        Setup.ProcInfo app = new Setup.ProcInfo{ Pid = 1001, Name = "python.exe", Image = Root + "\\runtime\\python\\python.exe" };
        Setup.ProcInfo other = new Setup.ProcInfo{ Pid = 1002, Name = "cmd.exe", Image = "/usr/bin/cmd.exe", Cwd = Root };
        Setup.quiet = true;
        Setup.WaitRounds = 1;
        Setup.Lister = () => new List<Setup.ProcInfo>{ app, other };
        List<Setup.ProcInfo> killed = new List<Setup.ProcInfo>();
        Setup.Killer = p => killed.Add(p);
        Setup.CloseLeftovers(new List<string>{ Root }, true);
        Assert.Equal(new[]{ app }, killed);
    }

    [Fact]
    public void ClassifyKillsAppProcessesAndAsksForOtherApps()
    {
        List<string> roots = new List<string>{ Root };
        Func<string, string, string, string, Setup.ProcAction> classify = (name, image, cmd, cwd) =>
            Setup.Classify(roots, new Setup.ProcInfo{ Pid = 500, Name = name, Image = image, CmdLine = cmd, Cwd = cwd }, 42);
        Assert.Equal(Setup.ProcAction.Kill, classify("node.exe", Root + "\\runtime\\node.exe", "", ""));
        Assert.Equal(Setup.ProcAction.Kill, classify("python.exe", "/usr/bin/python.exe", "python.exe \"" + Root + "\\launcher\\launcher.py\"", ""));
        Assert.Equal(Setup.ProcAction.Kill, classify("ffmpeg.exe", "/usr/bin/ffmpeg.exe", "", Root + "\\work"));
        Assert.Equal(Setup.ProcAction.Ignore, classify("python.exe", "/usr/bin/python.exe", "python.exe /srv/other.py", "/srv"));
        Assert.Equal(Setup.ProcAction.AskUser, classify("cmd.exe", "/usr/bin/cmd.exe", "", Root));
        Assert.Equal(Setup.ProcAction.AskUser, classify("msedge.exe", "/usr/bin/msedge.exe", "msedge.exe --app=http://127.0.0.1:8000/ --user-data-dir=" + Root + "\\edge", ""));
        Assert.Equal(Setup.ProcAction.Ignore, classify("msedge.exe", "/usr/bin/msedge.exe", "msedge.exe --user-data-dir=" + Root + "\\edge", ""));
        Assert.Equal(Setup.ProcAction.Ignore, classify("MoviHackSetup.exe", Root + "\\MoviHackSetup.exe", "", ""));
        Assert.Equal(Setup.ProcAction.Ignore, Setup.Classify(roots, new Setup.ProcInfo{ Pid = 42, Name = "node.exe", Image = Root + "\\node.exe" }, 42));
        Assert.Equal(Setup.ProcAction.Ignore, Setup.Classify(new List<string>{ "/home" }, new Setup.ProcInfo{ Pid = 500, Name = "node.exe", Image = "/home/node.exe" }, 42));
    }

    [Fact]
    public void MentionsNeedsTheWholeFolderName()
    {
        Assert.True(Setup.Mentions("python \"" + Root.ToUpperInvariant() + "\"", Root));
        Assert.True(Setup.Mentions("python " + Root + "\\launcher.py", Root));
        Assert.True(Setup.Mentions("python " + Root, Root));
        Assert.True(Setup.Mentions("python /home/user/.local/share/Programs/MoviHack/launcher.py", Root));
        Assert.True(Setup.Mentions("{\"dir\": \"/home/user/.local/share/Programs\\\\MoviHack\"}", Root));
        Assert.False(Setup.Mentions("python " + Root + "2\\launcher.py", Root));
    }

    [Fact]
    public void OldCopiesAreNamedInTurnAndCleanedAway()
    {
        string dest = Path.Combine(InstallerTests.NewDir(), "MoviHack");
        Directory.CreateDirectory(dest);
        Assert.Equal(dest + ".old", Setup.FreeOldName(dest));
        Directory.CreateDirectory(dest + ".old");
        Directory.CreateDirectory(dest + ".old-2");
        Directory.CreateDirectory(dest + ".older");
        Assert.Equal(dest + ".old-3", Setup.FreeOldName(dest));
        List<string> roots = Setup.Roots(dest);
        foreach(string root in new[]{ dest, dest + ".new", dest + ".old", dest + ".old-2", dest + ".older" })
            Assert.Contains(root, roots);
        Setup.CleanOldCopies(dest);
        Assert.False(Directory.Exists(dest + ".old"));
        Assert.False(Directory.Exists(dest + ".old-2"));
        Assert.True(Directory.Exists(dest + ".older"));
        Assert.True(Directory.Exists(dest));
    }
}
