/*
 * Installs, finishes or uninstalls a per-user app from one executable that carries a ZIP payload
 * after its own code, followed by the payload length and a marker string. Main takes a named
 * mutex, picks a mode from the command-line switches, and turns AbortSetup and SetupError into
 * exit codes and messages. Installing unpacks the ZIP into a .new folder beside the destination,
 * stops running copies and processes that use the install folders, then swaps folders through an
 * .old name. If files stay locked, the .new folder is kept with a marker and a RunOnce /finish run
 * of a copied setup exe completes the swap at the next sign-in. The assignable static delegates
 * and counters near the end are the paths through which process scanning, killing, window closing
 * and registration are reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/* Movi×Hack のインストーラー (exe 1 個で完結)。
 * 構成: [このコード] + [ZIP] + [ZIP の長さ (8 バイト)] + [目印 MARK]。
 * 署名されている exe では、署名の前の余白を飛ばしてから目印を探す。
 * 使用中で入れ替えられないときは .new を残し、次のサインイン (RunOnce の /finish) で仕上げる。
 */
static class Setup
{
    /// <summary>
    /// Compared as ASCII against the bytes just before the trailer end, so a payload built with a
    /// different marker string is not found at all.
    /// </summary>
    const string MARK = "MOVIHACK-PAYLOAD-v2";
    const string TITLE = "Movi×Hack";
    const string APPNAME = "Movi×Hack（ムビ×ハック）";
    const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MoviHack";
    /// <summary>
    /// 2147483648 bytes, i.e. 2 GiB; DoInstall adds it to the space it asks for only when no model
    /// file exists yet at the destination.
    /// </summary>
    const long AI_DATA = 2147483648;
    const string HINT_CORP = "\n\n会社の PC では、セキュリティソフトや管理者の設定で止められることがあります。そのときは、情報システムの担当の方に「%LOCALAPPDATA%\\Programs\\MoviHack へのインストール」を許可してもらってください。";
    /// <summary>
    /// Exit code for a swap deferred to the next sign-in; DoInstall, FinishPending and Finish pass
    /// it through unchanged, and Install and Finish show a message for it.
    /// </summary>
    internal const int PENDING_REBOOT = 3010;
    /// <summary>
    /// Marker file written inside the .new folder: line one holds the prepared version, line two
    /// the attempt count. FinishPending does nothing without it.
    /// </summary>
    internal const string PENDING_FILE = "pending_install.txt";
    internal const string RUNONCE_KEY = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    internal const string RUNONCE_NAME = "MoviHackFinishInstall";
    /// <summary>
    /// The install itself schedules attempt 1, and FinishPending gives up once a swap fails on
    /// attempt 3 or later, so at most three sign-in runs try the swap.
    /// </summary>
    internal const int MAX_FINISH_ATTEMPTS = 3;

    /// true ならサイレント (ログだけ)。確認には呼び出し側が決めた答えを使う。
    internal static bool quiet;
    /// <summary>
    /// Status does nothing while this is null, and Ask then shows message boxes that have no owner
    /// window.
    /// </summary>
    static ProgressForm ui;                /* 進捗窓。RunWithProgress の間だけ存在する */
    /// <summary>
    /// Null until the first Log call sets it; ShowError prints it, so the message shows an empty
    /// path if logging never got that far.
    /// </summary>
    internal static string logPath;
    /// <summary>
    /// Held for the life of the process; Uninstall releases it before starting its temp copy so
    /// that the child, which waits for it in Main, can take it.
    /// </summary>
    static Mutex mutex;
    /* exe の中の ZIP の位置と長さ (FindPayload が決める) */
    static long payloadStart, payloadLen;

