/*
 * Drives MainForm end to end on one long-lived window thread, with a local file server and a
 * per-run registry standing in for the machine. The static constructor points Mono's registry at a
 * fresh temp folder, starts serving the Served folder on the BaseUrl port, and starts the thread
 * whose hidden control carries every later invoke. Each test builds folders under Root, publishes
 * a server tree into the shared Served folder, names a client in the registry, and opens the form.
 * Every control read goes through OnUi, and waits poll with Until. Private fields are reached by
 * reflection.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GarriTia;
using Microsoft.Win32;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// Status text while the form's own search runs; Open waits until the label shows anything
    /// else.
    /// </summary>
    const string SEARCHING = "리니지2 설치 폴더를 찾는 중...";
    /// <summary>
    /// A new GUID per run keeps runs apart, since all test folders and the redirected registry live
    /// below this root.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string Served = Path.Combine(Root, "served");
    /// <summary>
    /// A handle-bearing control owned by the window thread, used only as the target of BeginInvoke
    /// for every form.
    /// </summary>
    static Control ui;

    /// <summary>
    /// The registry variable is set before any Registry call, and the server is started before any
    /// form exists.
    /// </summary>
    static MainFormTests()
    {
        // Mono keeps its registry in files: this run's own folder, never the machine's.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Directory.CreateDirectory(Served);
        UpdateServer.Program.Serve(Served, new Uri(ConfigurationManager.AppSettings["BaseUrl"]).Port);
        // the window's own thread touches no static member while this constructor runs
        ManualResetEvent ready = new ManualResetEvent(false);
        Control c = null;
        Thread t = new Thread(delegate ()
        {
            // Mono's X11 driver opens the display first, before the rest of Windows Forms, and again when it fails to
            MethodInfo open = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetMethod("GetInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The filter lets attempts 0 to 4 fail quietly, giving six tries; a sixth failure is
            // not caught and leaves the thread, so ready is never set.
            for (int i = 0; ; i++)
                try { open.Invoke(null, null); break; }
                catch (TargetInvocationException) when (i < 5) { }
            // Mono paints on the thread that sets a control: a worker that touches one must fail, not spoil the window's painting
            Control.CheckForIllegalCrossThreadCalls = true;
            // Application.Run with no form keeps the message loop going for the life of the
            // process; the thread is a background one, so it does not hold the run open.
            c = new Control(); c.CreateControl(); ready.Set(); Application.Run();
        });
        t.IsBackground = true;
        t.Start();
        // Waits at most 60 seconds.
        if (!ready.WaitOne(60000)) throw new TimeoutException("the window's thread did not start");
        ui = c;
    }

    /// <summary>
    /// BeginInvoke plus a bounded wait turns a hung window thread into a failed assertion after 60
    /// seconds instead of a stuck run.
    /// </summary>
    static T OnUi<T>(Func<T> f)
    {
        IAsyncResult r = ui.BeginInvoke(f);
        Assert.True(r.AsyncWaitHandle.WaitOne(60000), "the window's thread does not answer");
        return (T)ui.EndInvoke(r);
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name makes GetField give null and the call
    /// throw.
    /// </summary>
    static T Field<T>(MainForm f, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static string Text(MainForm f, string control) { return OnUi(() => Field<Control>(f, control).Text); }
    static bool Enabled(MainForm f, string button) { return OnUi(() => Field<Control>(f, button).Enabled); }

    /// <summary>
    /// Polls every 50 ms up to 1200 times, about 60 seconds, then checks once more so a condition
    /// that turns true on the last poll still passes.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 1200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    // A folder of files given as path, content, path, content...
    static string Folder(string name, params string[] files)
    {
        string dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        for (int i = 0; i < files.Length; i += 2)
        {
            string p = Path.Combine(dir, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, files[i + 1]);
        }
        return dir;
    }

    // Names the client in the registry (none when null), opens the window and waits for its own search.
    static MainForm Open(string client)
    {
        const string KEY = @"SOFTWARE\NCSoft\Lineage2";
        if (client == null) Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
        else using (RegistryKey k = Registry.LocalMachine.CreateSubKey(KEY)) k.SetValue("InstallPath", client);
        MainForm f = OnUi(() => { MainForm m = new MainForm(); m.Show(); return m; });
        Until(() => Text(f, "lblStatus") != SEARCHING);
        return f;
    }

    /// <summary>
    /// After busy clears, the last empty OnUi waits until the window thread has run everything
    /// queued ahead of it, so labels read afterwards are settled.
    /// </summary>
    static void Click(MainForm f, string button)
    {
        OnUi(() => { ((Button)Field<Control>(f, button)).PerformClick(); return 0; });
        Until(() => !Field<bool>(f, "busy"));
        OnUi(() => 0);
    }

    static void Close(MainForm f) { OnUi(() => { f.Close(); return 0; }); }

    /// <summary>
    /// version.ini is read and written as UTF-16 (Encoding.Unicode) on both sides.
    /// </summary>
    static string Version(string client) { return File.ReadAllText(Path.Combine(client, "version.ini"), Encoding.Unicode); }
    static void SetVersion(string client, int v) { File.WriteAllText(Path.Combine(client, "version.ini"), v.ToString(), Encoding.Unicode); }

    /// <summary>
    /// The server tree always holds l2.exe "exe", b.dll "new" and c.dat "added"; publishing
    /// overwrites the shared Served folder for every later test.
    /// </summary>
    static void Publish(string name, int version)
    {
        string server = Folder(name, "system/l2.exe", "exe", "system/b.dll", "new", "data/c.dat", "added");
        UpdateServer.Program.Publish(server, version.ToString(), Served);
    }

    [Fact]
    public void StartOpensWindowThatSearchesByItself()
    {
        // With the key removed no client is found, so automatic update stays disabled.
        MainForm f = Open(null);
        Assert.Equal("번개 서버 설치", OnUi(() => f.Text));
        Assert.True(OnUi(() => f.Visible));
        Assert.StartsWith("설치된 리니지2를 찾지 못했습니다.", Text(f, "lblStatus"));
        Assert.False(Enabled(f, "btnAuto"));
        Close(f);
    }

    [Fact]
    public void DetectionFindsClientNamedByRegistry()
    {
        string client = Folder("detected", "system/l2.exe", "exe");
        MainForm f = Open(client);
        Assert.Equal(client, Text(f, "txtPath"));
        Assert.True(Enabled(f, "btnAuto"));
        Assert.True(Enabled(f, "btnStart"));
        Close(f);
    }

    [Fact]
    public void UpdateReplacesChangedAndMissingFiles()
    {
        Publish("server-update", 2);
        // Against the server tree l2.exe matches, b.dll differs and c.dat is missing, so two files
        // are renewed: b.dll and c.dat.
        string client = Folder("update", "system/l2.exe", "exe", "system/b.dll", "old");
        // An old timestamp on the matching l2.exe shows it was left untouched.
        DateTime stamp = new DateTime(2020, 1, 1);
        File.SetLastWriteTime(Path.Combine(client, "system/l2.exe"), stamp);
        SetVersion(client, 1);
        MainForm f = Open(client);
        Click(f, "btnAuto");
        Assert.Equal("업데이트 완료 (2개 갱신)", Text(f, "lblStatus"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(client, "system/b.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(client, "data/c.dat")));
        Assert.Equal(stamp, File.GetLastWriteTime(Path.Combine(client, "system/l2.exe")));
        Assert.Equal("2", Version(client));
        Close(f);
    }

    [Fact]
    public void UpdateErrorPaths()
    {
        Publish("server-errors", 2);
        // already up to date: nothing is downloaded
        string client = Folder("current", "system/l2.exe", "exe", "system/b.dll", "old");
        SetVersion(client, 2);
        MainForm f = Open(client);
        Click(f, "btnAuto");
        Assert.Equal("이미 최신 상태입니다.", Text(f, "lblStatus"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(client, "system/b.dll")));
        Close(f);

        // a zip that the server lacks: the others are updated, the version stays
        File.Delete(Path.Combine(Served, "zips/data/c.dat.zip"));
        client = Folder("missing-zip", "system/l2.exe", "exe", "system/b.dll", "old");
        SetVersion(client, 1);
        f = Open(client);
        Click(f, "btnAuto");
        Assert.Equal("new", File.ReadAllText(Path.Combine(client, "system/b.dll")));
        Assert.False(File.Exists(Path.Combine(client, "data/c.dat")));
        Assert.Equal("1", Version(client));
        Close(f);

        // a path that climbs out of the folder is refused, even where the server has its zip
        Publish("server-errors", 2);
        File.AppendAllText(Path.Combine(Served, "filelist.txt"), new string('0', 64) + "\t../outside.dat\n");
        // Copied to the root of Served, where zips/ joined with ../outside.dat.zip resolves, so
        // the server could answer that request.
        File.Copy(Path.Combine(Served, "zips/system/b.dll.zip"), Path.Combine(Served, "outside.dat.zip"), true);
        // Every listed file already matches, so the climbing entry is the only one left to fetch;
        // outside.dat sits one level above the client, where ../outside.dat points.
        client = Folder("climb/client", "system/l2.exe", "exe", "system/b.dll", "new", "data/c.dat", "added");
        string outside = Folder("climb", "outside.dat", "keep");
        SetVersion(client, 1);
        f = Open(client);
        Click(f, "btnAuto");
        Assert.Equal("keep", File.ReadAllText(Path.Combine(outside, "outside.dat")));
        Assert.Equal("1", Version(client));
        Close(f);
    }

    /// <summary>
    /// Sets the private installDir directly, then checks that the full zip was removed, its files
    /// extracted and the version set to 3.
    /// </summary>
    static MainForm FreshInstall(string dir)
    {
        MainForm f = Open(null);
        typeof(MainForm).GetField("installDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, dir);
        Click(f, "btnFresh");
        Assert.False(File.Exists(Path.Combine(dir, UpdateServer.Program.FULL_CLIENT_NAME)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "system/b.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(dir, "data/c.dat")));
        Assert.Equal("3", Version(dir));
        return f;
    }

    [Fact]
    public void FreshInstallDownloadsWholeClient()
    {
        Publish("server-fresh", 3);
        string dir = Folder("fresh");
        MainForm f = FreshInstall(dir);
        Assert.True(Enabled(f, "btnStart"));
        Close(f);
        // again over the installed files, with the whole zip left by an install whose extraction failed
        File.WriteAllText(Path.Combine(dir, "system/b.dll"), "old");
        File.Copy(Path.Combine(Served, UpdateServer.Program.FULL_CLIENT_NAME), Path.Combine(dir, UpdateServer.Program.FULL_CLIENT_NAME));
        Close(FreshInstall(dir));
    }

    [Fact]
    public void FreshInstallResumesPartialDownload()
    {
        Publish("server-resume", 3);
        string full = Path.Combine(Served, UpdateServer.Program.FULL_CLIENT_NAME);
        byte[] zip = File.ReadAllBytes(full);
        // The client keeps the first half; the server's first half is then zeroed, so good files
        // come only from asking for the rest with a byte range and joining it to the local half.
        int half = zip.Length / 2;
        string dir = Folder("resume");
        using (FileStream fs = File.Create(Path.Combine(dir, UpdateServer.Program.FULL_CLIENT_NAME))) fs.Write(zip, 0, half);
        // the served first part is spoilt: only a download of the rest gives whole files
        Array.Clear(zip, 0, half);
        File.WriteAllBytes(full, zip);
        Close(FreshInstall(dir));
    }

    [Fact]
    public void StartGameRunsClientWithServerAddress()
    {
        // The empty system/x file only makes the system folder that l2.exe is copied into.
        string client = Folder("start", "system/x", "");
        string exe = Path.Combine(client, "system/l2.exe");
        // The path climbs four levels from the test output folder to the stub executable.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/l2.exe"), exe);
        MainForm f = Open(client);
        // Clicked directly rather than through Click, which waits on busy.
        OnUi(() => { ((Button)Field<Control>(f, "btnStart")).PerformClick(); return 0; });
        string log = Path.Combine(client, "system/l2.log");
        // The log is complete once it holds two lines: the server address line and the system
        // folder path.
        Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        Assert.Equal(new[] { "IP=l2.gameserver.example", Path.Combine(client, "system") }, File.ReadAllLines(log));
        // The form disposes itself after starting the game, so no Close call follows.
        Assert.True(OnUi(() => f.IsDisposed));
    }
}
