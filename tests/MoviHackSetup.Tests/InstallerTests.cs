using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/* インストーラーを mono のプロセスとして、一時フォルダを HOME にして動かす */
public class InstallerTests
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Built = Path.Combine(Dir, "installer", "MoviHackSetup.exe");
    static readonly string Plain = Path.Combine(Dir, "MoviHackSetup.exe");

    internal static string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "movihack-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    static string Dest(string home)
    {
        return Path.Combine(home, ".local", "share", "Programs\\MoviHack");
    }

    static string State(string home)
    {
        return Path.Combine(home, ".local", "share", "MoviHack");
    }

    static string Version(string home)
    {
        return File.ReadAllText(Path.Combine(Dest(home), "current.txt")).Trim();
    }

    static Process Start(string exe, string home, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(psi);
    }

    static int Run(string exe, string home, string args)
    {
        using(Process p = Start(exe, home, args))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /* ビルドと同じ形: [exe] + [ZIP] + [ZIP の長さ] + [目印] */
    static string Pack(string dir, byte[] zip)
    {
        string path = Path.Combine(dir, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
        using(FileStream o = File.Create(path))
        {
            byte[] exe = File.ReadAllBytes(Plain);
            o.Write(exe, 0, exe.Length);
            o.Write(zip, 0, zip.Length);
            o.Write(BitConverter.GetBytes((long)zip.Length), 0, 8);
            byte[] mark = Encoding.ASCII.GetBytes("MOVIHACK-PAYLOAD-v2");
            o.Write(mark, 0, mark.Length);
        }
        return path;
    }

    /* version が null なら current.txt を入れない */
    static string Installer(string dir, string version)
    {
        using(MemoryStream ms = new MemoryStream())
        {
            using(ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                if(version != null)
                    using(StreamWriter w = new StreamWriter(zip.CreateEntry("current.txt").Open()))
                        w.Write(version + "\n");
                using(StreamWriter w = new StreamWriter(zip.CreateEntry("launcher/launcher.py").Open()))
                    w.Write("# " + version + "\n");
            }
            return Pack(dir, ms.ToArray());
        }
    }

    [Fact]
    public void CheckFindsPayloadOnlyInBuiltInstaller()
    {
        string home = NewDir();
        Assert.Equal(0, Run(Built, home, "/check"));
        Assert.Equal(10, Run(Plain, home, "/check"));
    }

    [Fact]
    public void CheckReportsBrokenPayloadsAndReadsSignedExe()
    {
        string home = NewDir();
        Assert.Equal(11, Run(Installer(home, null), home, "/check"));
        Assert.Equal(13, Run(Pack(home, Encoding.ASCII.GetBytes("これは ZIP ではありません")), home, "/check"));
        /* 署名: Security ディレクトリの項目が、目印の後ろ (0 の余白 3 バイトの先) の証明書を指す */
        byte[] exe = File.ReadAllBytes(Built);
        int pe = BitConverter.ToInt32(exe, 60);
        int entry = pe + 24 + (BitConverter.ToUInt16(exe, pe + 24) == 0x20b ? 144 : 128);
        byte[] cert = Encoding.ASCII.GetBytes("CERTIFICATE-TABLE");
        Array.Copy(BitConverter.GetBytes(exe.Length + 3), 0, exe, entry, 4);
        Array.Copy(BitConverter.GetBytes(cert.Length), 0, exe, entry + 4, 4);
        string signed = Path.Combine(home, "signed.exe");
        using(FileStream o = File.Create(signed))
        {
            o.Write(exe, 0, exe.Length);
            o.Write(new byte[3], 0, 3);
            o.Write(cert, 0, cert.Length);
        }
        Assert.Equal(0, Run(signed, home, "/check"));
    }

    [Fact]
    public void QuietInstallUnpacksRegistersAndLeavesPlainCopy()
    {
        string home = NewDir();
        Assert.Equal(0, Run(Built, home, "/quiet"));
        string dest = Dest(home);
        Assert.True(File.Exists(Path.Combine(dest, "launcher\\launcher.py")));
        Assert.Equal(10, Run(Path.Combine(dest, "MoviHackSetup.exe"), home, "/check"));
        string values = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "movihack", "values.xml"));
        Assert.Matches("name=\"DisplayVersion\"\\s+type=\"string\">" + Regex.Escape(Version(home)) + "<", values);
    }

    /* 画面あり: 確認、ショートカットの失敗 (Windows だけ)、完了画面、起動の失敗 (Windows だけ) に Enter で答える */
    [Fact]
    public void InstallWithWindowsConfirmsInstallsAndStartsApp()
    {
        string home = NewDir();
        using(Process p = Start(Built, home, ""))
        {
            for(int i = 0; i < 30 && !p.WaitForExit(1000); i++)
                Process.Start("xdotool", "key Return").WaitForExit();
            if(!p.HasExited) p.Kill();
            Assert.Equal(0, p.ExitCode);
        }
        Assert.True(File.Exists(Path.Combine(Dest(home), "launcher\\launcher.py")));
        Assert.Contains("起動できませんでした", File.ReadAllText(Path.Combine(State(home), "logs", "setup.log")));
    }

    [Fact]
    public void UpdateKeepsModelsAndQuietDowngradeIsRefused()
    {
        string home = NewDir();
        Assert.Equal(0, Run(Installer(home, "1.0.0"), home, "/quiet"));
        string model = Path.Combine(Dest(home), "models", "whisper", "model.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(model));
        File.WriteAllText(model, "model");
        Assert.Equal(0, Run(Installer(home, "2.0.0"), home, "/quiet"));
        Assert.Equal("2.0.0", Version(home));
        Assert.True(File.Exists(model));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(Dest(home)), "Programs\\MoviHack.old*"));
        Assert.Equal(2, Run(Installer(home, "1.5.0"), home, "/quiet"));
        Assert.Equal("2.0.0", Version(home));
    }

    /* アプリの代わり: POST /api/app/quit に status で答え、ポートを閉じる */
    static Thread App(string home, int status)
    {
        TcpListener app = new TcpListener(IPAddress.Loopback, 0);
        app.Start();
        File.WriteAllText(Path.Combine(State(home), "port.txt"), ((IPEndPoint)app.LocalEndpoint).Port + "\n");
        Thread t = new Thread(() =>
        {
            using(TcpClient c = app.AcceptTcpClient())
            using(StreamReader r = new StreamReader(c.GetStream()))
            {
                string request = r.ReadLine(), line;
                while(!string.IsNullOrEmpty(line = r.ReadLine())) { }
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + (request.StartsWith("POST /api/app/quit ") ? status : 404) + " X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                c.GetStream().Write(answer, 0, answer.Length);
                /* 先に閉じるのはインストーラー側 (Mono は TIME_WAIT の接続も待ち受けと数えるため) */
                c.ReceiveTimeout = 5000;
                r.Read();
            }
            app.Stop();
        });
        t.Start();
        return t;
    }

    [Fact]
    public void InstallAsksRunningAppToQuit()
    {
        string home = NewDir();
        Assert.Equal(0, Run(Installer(home, "1.0.0"), home, "/quiet"));
        string update = Installer(home, "2.0.0");
        Thread busy = App(home, 409);
        Assert.Equal(4, Run(update, home, "/quiet"));
        Assert.True(busy.Join(5000));
        Assert.Equal("1.0.0", Version(home));
        Thread quits = App(home, 200);
        Assert.Equal(0, Run(update, home, "/quiet"));
        Assert.True(quits.Join(5000));
        Assert.Equal("2.0.0", Version(home));
    }

    [Fact]
    public void QuietUninstallRemovesAppButKeepsLogsAndWork()
    {
        string home = NewDir();
        Assert.Equal(0, Run(Built, home, "/quiet"));
        string work = Directory.CreateDirectory(Path.Combine(home, "MoviHack")).FullName;
        File.WriteAllText(Path.Combine(State(home), "state.json"), "{}");
        Directory.CreateDirectory(Path.Combine(State(home), "cache"));
        string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "movihack");
        Assert.True(Directory.Exists(key));
        Assert.Equal(0, Run(Path.Combine(Dest(home), "MoviHackSetup.exe"), home, "/uninstall /quiet"));
        Assert.False(Directory.Exists(Dest(home)));
        Assert.False(Directory.Exists(key));
        Assert.Equal(new[]{ Path.Combine(State(home), "logs") }, Directory.GetFileSystemEntries(State(home)));
        Assert.True(Directory.Exists(work));
    }

    [Fact]
    public void QuietRunWithoutPayloadDeclinesUninstall()
    {
        string home = NewDir();
        Assert.Equal(2, Run(Plain, home, "/quiet"));
    }

    [Fact]
    public void LogMovesAsidePastFiveMegabytes()
    {
        string home = NewDir();
        string log = Path.Combine(Directory.CreateDirectory(Path.Combine(State(home), "logs")).FullName, "setup.log");
        File.WriteAllBytes(log, new byte[5242881]);
        Run(Plain, home, "/quiet");
        Assert.Equal(5242881, new FileInfo(log + ".1").Length);
        Assert.Contains("開始 /quiet", File.ReadAllText(log));
    }
}