    /// <summary>
    /// The native imports below let the code read another process's image path, command line and
    /// working folder, and find and close top-level windows.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// Returns an NTSTATUS; callers treat only zero as success.
    /// </summary>
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(IntPtr h, int cls, IntPtr info, int len, out int retLen);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr read);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")]
    static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    static string LocalAppData
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }
    /// <summary>
    /// The .new and .old* siblings used by Roots, FreeOldName and CleanOldCopies are all derived
    /// from this path.
    /// </summary>
    static string Dest
    {
        get { return Path.Combine(LocalAppData, "Programs\\MoviHack"); }
    }
    /// <summary>
    /// Logs, port.txt and the setup_finish folder live here, apart from Dest, so swapping the Dest
    /// folders never touches them; StateDirOverride replaces the path when set.
    /// </summary>
    static string StateDir
    {
        get { return StateDirOverride ?? Path.Combine(LocalAppData, "MoviHack"); }
    }
    /// <summary>
    /// Start-menu and desktop shortcut paths; RegisterApp creates both and Uninstall deletes both.
    /// </summary>
    static string[] Shortcuts
    {
        get
        {
            return new string[]{
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Movi×Hack.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Movi×Hack.lnk")
            };
        }
    }

    /// <summary>
    /// Appends one timestamped UTF-8 line. On the first call it resolves the log path and, if
    /// setup.log is over 5 MiB (5242880 bytes), renames it to setup.log.1 after deleting any
    /// earlier .1 file. Every error is swallowed, so logging can never stop setup.
    /// </summary>
    static void Log(string msg)
    {
        try
        {
            if(logPath == null)
            {
                string dir = Path.Combine(StateDir, "logs");
                Directory.CreateDirectory(dir);
                logPath = Path.Combine(dir, "setup.log");
                if(File.Exists(logPath) && new FileInfo(logPath).Length > 5242880)
                {
                    string prev = logPath + ".1";
                    if(File.Exists(prev)) File.Delete(prev);
                    File.Move(logPath, prev);
                }
            }
            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Logs the question with newlines flattened, then returns quietAnswer in quiet mode without
    /// showing anything. Otherwise it shows a message box, owned by the progress window while that
    /// window is visible.
    /// </summary>
    static DialogResult Ask(string text, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def, DialogResult quietAnswer)
    {
        Log("確認: " + text.Replace("\n", " ") + (quiet ? " → (自動) " + quietAnswer : ""));
        if(quiet) return quietAnswer;
        Func<DialogResult> show = () => ui == null || !ui.Visible
            ? MessageBox.Show(text, TITLE, buttons, icon, def)
            : MessageBox.Show(ui, text, TITLE, buttons, icon, def);
        // DoInstall and the other work methods run on RunWithProgress's worker thread, so the box
        // is shown on the window's UI thread through Invoke, which waits for the answer.
        if(ui != null && ui.IsHandleCreated && ui.InvokeRequired)
            return (DialogResult)ui.Invoke(show);
        return show();
    }

    /// <summary>
    /// OK-only notice; in quiet mode it is only logged.
    /// </summary>
    static void Info(string text)
    {
        Ask(text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, DialogResult.OK);
    }

    /// <summary>
    /// Logs the code, message and inner exception, then shows the message with its code and the log
    /// path; install only picks the heading.
    /// </summary>
    static void ShowError(SetupError e, bool install)
    {
        string head = install ? "インストールできませんでした。" : "アンインストールできませんでした。";
        Log("エラー " + e.Code + ": " + e.Message + (e.InnerException != null ? " / " + e.InnerException : ""));
        Ask(head + "\n\n" + e.Message + "\n\n（コード " + e.Code + "）\n記録: " + (logPath ?? ""),
            MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, DialogResult.OK);
    }

    /* ratio < 0 は「進捗の値を変えない」 */
    static void Status(string text, double ratio)
    {
        // Posted with BeginInvoke so the worker thread never waits on the UI. The ratio is scaled
        // by 1000 and clamped to 0..1000, e.g. 0.4567 becomes 456. Errors, such as a window that
        // is already closing, are ignored.
        if(ui == null) return;
        try
        {
            ui.BeginInvoke((MethodInvoker)delegate
            {
                ui.StatusLabel.Text = text;
                if(ratio >= 0)
                    ui.Bar.Value = Math.Max(0, Math.Min(1000, (int)(ratio * 1000)));
            });
        }
        catch { }
    }

    /// <summary>
    /// Exit codes from here: the /check result, 3 when another setup holds the mutex, the mode's
    /// own result, an AbortSetup's code, and 1 for any SetupError or other exception.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        List<string> list = new List<string>(args);
        // /check runs before the mutex and UI setup, so a payload can be verified even while
        // another setup is running.
        if(list.Contains("/check")) return CheckPayload(Application.ExecutablePath);
        quiet = list.Contains("/quiet") || list.Contains("/Q") || list.Contains("/q");
        bool uninstall = list.Contains("/uninstall");
        bool child = list.Contains("/child");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // Asks for initial ownership; when created comes back false another process made the mutex
        // first, and this process does not own it.
        mutex = new Mutex(true, "Global\\MoviHackSetup", out created);
        if(!created)
        {
            bool got = false;
            // A /child run is started by a parent that has just released the mutex, so it waits up
            // to 20 s for it. An abandoned mutex means the last owner exited without releasing it,
            // and it is taken as acquired.
            if(child)
            {
                try { got = mutex.WaitOne(20000); }
                catch(AbandonedMutexException) { got = true; }
            }
            if(!got)
            {
                if(!quiet)
                    MessageBox.Show("インストールはすでに実行中です。\n終わるまでお待ちください。", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return 3;
            }
        }
        try
        {
            Log("===== 開始 " + string.Join(" ", args) + " (" + Application.ExecutablePath + ")");
            if(uninstall) return Uninstall(list);
            if(list.Contains("/finish")) return Finish(list);
            return Install();
        }
        catch(AbortSetup ex)
        {
            Log("中止 " + ex.ExitCode);
            return ex.ExitCode;
        }
        catch(SetupError ex)
        {
            ShowError(ex, !uninstall);
            return 1;
        }
        catch(Exception ex)
        {
            ShowError(new SetupError(uninstall ? "U-99" : "S-99", "思わぬ問題が起きました: " + ex.Message + HINT_CORP, ex), !uninstall);
            return 1;
        }
        finally
        {
            // Releasing a mutex this thread does not own throws, and that is ignored here;
            // Uninstall may already have released it before starting its child.
            try { mutex.ReleaseMutex(); } catch { }
        }
    }

    /* PE の Security ディレクトリ (署名) の項目の位置。PE でなければ -1 */
    static long SecurityDirEntryPos(Stream fs)
    {
        // Reads e_lfanew at offset 60, checks the PE signature there, and skips the 24 bytes of
        // signature and file header to the optional header. It then adds 144 for PE32+ (magic
        // 0x20b) or 128 otherwise, which is where the 8-byte certificate-table entry (offset,
        // size) sits. The reader is not disposed, so the caller's stream stays open.
        BinaryReader r = new BinaryReader(fs);
        if(fs.Length < 64) return -1;
        fs.Position = 60;
        int pe = r.ReadInt32();
        if(pe <= 0 || pe + 24 + 2 > fs.Length) return -1;
        fs.Position = pe;
        if(r.ReadUInt32() != 0x4550) return -1;
        long opt = pe + 24;
        fs.Position = opt;
        ushort magic = r.ReadUInt16();
        long entry = opt + (magic == 0x20b ? 144 : 128);
        if(entry + 8 > fs.Length) return -1;
        return entry;
    }

    /* 目印の終わりの位置。署名があれば署名の前 (揃えのための 0 を最大 7 バイト飛ばす) */
    static long PayloadTrailerEnd(Stream fs)
    {
        // With no PE header, or an empty or out-of-range certificate entry, the trailer ends at
        // the end of the file.
        long end = fs.Length;
        long pos = SecurityDirEntryPos(fs);
        if(pos < 0) return end;
        BinaryReader r = new BinaryReader(fs);
        fs.Position = pos;
        uint certPos = r.ReadUInt32();
        uint certLen = r.ReadUInt32();
        if(certPos == 0 || certLen == 0 || certPos > fs.Length) return end;
        // Otherwise the trailer ends where the certificate table starts, minus up to 7 zero
        // padding bytes. E.g. a table at 0x1008 with zeros at 0x1005..0x1007 gives 0x1005. The
        // marker's last character is non-zero, so the scan stops there.
        end = certPos;
        for(int i = 0; i < 7 && end > 0; i++, end--)
        {
            fs.Position = end - 1;
            if(fs.ReadByte() != 0) break;
        }
        return end;
    }

    /// <summary>
    /// Layout is [code][ZIP][8-byte little-endian length][marker], ending at the trailer end. For
    /// example, trailer end 1000, a 19-byte marker and length 500 give payloadStart 1000-19-8-500 =
    /// 473. It requires a positive start and length, and it must succeed before OpenPayload, which
    /// uses the two fields.
    /// </summary>
    static bool FindPayload(string self)
    {
        using(FileStream fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] mark = Encoding.ASCII.GetBytes(MARK);
            long end = PayloadTrailerEnd(fs);
            if(end < mark.Length + 8) return false;
            fs.Seek(end - (mark.Length + 8), SeekOrigin.Begin);
            BinaryReader r = new BinaryReader(fs);
            long len = r.ReadInt64();
            string found = Encoding.ASCII.GetString(r.ReadBytes(mark.Length));
            if(found != MARK) return false;
            payloadLen = len;
            payloadStart = end - mark.Length - 8 - len;
            return payloadStart > 0 && len > 0;
        }
    }

    /// <summary>
    /// /check exit codes: 10 no marker, 11 current.txt missing or empty, 12 an entry whose
    /// decompressed byte count differs from its declared length, 13 any exception while opening or
    /// reading (including S-01 from OpenPayload), and 0 otherwise.
    /// </summary>
    static int CheckPayload(string self)
    {
        if(!FindPayload(self)) return 10;
        try
        {
            using(ZipArchive zip = OpenPayload(self))
            {
                if(ReadEntryText(zip, "current.txt") == "") return 11;
                byte[] buf = new byte[1048576];
                foreach(ZipArchiveEntry entry in zip.Entries)
                {
                    // Names ending in a slash are folder entries with no data; DoInstall skips
                    // them the same way.
                    if(entry.FullName.EndsWith("/")) continue;
                    long total = 0;
                    int n;
                    using(Stream s = entry.Open())
                        while((n = s.Read(buf, 0, buf.Length)) > 0) total += n;
                    if(total != entry.Length) return 12;
                }
            }
            return 0;
        }
        catch
        {
            return 13;
        }
    }

    /// <summary>
    /// Opens the payload byte range of the exe read-only through a SubStream over a 64 KiB-buffered
    /// FileStream. The stream is disposed here only when the ZIP cannot be opened, and that case is
    /// reported as S-01.
    /// </summary>
    static ZipArchive OpenPayload(string self)
    {
        FileStream fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try
        {
            return new ZipArchive(new SubStream(fs, payloadStart, payloadLen), ZipArchiveMode.Read);
        }
        catch(Exception ex)
        {
            fs.Dispose();
            throw new SetupError("S-01", "インストーラーが壊れています。ダウンロードし直してください。", ex);
        }
    }

    /// <summary>
    /// A missing entry gives "", and callers treat that as an unknown version; content is read as
    /// UTF-8 and trimmed.
    /// </summary>
    static string ReadEntryText(ZipArchive zip, string name)
    {
        ZipArchiveEntry entry = zip.GetEntry(name);
        if(entry == null) return "";
        using(StreamReader r = new StreamReader(entry.Open(), Encoding.UTF8))
            return r.ReadToEnd().Trim();
    }

    /// <summary>
    /// Uses System.Version order when both strings parse, so 1.10 is above 1.9. Otherwise it falls
    /// back to ordinal string order, where "1.10" sorts before "1.9".
    /// </summary>
    static int CompareVersion(string a, string b)
    {
        Version va, vb;
        if(Version.TryParse(a, out va) && Version.TryParse(b, out vb)) return va.CompareTo(vb);
        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Port the running app left in port.txt; 0 when the file is missing, unreadable or not in
    /// 1..65535.
    /// </summary>
    static int SavedPort()
    {
        try
        {
            int port;
            if(int.TryParse(File.ReadAllText(Path.Combine(StateDir, "port.txt")).Trim(), out port) && port > 0 && port < 65536)
                return port;
        }
        catch { }
        return 0;
    }

    static bool Alive(int port)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            req.Proxy = null;
            req.Timeout = 2000;
            using(HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                return res.StatusCode == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for a TCP listener on the port bound to loopback or the any-address. If the listener
    /// table cannot be read it answers true, so QuitRunningApp still sends its quit request.
    /// </summary>
    static bool Listening(int port)
    {
        try
        {
            foreach(IPEndPoint ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if(ep.Port == port && (IPAddress.IsLoopback(ep.Address) || ep.Address.Equals(IPAddress.Any)))
                    return true;
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Full image path of a process, or null when it cannot be opened or queried; KillVerified
    /// compares it with the path seen at scan time.
    /// </summary>
    static string ImagePath(int pid)
    {
        IntPtr h = OpenProcess(4096, false, pid);
        if(h == IntPtr.Zero) return null;
        try
        {
            StringBuilder sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>
    /// Every path comparison uses this form. It trims spaces and quotes, drops a \\?\ prefix, makes
    /// the path absolute, strips trailing slashes and lowercases. E.g. "\"C:\Apps\Tool\\"" becomes
    /// c:\apps\tool. Null, empty or unparsable input gives "", which Under and Mentions treat as no
    /// match.
    /// </summary>
    internal static string NormPath(string p)
    {
        if(string.IsNullOrEmpty(p)) return "";
        p = p.Trim().Trim('"');
        if(p.StartsWith("\\\\?\\")) p = p.Substring(4);
        if(p == "") return "";
        try { p = Path.GetFullPath(p); }
        catch { return ""; }
        return p.TrimEnd('\\', '/').ToLowerInvariant();
    }

    /* ドライブ直下など浅すぎる場所は対象にしない */
    internal static bool SafeRoot(string root)
    {
        // A root counts only if its normalized form is longer than 3 characters and has at least
        // three segments: c:\apps (two segments) is rejected and c:\apps\tool passes. This keeps a
        // shallow root from matching every process on a drive.
        string n = NormPath(root);
        if(n.Length <= 3) return false;
        return n.Split(new char[]{ '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 3;
    }

    internal static bool Under(string path, string root)
    {
        string p = NormPath(path);
        string r = NormPath(root);
        if(p == "" || r == "") return false;
        // The added backslash stops c:\apps\tool2 from counting as inside root c:\apps\tool.
        return p == r || p.StartsWith(r + "\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks in the lowercased command line for the root written with backslashes, forward slashes
    /// or doubled backslashes. A hit counts only at the end of the string or before a slash, quote,
    /// apostrophe, space or semicolon. So for root c:\apps\tool, "x c:\apps\tool\a.py" matches but
    /// "c:\apps\tool2\a.py" does not; every occurrence of each form is tried.
    /// </summary>
    internal static bool Mentions(string cmd, string root)
    {
        if(string.IsNullOrEmpty(cmd)) return false;
        string r = NormPath(root);
        if(r == "") return false;
        string lower = cmd.ToLowerInvariant();
        foreach(string form in new string[]{ r, r.Replace('\\', '/'), r.Replace("\\", "\\\\") })
        {
            int at = lower.IndexOf(form, StringComparison.Ordinal);
            while(at >= 0)
            {
                int end = at + form.Length;
                if(end >= lower.Length || "\\/\"' ;".IndexOf(lower[end]) >= 0) return true;
                at = lower.IndexOf(form, at + 1, StringComparison.Ordinal);
            }
        }
        return false;
    }

    internal static ProcAction Classify(IList<string> roots, ProcInfo p, int selfPid)
    {
        // PIDs 0-4, this process and any movihacksetup.exe are never touched. Roots that fail
        // SafeRoot are dropped, and with none left nothing is classified.
        if(p == null || p.Pid <= 4 || p.Pid == selfPid) return ProcAction.Ignore;
        // Name falls back to the image's file name when empty; all name checks are lowercase.
        string name = (string.IsNullOrEmpty(p.Name) ? Path.GetFileName(p.Image ?? "") : p.Name).ToLowerInvariant();
        if(name == "movihacksetup.exe") return ProcAction.Ignore;
        List<string> safe = new List<string>();
        foreach(string r in roots)
            if(SafeRoot(r)) safe.Add(r);
        if(safe.Count == 0) return ProcAction.Ignore;
        // Kill checks run first, so a process whose image lies in a root, or a KillableNames
        // helper pointed at a root by its command line or working folder, is killed rather than
        // asked about.
        foreach(string r in safe)
            if(Under(p.Image, r)) return ProcAction.Kill;
        if(Array.IndexOf(KillableNames, name) >= 0)
        {
            foreach(string r in safe)
                if(Mentions(p.CmdLine, r) || Under(p.Cwd, r)) return ProcAction.Kill;
        }
        // Any other process whose working folder is inside a root is only reported to the user,
        // never killed; the same holds for an msedge.exe app window (--app=) whose command line
        // names a root.
        foreach(string r in safe)
            if(Under(p.Cwd, r)) return ProcAction.AskUser;
        if(name == "msedge.exe" && (p.CmdLine ?? "").ToLowerInvariant().Contains("--app="))
        {
            foreach(string r in safe)
                if(Mentions(p.CmdLine, r)) return ProcAction.AskUser;
        }
        return ProcAction.Ignore;
    }

    /// <summary>
    /// Appends each classified process to kill or ask; callers clear both lists before each call.
    /// </summary>
    internal static void FindTargets(IList<string> roots, IEnumerable<ProcInfo> procs, int selfPid, List<ProcInfo> kill, List<ProcInfo> ask)
    {
        foreach(ProcInfo p in procs)
        {
            ProcAction act = Classify(roots, p, selfPid);
            if(act == ProcAction.Kill) kill.Add(p);
            else if(act == ProcAction.AskUser) ask.Add(p);
        }
    }

    /// <summary>
    /// Lists every folder a running process might still use: dest, dest.new, each existing
    /// dest.old* sibling, and dest.old even when it is absent. An error listing the parent only
    /// drops the wildcard matches.
    /// </summary>
    internal static List<string> Roots(string dest)
    {
        List<string> roots = new List<string>{ dest, dest + ".new" };
        try
        {
            string parent = Path.GetDirectoryName(dest);
            string name = Path.GetFileName(dest);
            if(Directory.Exists(parent))
                foreach(string d in Directory.GetDirectories(parent, name + ".old*"))
                    roots.Add(d);
        }
        catch { }
        if(!roots.Contains(dest + ".old")) roots.Add(dest + ".old");
        return roots;
    }

    /// <summary>
    /// The first call, with no buffer, only learns the needed size. The second fills a
    /// UNICODE_STRING header (16-bit byte length, then a pointer at pointer-size offset) followed
    /// by its text in the same block. A size over 1 MiB, a non-zero status or any exception gives
    /// ""; the length is in bytes, hence len / 2 characters.
    /// </summary>
    static string CommandLineOf(IntPtr h)
    {
        try
        {
            int size;
            NtQueryInformationProcess(h, 60, IntPtr.Zero, 0, out size);
            if(size <= 0 || size > 1048576) return "";
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                if(NtQueryInformationProcess(h, 60, buf, size, out size) != 0) return "";
                int len = (ushort)Marshal.ReadInt16(buf);
                IntPtr text = Marshal.ReadIntPtr(buf, IntPtr.Size);
                return text == IntPtr.Zero || len == 0 ? "" : Marshal.PtrToStringUni(text, len / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns null unless exactly n bytes were copied.
    /// </summary>
    static byte[] ReadMem(IntPtr h, IntPtr addr, int n)
    {
        byte[] buf = new byte[n];
        IntPtr read;
        if(!ReadProcessMemory(h, addr, buf, new IntPtr(n), out read) || read.ToInt64() != n) return null;
        return buf;
    }

    /* 64 ビットのときだけ、PEB の ProcessParameters から作業フォルダを読む */
    internal static string CwdOf(int pid)
    {
        // The offsets below are for 64-bit layouts, so 32-bit processes of this setup return "" at
        // once.
        if(IntPtr.Size != 8) return "";
        IntPtr h = OpenProcess(1040, false, pid);
        if(h == IntPtr.Zero) return "";
        IntPtr info = Marshal.AllocHGlobal(48);
        try
        {
            int ret;
            // Query class 0 fills a basic-information block with the PEB address at offset 8.
            // ProcessParameters is read from PEB+32, and the current-folder UNICODE_STRING from
            // ProcessParameters+56 (length, then buffer pointer at +8).
            if(NtQueryInformationProcess(h, 0, info, 48, out ret) != 0) return "";
            IntPtr peb = Marshal.ReadIntPtr(info, 8);
            if(peb == IntPtr.Zero) return "";
            byte[] pp = ReadMem(h, IntPtr.Add(peb, 32), 8);
            if(pp == null) return "";
            IntPtr parameters = new IntPtr(BitConverter.ToInt64(pp, 0));
            byte[] cwd = parameters == IntPtr.Zero ? null : ReadMem(h, IntPtr.Add(parameters, 56), 16);
            if(cwd == null) return "";
            int len = BitConverter.ToUInt16(cwd, 0);
            IntPtr text = new IntPtr(BitConverter.ToInt64(cwd, 8));
            // A zero length, more than 4096 bytes or a null buffer gives ""; the length is in
            // bytes and decoded as UTF-16. The finally block frees the block and closes the handle
            // on every path after opening.
            if(len == 0 || len > 4096 || text == IntPtr.Zero) return "";
            byte[] chars = ReadMem(h, text, len);
            return chars == null ? "" : Encoding.Unicode.GetString(chars);
        }
        catch
        {
            return "";
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            CloseHandle(h);
        }
    }

    /// <summary>
    /// Snapshot of all processes with name, image path, command line and working folder. Fields
    /// that cannot be read stay "" (the name keeps its ProcessName-based value), and a process that
    /// throws while being read is left out. Each Process object is disposed once its data is
    /// copied.
    /// </summary>
    internal static List<ProcInfo> ScanProcesses()
    {
        List<ProcInfo> list = new List<ProcInfo>();
        foreach(Process proc in Process.GetProcesses())
        {
            try
            {
                ProcInfo info = new ProcInfo{ Pid = proc.Id };
                try { info.Name = proc.ProcessName + ".exe"; } catch { }
                IntPtr h = OpenProcess(4096, false, proc.Id);
                if(h != IntPtr.Zero)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder(1024);
                        int size = sb.Capacity;
                        if(QueryFullProcessImageName(h, 0, sb, ref size))
                        {
                            info.Image = sb.ToString();
                            info.Name = Path.GetFileName(info.Image);
                        }
                        info.CmdLine = CommandLineOf(h);
                    }
                    finally
                    {
                        CloseHandle(h);
                    }
                }
                info.Cwd = CwdOf(proc.Id);
                list.Add(info);
            }
            catch { }
            finally
            {
                proc.Dispose();
            }
        }
        return list;
    }

    /// <summary>
    /// Re-reads the image path right before killing and leaves the process alone if it differs from
    /// the scanned path, which covers a PID reused by another program since the scan.
    /// ArgumentException from GetProcessById means the process is already gone. It waits at most 5
    /// s for the exit.
    /// </summary>
    static void KillVerified(ProcInfo t)
    {
        try
        {
            using(Process proc = Process.GetProcessById(t.Pid))
            {
                string image = ImagePath(t.Pid) ?? "";
                if(NormPath(image) != NormPath(t.Image))
                {
                    Log("別のプログラムに変わっていたため終了させません: " + t);
                    return;
                }
                if(!proc.HasExited)
                {
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
            }
        }
        catch(ArgumentException) { }
        catch(Exception ex)
        {
            Log("終了できませんでした: " + t + " " + ex.Message);
        }
    }

    /* WM_CLOSE を送る */
    static int PostCloseDefault(IntPtr h, int pid)
    {
        // Returns 1 when the close message was queued and 0 when PostMessage fails;
        // AskWindowsToClose adds these up. The message is only posted, so nothing waits for the
        // window to close.
        if(!PostMessage(h, 16, IntPtr.Zero, IntPtr.Zero)) return 0;
        return 1;
    }

    /// <summary>
    /// Matches Chromium-style top-level windows (class starting with Chrome_WidgetWin) whose title
    /// is exactly TITLE, or ends with TITLE after fewer than 16 extra characters. Longer titles
    /// that only end with it are rejected.
    /// </summary>
    internal static bool IsAppWindow(string title, string cls)
    {
        if(title == null || cls == null || !cls.StartsWith("Chrome_WidgetWin")) return false;
        return title == TITLE || title.EndsWith(TITLE) && title.Length < TITLE.Length + 16;
    }

    /// <summary>
    /// Walks the visible top-level windows and passes each one owned by a listed PID, or recognized
    /// by IsAppWindow, to WindowCloser. The callback returns true to keep the enumeration going.
    /// The number of successful requests is logged and returned.
    /// </summary>
    static int AskWindowsToClose(ICollection<int> pids)
    {
        int asked = 0;
        try
        {
            EnumWindowsProc cb = (h, l) =>
            {
                if(!IsWindowVisible(h)) return true;
                int pid;
                GetWindowThreadProcessId(h, out pid);
                StringBuilder title = new StringBuilder(128);
                GetWindowText(h, title, 128);
                StringBuilder cls = new StringBuilder(64);
                GetClassName(h, cls, 64);
                if(pids.Contains(pid) || IsAppWindow(title.ToString(), cls.ToString()))
                    asked += WindowCloser(h, pid);
                return true;
            };
            EnumWindows(cb, IntPtr.Zero);
        }
        catch(Exception ex)
        {
            Log("画面に閉じるよう頼めませんでした: " + ex.Message);
        }
        if(asked > 0) Log("画面に閉じるよう頼みました: " + asked);
        return asked;
    }

    /// <summary>
    /// Display names for the question in CloseLeftovers: a few known system executables get
    /// readable names, others their file name without extension.
    /// </summary>
    static string FriendlyName(ProcInfo p)
    {
        string name = (p.Name ?? "").ToLowerInvariant();
        if(name == "msedge.exe") return "Microsoft Edge";
        if(name == "cmd.exe") return "コマンド プロンプト";
        if(name == "powershell.exe" || name == "pwsh.exe") return "PowerShell";
        if(name == "explorer.exe") return "エクスプローラー";
        return Path.GetFileNameWithoutExtension(p.Name ?? "");
    }

    /// <summary>
    /// First, up to WaitRounds scans 500 ms apart (about 10 s by default); only the first scan also
    /// asks the to-be-killed processes' windows to close, and the loop stops once nothing needs
    /// killing. If kill targets remain, the user confirms (Yes in quiet mode); No aborts with exit
    /// code 4, and each target then goes to Killer. Last, up to 5 times the user is asked to close
    /// other apps using the folders.
    /// </summary>
    internal static void CloseLeftovers(IList<string> roots, bool install)
    {
        int self = Process.GetCurrentProcess().Id;
        List<ProcInfo> kill = new List<ProcInfo>();
        List<ProcInfo> ask = new List<ProcInfo>();
        for(int round = 0; round < WaitRounds; round++)
        {
            kill.Clear();
            ask.Clear();
            try
            {
                FindTargets(roots, Lister(), self, kill, ask);
            }
            catch(Exception ex)
            {
                Log("動いているプログラムを調べられませんでした: " + ex.Message);
                // With no process list nothing is closed; the later folder moves then meet any
                // locks and defer or fail.
                return;
            }
            if(round == 0)
            {
                List<int> pids = new List<int>();
                foreach(ProcInfo p in kill) pids.Add(p.Pid);
                AskWindowsToClose(pids);
            }
            if(kill.Count == 0) break;
            if(round == 0) Status("Movi×Hack が終わるのを待っています…", -1);
            Thread.Sleep(500);
        }
        if(kill.Count > 0)
        {
            Log("インストール先で動いたままのプログラム: " + string.Join(", ", kill.ConvertAll(p => p.ToString()).ToArray()));
            if(Ask("Movi×Hack が裏で動いたままになっています（画面を閉じても、動き続けていることがあります）。\n終了させて" + (install ? "インストール" : "アンインストール") + "を続けますか？\n\n書き出しの途中などの場合は「いいえ」を選び、終わってからもう一度お試しください。",
                   MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, DialogResult.Yes) != DialogResult.Yes)
                throw new AbortSetup(4);
            Status("動いたままの Movi×Hack を終了しています…", -1);
            foreach(ProcInfo p in kill) Killer(p);
            // The ask list is still the one from the last scan above; it is refreshed only inside
            // the retry loop below.
            Thread.Sleep(500);
        }
        for(int tries = 0; tries < 5 && ask.Count > 0; tries++)
        {
            List<string> names = new List<string>();
            foreach(ProcInfo p in ask)
            {
                string n = FriendlyName(p);
                if(n != "" && !names.Contains(n)) names.Add(n);
            }
            Log("インストール先を使っているほかのアプリ (終了させません): " + string.Join(", ", ask.ConvertAll(p => p.ToString()).ToArray()));
            // Processes in the ask list are never killed. Quiet mode, Cancel or a failed rescan
            // just return, and SwapIn then copes with whatever is still locked.
            if(quiet) return;
            string hint = install
                ? "閉じられないときは「キャンセル」を押してください。そのまま進めて、必要なら PC の再起動のあとに自動で仕上げます。"
                : "閉じられないときは「キャンセル」を押してください。";
            if(Ask("ほかのアプリ（" + string.Join("、", names.ToArray()) + "）が、Movi×Hack のフォルダを使ったままになっています。\nそのアプリの画面をすべて閉じてから「再試行」を押してください。"
                   + (names.Contains("Microsoft Edge") ? "\n（Edge は、画面を閉じても裏で動き続けていることがあります）" : "") + "\n\n" + hint,
                   MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, DialogResult.Cancel) != DialogResult.Retry)
                return;
            Thread.Sleep(1000);
            kill.Clear();
            ask.Clear();
            try
            {
                FindTargets(roots, Lister(), self, kill, ask);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs only when port.txt names a port that something is listening on. POST /api/app/quit: 409
    /// means the app is busy, which is reported and aborts with code 4. 200 waits up to 20 s (40 ×
    /// 500 ms) for the port to close, then 1.5 s more. Any other status, or no response (code stays
    /// 0), carries on, and CloseLeftovers deals with what is left.
    /// </summary>
    static void QuitRunningApp(bool install)
    {
        int port = SavedPort();
        if(port == 0 || !Listening(port)) return;
        Status("起動中の Movi×Hack を終了しています…", -1);
        int code = 0;
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/app/quit");
            req.Method = "POST";
            req.Proxy = null;
            req.Timeout = 4000;
            req.ContentLength = 0;
            using(HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                code = (int)res.StatusCode;
        }
        catch(WebException ex)
        {
            HttpWebResponse res = ex.Response as HttpWebResponse;
            if(res != null) code = (int)res.StatusCode;
        }
        catch { }
        Log("終了の依頼: ポート " + port + " → " + code);
        if(code == 409)
        {
            Ask("Movi×Hack で処理中です。終わってからもう一度" + (install ? "インストール" : "アンインストール") + "してください。",
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, DialogResult.OK);
            throw new AbortSetup(4);
        }
        if(code == 200)
        {
            for(int i = 0; i < 40 && Listening(port); i++) Thread.Sleep(500);
            Thread.Sleep(1500);
        }
    }

    /// <summary>
    /// Retries after 1 s on IOException or UnauthorizedAccessException only; times counts retries,
    /// so times = 5 means up to 6 attempts before the last error is rethrown. Other exceptions
    /// propagate at once.
    /// </summary>
    static void Retry(Action act, int times)
    {
        int tries = 0;
        while(true)
        {
            try
            {
                act();
                return;
            }
            catch(IOException)
            {
                if(tries >= times) throw;
            }
            catch(UnauthorizedAccessException)
            {
                if(tries >= times) throw;
            }
            Thread.Sleep(1000);
            tries++;
        }
    }

    static void MoveDirPatiently(string from, string to, string what)
    {
        MoveDirPatiently(from, to, what, 90);
    }

    /// <summary>
    /// Retries Directory.Move while IsLockError holds, sleeping 1 s for the first five retries and
    /// 2 s after that. Once more than maxSec seconds have passed since the first try, it rethrows
    /// the last error. It logs on the first wait and every tenth one, and on the fourth failure the
    /// status line says it is waiting for security software.
    /// </summary>
    static void MoveDirPatiently(string from, string to, string what, int maxSec)
    {
        Stopwatch sw = Stopwatch.StartNew();
        int tries = 0;
        while(true)
        {
            try
            {
                Directory.Move(from, to);
                if(tries > 0)
                    Log(what + ": " + tries + " 回目のやり直しで移動できました (" + sw.Elapsed.TotalSeconds.ToString("0.0") + " 秒)");
                return;
            }
            catch(Exception ex)
            {
                if(!IsLockError(ex)) throw;
                if(sw.Elapsed.TotalSeconds > maxSec)
                {
                    Log(what + ": あきらめます (" + ex.Message + ")");
                    throw;
                }
                if(tries == 0 || tries % 10 == 0) Log(what + ": 使用中のため待っています (" + ex.Message + ")");
                if(tries == 3) Status("仕上げています（セキュリティソフトの確認を待っています）…", 1);
            }
            Thread.Sleep(tries < 5 ? 1000 : 2000);
            tries++;
        }
    }

    /// <summary>
    /// Clears attributes such as read-only on every file first, because a recursive
    /// Directory.Delete fails on read-only files. The delete then gets up to 5 retries, and a
    /// missing folder is a no-op.
    /// </summary>
    static void DeleteDir(string dir)
    {
        if(!Directory.Exists(dir)) return;
        foreach(string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
        }
        Retry(() => Directory.Delete(dir, true), 5);
    }

    /// <summary>
    /// Total file size under dir; an error stops the count and returns the partial sum.
    /// </summary>
    static long DirSize(string dir)
    {
        long size = 0;
        try
        {
            foreach(string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                size += new FileInfo(f).Length;
        }
        catch { }
        return size;
    }

    /// <summary>
    /// The setup copy DoInstall places in the install folder ends before the ZIP, so running that
    /// copy comes here without a payload and offers to uninstall (default No); otherwise it returns
    /// 2.
    /// </summary>
    static int Install()
    {
        string self = Application.ExecutablePath;
        if(!FindPayload(self))
        {
            if(Ask("Movi×Hack をアンインストールしますか？", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, DialogResult.No) == DialogResult.Yes)
                return Uninstall(new List<string>{ "/uninstall", "/confirmed" });
            return 2;
        }
        if(!quiet && MessageBox.Show("Movi×Hack（ムビ×ハック）をこの PC にインストールします。\n\n・管理者の権限は要りません\n・インストール先: %LOCALAPPDATA%\\Programs\\MoviHack\n・作業データは「ドキュメント\\MoviHack」に保存されます\n\n続けますか？",
                                     "Movi×Hack のインストール", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
            return 2;
        // DoInstall runs behind the progress window; a deferred swap comes back as PENDING_REBOOT
        // and is reported instead of the done dialog.
        int result = RunWithProgress(() => DoInstall(self));
        if(result == PENDING_REBOOT)
        {
            Log("インストールは PC の再起動のあとに仕上げます");
            Info(PendingMessage());
            return PENDING_REBOOT;
        }
        if(result != 0) return result;
        Log("インストール完了");
        string done = "インストールが完了しました。\n\n次に：\n① アプリを起動して「ブラウザでログイン」\n② 最初の動画の読み込み時に AI データ（約1.6GB）を準備します。Wi-Fi につないだままにしてください。";
        // Quiet mode never launches the app; otherwise the done dialog's checkbox decides.
        bool launch = !quiet;
        if(!quiet)
        {
            using(DoneForm form = new DoneForm(done))
            {
                form.ShowDialog();
                launch = form.Launch.Checked;
            }
        }
        if(launch) StartApp("");
        return 0;
    }

    /// <summary>
    /// In quiet mode work runs on the calling thread. Otherwise it starts on a background STA
    /// thread once the progress window is shown, and when work ends the thread sets AllowClose and
    /// closes the window; Application.Run blocks until then. An exception from work is rethrown
    /// here on the calling thread: AbortSetup and SetupError as they are, anything else wrapped as
    /// S-99.
    /// </summary>
    static int RunWithProgress(Func<int> work)
    {
        int result = 1;
        Exception err = null;
        if(quiet)
        {
            try { result = work(); }
            catch(Exception ex) { err = ex; }
        }
        else
        {
            ui = new ProgressForm();
            ui.Shown += delegate
            {
                Thread t = new Thread(() =>
                {
                    try { result = work(); }
                    catch(Exception ex) { err = ex; }
                    try
                    {
                        ui.BeginInvoke((MethodInvoker)delegate
                        {
                            ui.AllowClose = true;
                            ui.Close();
                        });
                    }
                    catch { }
                });
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            };
            Application.Run(ui);
            ui = null;
        }
        if(err != null)
        {
            if(err is AbortSetup) throw err;
            if(err is SetupError) throw err;
            throw new SetupError("S-99", "思わぬ問題が起きました: " + err.Message + HINT_CORP, err);
        }
        return result;
    }

    /// <summary>
    /// Starts the bundled pythonw.exe on the launcher script with StateDir as working folder and
    /// without the shell. extraArgs is appended directly, so it must begin with a space. A failure
    /// is logged and the user is sent to the Start menu.
    /// </summary>
    static void StartApp(string extraArgs)
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            Process.Start(new ProcessStartInfo(Path.Combine(Dest, "runtime\\python\\pythonw.exe"), LauncherArgs(Dest) + extraArgs)
            {
                WorkingDirectory = StateDir,
                UseShellExecute = false
            });
        }
        catch(Exception ex)
        {
            Log("起動できませんでした: " + ex);
            Info("アプリを起動できませんでした。スタートメニューの「Movi×Hack」から起動してください。");
        }
    }

    /// <summary>
    /// -I starts Python in isolated mode; StartApp and MakeShortcut both use this, so both start
    /// the app the same way.
    /// </summary>
    static string LauncherArgs(string dest)
    {
        return "-I \"" + Path.Combine(dest, "launcher\\launcher.py") + "\"";
    }

    /// <summary>
    /// Runs on the worker thread. It reads versions and sizes from the payload, stops the app and
    /// the processes using the folders, clears old .new and .old* leftovers, extracts into
    /// dest.new, adds a setup copy with no payload, then calls SwapIn. A deferred swap is scheduled
    /// for the next sign-in and returns 3010; if scheduling fails, dnew is removed when dest still
    /// exists, and it fails with S-05.
    /// </summary>
    static int DoInstall(string self)
    {
        string dest = Dest;
        string dnew = dest + ".new";
        string dold = FreeOldName(dest);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        string version;
        using(ZipArchive zip = OpenPayload(self))
        {
            version = ReadEntryText(zip, "current.txt");
            string installed = "";
            try { installed = File.ReadAllText(Path.Combine(dest, "current.txt")).Trim(); } catch { }
            Log("版: 入っている=" + installed + " / これから=" + version);
            // A downgrade needs an explicit Yes (default No, also in quiet mode); if either
            // version is unknown the check is skipped.
            if(installed != "" && version != "" && CompareVersion(version, installed) < 0)
            {
                if(Ask("この PC には、より新しい版（" + installed + "）が入っています。\n古い版（" + version + "）に戻してインストールしますか？\n\n（作業データはそのまま残ります）",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, DialogResult.No) != DialogResult.Yes)
                    throw new AbortSetup(2);
            }
            long total = 0;
            List<ZipArchiveEntry> files = new List<ZipArchiveEntry>();
            foreach(ZipArchiveEntry entry in zip.Entries)
            {
                if(!entry.FullName.EndsWith("/"))
                {
                    files.Add(entry);
                    total += entry.Length;
                }
            }
            bool hasModel = File.Exists(Path.Combine(dest, "models\\whisper\\model.bin"));
            // Needed space is the uncompressed size plus 200 MiB (209715200 bytes); needAll adds 2
            // GiB when no model exists. E.g. 800 MiB of files, no model and 1.5 GiB free: need
            // 1000 MiB fits, needAll 3048 MiB does not, so the user is asked about the missing 1.5
            // GiB. If free space cannot be read (free stays -1), both checks are skipped.
            long need = total + 209715200;
            long needAll = need + (hasModel ? 0 : AI_DATA);
            long free = -1;
            try { free = new DriveInfo(Path.GetPathRoot(dest)).AvailableFreeSpace; } catch { }
            Log("空き容量: " + free + " / 必要 " + need + " (AI データ込み " + needAll + ")");
            if(free >= 0 && free < need)
                throw new SetupError("S-02", "空き容量が足りません（あと約" + Gb(needAll - free) + " GB 必要です）。\nいらないファイルを消してから、もう一度お試しください。");
            if(free >= 0 && free < needAll
               && Ask("空き容量が足りません（あと約" + Gb(needAll - free) + " GB 必要です）。\n\nインストールはできますが、最初の動画の読み込みで使う AI データ（約1.6GB）を保存できない可能性があります。\nこのまま続けますか？",
                      MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, DialogResult.No) != DialogResult.Yes)
                throw new AbortSetup(2);
            // The app and leftover processes are stopped only after the version and space
            // questions, so cancelling one of those leaves the app running.
            QuitRunningApp(true);
            CloseLeftovers(Roots(dest), true);
            try
            {
                DeleteDir(dnew);
            }
            catch(Exception ex)
            {
                throw new SetupError("S-04", "前回のインストールの残りを消せませんでした（" + dnew + "）。" + HINT_CORP, ex);
            }
            CleanOldCopies(dest);
            // Recomputed because CleanOldCopies may have freed the plain .old name chosen above.
            dold = FreeOldName(dest);
            // Ends with a separator, so the containment check below rejects any entry whose
            // resolved path leaves dnew, e.g. through .. segments.
            string root = Path.GetFullPath(dnew) + Path.DirectorySeparatorChar;
            long written = 0;
            int count = 0;
            byte[] buf = new byte[1048576];
            try
            {
                foreach(ZipArchiveEntry entry in files)
                {
                    count++;
                    string path = Path.GetFullPath(Path.Combine(dnew, entry.FullName.Replace('/', '\\')));
                    if(!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new SetupError("S-01", "インストーラーの中身が正しくありません。ダウンロードし直してください。");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using(Stream src = entry.Open())
                    using(FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        int n;
                        while((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            written += n;
                        }
                    }
                    // Progress goes out every 25 files and at the last one, as bytes written over
                    // total uncompressed bytes.
                    if(count % 25 == 0 || count == files.Count)
                        Status("インストールしています… " + count + " / " + files.Count + " ファイル", total > 0 ? (double)written / total : 0);
                }
                // A fresh install also gets an empty models folder for later AI data.
                Directory.CreateDirectory(Path.Combine(dnew, "models"));
                /* アンインストール用に、ZIP を除いた自分自身を置く (署名の項目は消す) */
                string setupCopy = Path.Combine(dnew, "MoviHackSetup.exe");
                // A MoviHackSetup.exe that comes in the payload is kept as it is.
                if(!File.Exists(setupCopy))
                {
                    using(FileStream src = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using(FileStream dst = new FileStream(setupCopy, FileMode.Create, FileAccess.ReadWrite))
                    {
                        // Copies only the first payloadStart bytes, i.e. the exe without ZIP and
                        // trailer. The certificate table lay after the payload and is not copied,
                        // so its directory entry is zeroed. FindPayload then finds no payload in
                        // this copy, which is what lets it act as the uninstaller.
                        long left = payloadStart;
                        int n;
                        while(left > 0 && (n = src.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                        {
                            dst.Write(buf, 0, n);
                            left -= n;
                        }
                        long pos = SecurityDirEntryPos(dst);
                        if(pos > 0)
                        {
                            dst.Position = pos;
                            dst.Write(new byte[8], 0, 8);
                        }
                    }
                }
            }
            catch(SetupError)
            {
                // Each failure during extraction removes the partial .new folder before rethrowing
                // or mapping to a coded error.
                try { DeleteDir(dnew); } catch { }
                throw;
            }
            catch(IOException ex)
            {
                try { DeleteDir(dnew); } catch { }
                // The low 16 bits of HResult hold the Win32 error; 112 and 39 are the codes
                // treated here as a full disk.
                int code = ex.HResult & 0xFFFF;
                if(code == 112 || code == 39)
                    throw new SetupError("S-02", "インストールの途中で空き容量が足りなくなりました。空きを作ってから、もう一度お試しください。", ex);
                throw new SetupError("S-04", "ファイルを書き込めませんでした（" + ex.Message + "）。" + HINT_CORP, ex);
            }
            catch(UnauthorizedAccessException ex)
            {
                try { DeleteDir(dnew); } catch { }
                throw new SetupError("S-04", "ファイルを書き込む権限がありません（" + ex.Message + "）。" + HINT_CORP, ex);
            }
            catch(InvalidDataException ex)
            {
                try { DeleteDir(dnew); } catch { }
                throw new SetupError("S-01", "インストーラーが壊れています。ダウンロードし直してください。", ex);
            }
            Log("展開しました: " + files.Count + " ファイル / " + written + " バイト");
        }
        // The swap happens after the using block has disposed the ZIP and its file handle on the
        // exe.
        if(!SwapIn(dest, dnew, dold))
        {
            if(!SchedulePendingFinish(dnew, version, 1))
            {
                try
                {
                    if(Directory.Exists(dest)) DeleteDir(dnew);
                }
                catch { }
                throw new SetupError("S-05", "インストール先のファイルが使用中のため、入れ替えられませんでした。\nMovi×Hack の画面を閉じ、少し待ってからもう一度お試しください。直らないときは PC を再起動してください。" + HINT_CORP);
            }
            return PENDING_REBOOT;
        }
        // A successful swap cancels any deferred finish left by an earlier run.
        ClearPendingFinish();
        AfterSwap(dest);
        return 0;
    }

    /// <summary>
    /// Creates both shortcuts and writes the per-user uninstall entry pointing at the setup copy in
    /// dest. Each half reports its own failure (S-06, S-07) and neither stops the install.
    /// EstimatedSize is in KiB, e.g. 1048576000 bytes gives 1024000.
    /// </summary>
    static void RegisterApp(string dest)
    {
        try
        {
            foreach(string lnk in Shortcuts) MakeShortcut(lnk, dest);
        }
        catch(Exception ex)
        {
            Log("ショートカット: " + ex);
            Info("ショートカットを作れませんでした（コード S-06）。\nアプリは " + dest + "\\launcher から起動できますが、サポートにご連絡いただくと案内します。");
        }
        try
        {
            string version = File.ReadAllText(Path.Combine(dest, "current.txt")).Trim();
            using(RegistryKey key = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY))
            {
                string setup = Path.Combine(dest, "MoviHackSetup.exe");
                key.SetValue("DisplayName", APPNAME);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", TITLE);
                key.SetValue("DisplayIcon", Path.Combine(dest, "MoviHack.ico"));
                key.SetValue("InstallLocation", dest);
                key.SetValue("UninstallString", "\"" + setup + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + setup + "\" /uninstall /quiet");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", (int)(DirSize(dest) / 1024), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }
        catch(Exception ex)
        {
            Log("登録: " + ex);
            Info("「アプリと機能」への登録ができませんでした（コード S-07）。アプリは使えます。");
        }
    }

    /// <summary>
    /// The finisher exe is copied here, under StateDir, so it survives the swap of Dest that it
    /// performs.
    /// </summary>
    static string FinishDir
    {
        get { return Path.Combine(StateDir, "setup_finish"); }
    }

    /// <summary>
    /// Moves each subfolder of from into to, skipping names already present in to; files lying
    /// directly in from are not moved. Errors are only logged with failMsg, so a failure never
    /// stops setup.
    /// </summary>
    static void MoveModels(string from, string to, string failMsg)
    {
        try
        {
            if(!Directory.Exists(from)) return;
            Directory.CreateDirectory(to);
            foreach(string d in Directory.GetDirectories(from))
            {
                string target = Path.Combine(to, Path.GetFileName(d));
                if(!Directory.Exists(target)) Directory.Move(d, target);
            }
        }
        catch(Exception ex)
        {
            Log(failMsg + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Any IO or access exception counts as a lock, and SwapIn defers instead of failing for these.
    /// </summary>
    static bool IsLockError(Exception e)
    {
        return e is IOException || e is UnauthorizedAccessException;
    }

    /// <summary>
    /// First name that does not exist among dest.old, dest.old-2 … dest.old-99; if all of them
    /// exist it returns dest.old-99.
    /// </summary>
    internal static string FreeOldName(string dest)
    {
        string old = dest + ".old";
        for(int i = 2; Directory.Exists(old) && i < 100; i++)
            old = dest + ".old-" + i;
        return old;
    }

    /// <summary>
    /// Deletes dest.old and dest.old-N siblings; the name check skips other wildcard matches such
    /// as dest.oldx. Each failure is logged and the remaining folders are still tried.
    /// </summary>
    internal static void CleanOldCopies(string dest)
    {
        try
        {
            string parent = Path.GetDirectoryName(dest);
            string name = Path.GetFileName(dest);
            if(!Directory.Exists(parent)) return;
            foreach(string d in Directory.GetDirectories(parent, name + ".old*"))
            {
                string dn = Path.GetFileName(d);
                if(dn == name + ".old" || dn.StartsWith(name + ".old-"))
                {
                    try
                    {
                        DeleteDir(d);
                    }
                    catch(Exception ex)
                    {
                        Log("古い残りを消せませんでした: " + dn + " " + ex.Message);
                    }
                }
            }
        }
        catch(Exception ex)
        {
            Log("古い残りを調べられませんでした: " + ex.Message);
        }
    }

    /* 入っている版を dold へ退避して dnew を置く。使用中で入れ替えられなければ false */
    internal static bool SwapIn(string dest, string dnew, string dold)
    {
        // Steps: move the AI models from dest into dnew, move dest to dold (within HoldSec), move
        // dnew to dest (within PlaceSec), delete dold. A lock error in either move rolls back what
        // it can and returns false so the caller can defer. Any other error rolls back, removes
        // dnew and throws S-05.
        Status("仕上げています…", 1);
        string models = Path.Combine(dest, "models");
        string newModels = Path.Combine(dnew, "models");
        MoveModels(models, newModels, "AI データを引き継げませんでした (次回ダウンロードし直します)");
        bool existed = Directory.Exists(dest);
        try
        {
            if(existed) MoveDirPatiently(dest, dold, "古い版を退避", HoldSec);
        }
        catch(Exception ex)
        {
            // The models moved into dnew go back to the version still in dest.
            MoveModels(newModels, models, "AI データを元の版へ戻せませんでした");
            if(!IsLockError(ex))
            {
                try { DeleteDir(dnew); } catch { }
                throw new SetupError("S-05", "インストール先のファイルが使用中のため、入れ替えられませんでした。\nMovi×Hack の画面を閉じ、少し待ってからもう一度お試しください。直らないときは PC を再起動してください。" + HINT_CORP, ex);
            }
            Log("前の版のファイルが使用中のため、今は入れ替えられません: " + ex.Message);
            return false;
        }
        try
        {
            MoveDirPatiently(dnew, dest, "新しい版を配置", PlaceSec);
        }
        catch(Exception ex)
        {
            try
            {
                // The previous version is moved back only if dest does not exist, so a tree
                // already at dest is never overwritten.
                if(existed && !Directory.Exists(dest)) MoveDirPatiently(dold, dest, "元の版に戻す", PlaceSec);
            }
            catch(Exception ex2)
            {
                Log("元に戻せませんでした: " + ex2);
            }
            // The AI data goes back into whichever tree now sits at dest.
            if(Directory.Exists(dest)) MoveModels(newModels, models, "AI データを元の版へ戻せませんでした");
            if(!IsLockError(ex))
            {
                try
                {
                    // dnew is deleted only when dest exists again or there was no earlier install.
                    if(Directory.Exists(dest) || !existed) DeleteDir(dnew);
                }
                catch(Exception ex3)
                {
                    Log("展開した新しい版を消せませんでした (次回のインストールで消します): " + ex3.Message);
                }
                throw new SetupError("S-05", "新しいファイルに入れ替えられませんでした。元の状態に戻しました。" + HINT_CORP, ex);
            }
            Log("新しい版を置けませんでした (使用中): " + ex.Message);
            return false;
        }
        if(existed)
        {
            try
            {
                // Left-over files in dold are only logged; CleanOldCopies removes them on a later
                // run.
                DeleteDir(dold);
            }
            catch(Exception ex)
            {
                Log("古いファイルの一部を消せませんでした (次回のインストールで消します): " + ex.Message);
            }
        }
        return true;
    }

    /// <summary>
    /// Writes the marker into dnew, copies dnew's setup exe into FinishDir unless this process is
    /// already running from there, and registers a RunOnce command running it with /finish. Any
    /// failure is logged and returns false; DoInstall then fails with S-05 and FinishPending
    /// returns 1.
    /// </summary>
    internal static bool SchedulePendingFinish(string dnew, string version, int attempts)
    {
        try
        {
            if(!Directory.Exists(dnew)) return false;
            File.WriteAllText(Path.Combine(dnew, PENDING_FILE), (version ?? "") + "\n" + attempts + "\n", new UTF8Encoding(false));
            Directory.CreateDirectory(FinishDir);
            string finisher = Path.Combine(FinishDir, "MoviHackSetup.exe");
            string fresh = Path.Combine(dnew, "MoviHackSetup.exe");
            if(NormPath(finisher) != NormPath(Application.ExecutablePath))
            {
                if(!File.Exists(fresh)) return false;
                File.Copy(fresh, finisher, true);
            }
            RegisterRunOnce("\"" + finisher + "\" /finish");
            Log("PC の再起動のあと (次のサインイン) に仕上げます: 版 " + version + " / " + attempts + " 回目");
            return true;
        }
        catch(Exception ex)
        {
            Log("再起動のあとに仕上げる準備ができませんでした: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Removes the RunOnce value and the finisher folder. A process running from that folder cannot
    /// delete its own exe, so a hidden cmd waits about two seconds (ping -n 3) and removes the
    /// folder after this process exits. Paths containing a quote or % are left alone rather than
    /// passed to cmd.
    /// </summary>
    internal static void ClearPendingFinish()
    {
        UnregisterRunOnce();
        string dir = FinishDir;
        if(!Directory.Exists(dir)) return;
        if(Under(Application.ExecutablePath, dir))
        {
            if(!CmdSafePath(dir)) return;
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + dir + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                });
            }
            catch { }
            return;
        }
        try
        {
            DeleteDir(dir);
        }
        catch(Exception ex)
        {
            Log("仕上げ役の写しを消せませんでした: " + ex.Message);
        }
    }

    /* cmd.exe の引数に入れても引用を抜けたり変数を展開したりしないパスか */
    static bool CmdSafePath(string p)
    {
        // Rejects a null path and any path containing a double quote or a percent sign.
        return p != null && p.IndexOf('"') < 0 && p.IndexOf('%') < 0;
    }

    static string PendingMessage()
    {
        // Says the previous version is still usable only if its launcher script still exists at
        // Dest.
        bool usable = File.Exists(Path.Combine(Dest, "launcher\\launcher.py"));
        return "新しい版の準備はできましたが、前の版のファイルがまだ使われていたため、今は入れ替えられませんでした。\n\nPC を再起動すると、サインインしたときに自動でインストールが完了します。"
            + (usable ? "\nそれまでは、これまでの版をそのまま使えます。" : "")
            + "\n\n作業データ（ドキュメントの MoviHack）はそのまま残ります。";
    }

    /// <summary>
    /// Returns 2 when there is no marker or a newer version is already installed, 1 when the
    /// prepared tree is incomplete or attempts are used up, 0 on success, and 3010 when
    /// rescheduled. An unreadable marker leaves version "" and attempts 1; a second line that does
    /// not parse sets attempts to 0.
    /// </summary>
    internal static int FinishPending(string dest)
    {
        string dnew = dest + ".new";
        string marker = Path.Combine(dnew, PENDING_FILE);
        if(!File.Exists(marker))
        {
            Log("仕上げるものがありません");
            return 2;
        }
        string version = "";
        int attempts = 1;
        try
        {
            string[] lines = File.ReadAllLines(marker);
            if(lines.Length > 0) version = lines[0].Trim();
            if(lines.Length > 1) int.TryParse(lines[1].Trim(), out attempts);
        }
        catch(Exception ex)
        {
            Log("目印を読めませんでした: " + ex.Message);
        }
        string installed = "";
        try { installed = File.ReadAllText(Path.Combine(dest, "current.txt")).Trim(); } catch { }
        Log("仕上げ: 入っている=" + installed + " / 準備した=" + version + " (" + attempts + " 回目)");
        // The operands are the reverse of DoInstall's downgrade check: only a strictly newer
        // installed version discards the prepared one, so equal versions go ahead.
        if(installed != "" && version != "" && CompareVersion(installed, version) > 0)
        {
            Log("より新しい版が入っているため、準備していた版は使いません");
            try
            {
                DeleteDir(dnew);
            }
            catch(Exception ex)
            {
                Log("準備していた版を消せませんでした: " + ex.Message);
            }
            return 2;
        }
        // The launcher script serves as the completeness check of the prepared tree.
        if(!File.Exists(Path.Combine(dnew, "launcher\\launcher.py")))
        {
            Log("準備していた版が欠けているため、使いません");
            try { DeleteDir(dnew); } catch { }
            return 1;
        }
        // Same preparation as DoInstall before swapping: quit the app, clear old copies, stop
        // processes using the folders.
        QuitRunningApp(true);
        CleanOldCopies(dest);
        CloseLeftovers(Roots(dest), true);
        if(SwapIn(dest, dnew, FreeOldName(dest)))
        {
            // The marker moved into dest along with the tree and is deleted there.
            try { File.Delete(Path.Combine(dest, PENDING_FILE)); } catch { }
            AfterSwap(dest);
            Log("仕上げました: 版 " + version);
            return 0;
        }
        // Attempts are counted from the marker: attempt 3 failing gives up and deletes dnew, while
        // attempts 1 and 2 reschedule as 2 and 3.
        if(attempts >= MAX_FINISH_ATTEMPTS)
        {
            Log("何度試しても使用中のため、仕上げをあきらめます");
            try
            {
                DeleteDir(dnew);
            }
            catch(Exception ex)
            {
                Log("準備していた版を消せませんでした: " + ex.Message);
            }
            return 1;
        }
        if(!SchedulePendingFinish(dnew, version, attempts + 1)) return 1;
        return PENDING_REBOOT;
    }

    /// <summary>
    /// Runs FinishPending behind the progress window and turns its result into messages. 0, 1 and 2
    /// clear the schedule, and 3010 keeps the newly written RunOnce value. With /launch the app is
    /// started afterwards with --no-pending-install. Result 2 becomes exit code 0.
    /// </summary>
    static int Finish(List<string> args)
    {
        bool launch = args.Contains("/launch");
        int result;
        try
        {
            result = RunWithProgress(() => FinishPending(Dest));
        }
        catch(AbortSetup)
        {
            // Windows removes a RunOnce value when it runs it, so after an abort (app busy or the
            // user declining to stop it) the finisher is registered again for the next sign-in.
            string finisher = Path.Combine(FinishDir, "MoviHackSetup.exe");
            if(File.Exists(finisher))
            {
                try { RegisterRunOnce("\"" + finisher + "\" /finish"); } catch { }
            }
            if(launch) StartApp(" --no-pending-install");
            throw;
        }
        if(result == 0)
        {
            ClearPendingFinish();
            Log("インストール完了 (再起動のあとの仕上げ)");
            if(!launch)
                Info("Movi×Hack のインストールが完了しました。\nスタートメニューやデスクトップの「Movi×Hack」から起動できます。");
        }
        else if(result == PENDING_REBOOT)
        {
            Info("まだ一部のファイルが使われていたため、インストールを仕上げられませんでした。\nもう一度 PC を再起動すると、自動で仕上げます。\n\n作業データ（ドキュメントの MoviHack）はそのまま残ります。");
        }
        else if(result == 1)
        {
            ClearPendingFinish();
            Info("インストールを仕上げられませんでした。\nお手数ですが、インストーラーをもう一度実行してください。\n\n作業データ（ドキュメントの MoviHack）はそのまま残ります。");
        }
        else
        {
            ClearPendingFinish();
        }
        if(launch) StartApp(" --no-pending-install");
        if(result != 2) return result;
        return 0;
    }

    /// <summary>
    /// Bytes to GiB with one decimal, never below 0.1; e.g. 1610612736 bytes gives 1.5.
    /// </summary>
    static string Gb(long bytes)
    {
        return Math.Max(0.1, bytes / 1073741824.0).ToString("0.0");
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object by late binding. It targets
    /// pythonw.exe with the launcher arguments and works in dest, while StartApp uses StateDir
    /// instead; icon index 0 of the bundled .ico is used.
    /// </summary>
    static void MakeShortcut(string lnk, string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk));
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if(shellType == null) throw new Exception("WScript.Shell を使えません");
        object shell = Activator.CreateInstance(shellType);
        try
        {
            object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[]{ lnk });
            Type scType = sc.GetType();
            scType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[]{ Path.Combine(dest, "runtime\\python\\pythonw.exe") });
            scType.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[]{ LauncherArgs(dest) });
            scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[]{ dest });
            scType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[]{ Path.Combine(dest, "MoviHack.ico") + ",0" });
            scType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[]{ "Movi×Hack（ムビ×ハック）AI 動画編集" });
            scType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            Marshal.FinalReleaseComObject(sc);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Started from inside Dest (and not as /child), it confirms, copies itself to a random temp
    /// name, releases the mutex and starts the copy with /child /confirmed, because the running exe
    /// would block deleting Dest. The copy then stops the app and its processes, removes shortcuts,
    /// optionally the work data (default No), StateDir except logs, Dest (failure is U-02),
    /// leftovers, RunOnce and registry keys.
    /// </summary>
    static int Uninstall(List<string> args)
    {
        string dest = Dest;
        string self = Application.ExecutablePath;
        // The prefix check is case-insensitive and needs a backslash after dest, so a sibling such
        // as dest.new does not count as inside.
        if(!args.Contains("/child") && self.StartsWith(dest + "\\", StringComparison.OrdinalIgnoreCase))
        {
            if(!quiet && !args.Contains("/confirmed")
               && MessageBox.Show("Movi×Hack をアンインストールしますか？", "Movi×Hack のアンインストール", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return 2;
            /* インストール先の中からは自分を消せないので、一時フォルダの写しで続ける */
            string temp = Path.Combine(Path.GetTempPath(), "MoviHackUninstall_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(self, temp, true);
            // Quiet mode is passed on to the child so that it also runs without dialogs.
            ProcessStartInfo psi = new ProcessStartInfo(temp, "/uninstall /child /confirmed" + (quiet ? " /quiet" : ""));
            psi.UseShellExecute = false;
            try { mutex.ReleaseMutex(); } catch { }
            Process.Start(psi);
            Log("一時フォルダの写しで続けます: " + temp);
            return 0;
        }
        if(!quiet && !args.Contains("/confirmed")
           && MessageBox.Show("Movi×Hack をアンインストールしますか？", "Movi×Hack のアンインストール", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return 2;
        try
        {
            QuitRunningApp(false);
            CloseLeftovers(Roots(dest), false);
            foreach(string lnk in Shortcuts)
            {
                try
                {
                    if(File.Exists(lnk)) File.Delete(lnk);
                }
                catch(Exception ex)
                {
                    Log("ショートカットを消せませんでした: " + ex.Message);
                }
            }
            string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MoviHack");
            if(Directory.Exists(work)
               && Ask("作業データ（編集中の動画の情報・完成した動画）も消しますか？\n\n「いいえ」を選ぶと残ります（あとで入れ直したときに続きから使えます）。\n場所: " + work,
                      MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, DialogResult.No) == DialogResult.Yes)
            {
                try
                {
                    DeleteDir(work);
                }
                catch(Exception ex)
                {
                    Log("作業データを消せませんでした: " + ex.Message);
                    Info("作業データの一部を消せませんでした。必要なら手で消してください。\n" + work);
                }
            }
            // Top-level files in StateDir and every subfolder except logs are removed, so this
            // uninstall's own log survives.
            if(Directory.Exists(StateDir))
            {
                foreach(string f in Directory.GetFiles(StateDir))
                {
                    try { File.Delete(f); } catch { }
                }
                foreach(string d in Directory.GetDirectories(StateDir))
                {
                    if(!string.Equals(Path.GetFileName(d), "logs", StringComparison.OrdinalIgnoreCase))
                    {
                        try { DeleteDir(d); } catch { }
                    }
                }
            }
            try
            {
                DeleteDir(dest);
            }
            catch(Exception ex)
            {
                throw new SetupError("U-02", "一部のファイルが使用中のため消せませんでした。\nPC を再起動してから、もう一度「アプリと機能」からアンインストールしてください。\n場所: " + dest, ex);
            }
            // The .new and .old* leftovers are removed without failing the uninstall.
            try { DeleteDir(dest + ".new"); } catch { }
            CleanOldCopies(dest);
            UnregisterRunOnce();
            foreach(string key in new string[]{ "Software\\Classes\\movihack", "Software\\Classes\\AppUserModelId\\MoviHack.Desktop" })
            {
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(key, false);
                }
                catch(Exception ex)
                {
                    Log("通知の登録を消せませんでした: " + ex.Message);
                }
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false);
            }
            catch(Exception ex)
            {
                Log("登録を消せませんでした: " + ex.Message);
            }
            Log("アンインストール完了");
            Info("Movi×Hack をアンインストールしました。");
        }
        finally
        {
            // Runs even when the uninstall threw, so a /child copy also asks cmd to delete its
            // temp exe about two seconds later, once this process has exited.
            if(args.Contains("/child") && CmdSafePath(self))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                }
                catch { }
            }
        }
        return 0;
    }

    internal static string StateDirOverride = null;
    /// <summary>
    /// Helper executables that are killed when their command line or working folder points into a
    /// root, even though their image lives elsewhere.
    /// </summary>
    static readonly string[] KillableNames = new string[]{ "python.exe", "pythonw.exe", "ffmpeg.exe", "ffprobe.exe", "llama-server.exe" };
    /// <summary>
    /// Assignable hooks: by default they scan real processes, kill after re-checking the image
    /// path, and post close messages to windows.
    /// </summary>
    internal static Func<List<ProcInfo>> Lister = ScanProcesses;
    internal static Action<ProcInfo> Killer = KillVerified;
    internal static Func<IntPtr, int, int> WindowCloser = PostCloseDefault;
    /// <summary>
    /// Number of 500 ms scans in CloseLeftovers, about 10 s by default.
    /// </summary>
    internal static int WaitRounds = 20;
    /// <summary>
    /// Seconds to wait for moving the installed tree aside; a lock here only defers the install.
    /// </summary>
    internal static int HoldSec = 20;
    /// <summary>
    /// Seconds to wait for moving the new tree into place, and for moving the previous tree back.
    /// </summary>
    internal static int PlaceSec = 90;
    /// <summary>
    /// Overwrites any value of the same name, so at most one finish run is pending.
    /// </summary>
    internal static Action<string> RegisterRunOnce = cmd =>
    {
        using(RegistryKey key = Registry.CurrentUser.CreateSubKey(RUNONCE_KEY))
            key.SetValue(RUNONCE_NAME, cmd);
    };
    /// <summary>
    /// A missing key or value is not an error; other failures are only logged.
    /// </summary>
    internal static Action UnregisterRunOnce = () =>
    {
        try
        {
            using(RegistryKey key = Registry.CurrentUser.OpenSubKey(RUNONCE_KEY, true))
            {
                if(key != null) key.DeleteValue(RUNONCE_NAME, false);
            }
        }
        catch(Exception ex)
        {
            Log("再起動のあとの仕上げの登録を消せませんでした: " + ex.Message);
        }
    };
    /// <summary>
    /// Called after each successful swap by DoInstall and FinishPending.
    /// </summary>
    internal static Action<string> AfterSwap = RegisterApp;

    /// <summary>
    /// Snapshot of one process; the strings default to "" so unread data reaches NormPath as empty
    /// rather than null.
    /// </summary>
    internal class ProcInfo
    {
        public int Pid;
        public string Name = "";
        public string Image = "";
        public string CmdLine = "";
        public string Cwd = "";

        /// <summary>
        /// Short form used in the log lines.
        /// </summary>
        public override string ToString()
        {
            return Name + "(" + Pid + ")";
        }
    }

    /// <summary>
    /// EnumWindows callback; returning false would stop the enumeration.
    /// </summary>
    delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

    /// <summary>
    /// Result of Classify; FindTargets drops Ignore, and CloseLeftovers kills Kill entries and only
    /// reports AskUser entries.
    /// </summary>
    internal enum ProcAction
    {
        Ignore = 0,
        Kill = 1,
        AskUser = 2,
    }
}
