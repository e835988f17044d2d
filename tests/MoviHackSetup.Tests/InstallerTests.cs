using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallerTests
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    internal static int Run(string exe, string home, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using(Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void CheckFindsPayloadOnlyInBuiltInstaller()
    {
        string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Assert.Equal(0, Run(Path.Combine(Dir, "installer", "MoviHackSetup.exe"), home, "/check"));
        Assert.Equal(10, Run(Path.Combine(Dir, "MoviHackSetup.exe"), home, "/check"));
    }
}
