/*
 * Runs the built PatchInstaller.exe under mono as a user does, always with --silent, against install
 * folders made in a temp folder, with HOME pointed there too so Mono's registry and
 * LocalApplicationData stay inside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

public abstract class InstallerRun : IDisposable {
    /// <summary>
    /// The installer is located next to the test binaries, so the build must copy it there; both
    /// the process runs and the reflection use this one file.
    /// </summary>
    private static readonly string Exe=Path.Combine(AppContext.BaseDirectory,"PatchInstaller.exe");
    /// <summary>
    /// Loaded once per test class and shared by all tests, for reading the embedded payload and for
    /// calling private methods by reflection.
    /// </summary>
    protected static readonly Assembly Installer=Assembly.LoadFrom(Exe);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder; it is not
    /// created here but by the helpers below or by the installer.
    /// </summary>
    protected readonly string temp=Path.Combine(Path.GetTempPath(),"patch-test-"+Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Errors are swallowed because a test may never create the folder, or a process may still hold
    /// files in it.
    /// </summary>
    public virtual void Dispose() { try { Directory.Delete(temp,true); } catch {} }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path, so the parent of tests/ is the
    /// repository root, where stubs/ is found.
    /// </summary>
    protected static string Repo([CallerFilePath] string file="") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file),"..")); }

    /// <summary>
    /// Builds a folder with the data subfolder and two empty marker files; the update test shows
    /// that a folder with only the data subfolder is rejected.
    /// </summary>
    protected string MakeRoot(string name) {
        string root=Path.Combine(temp,name);
        Directory.CreateDirectory(Path.Combine(root,"用户数据"));
        File.WriteAllText(Path.Combine(root,"轻语AI.exe"),""); File.WriteAllText(Path.Combine(root,"application.dat"),"");
        return root;
    }

    protected string MakeDir(string name) { return Directory.CreateDirectory(Path.Combine(temp,name)).FullName; }

    /// <summary>
    /// Exit code 0 means success and 1 means failure in these tests; the working directory matters
    /// because a run with no target installs into it.
    /// </summary>
    protected int Run(string cwd, params string[] args) {
        ProcessStartInfo start=new ProcessStartInfo("mono");
        start.ArgumentList.Add(Exe);
        foreach(string arg in args) start.ArgumentList.Add(arg);
        // Appended last, after any test arguments.
        start.ArgumentList.Add("--silent");
        start.WorkingDirectory=cwd;
        start.Environment["HOME"]=Path.Combine(temp,"home");
        // Removed so Mono derives LocalApplicationData from HOME and not from the caller's
        // environment.
        start.Environment.Remove("XDG_DATA_HOME");
        using(Process p=Process.Start(start)) { p.WaitForExit(); return p.ExitCode; }
    }

    /// <summary>The payload's entries in the order the installer copies them.</summary>
    protected static List<string> Entries() {
        List<string> entries=new List<string>();
        // Entries with an empty Name are directory entries and are skipped; backslashes become '/'
        // so tests can match paths like "用户数据/workflows/".
        using(ZipArchive archive=new ZipArchive(Installer.GetManifestResourceStream("patch-payload.zip"),ZipArchiveMode.Read))
            foreach(ZipArchiveEntry e in archive.Entries) if(!String.IsNullOrEmpty(e.Name)) entries.Add(e.FullName.Replace('\\','/'));
        return entries;
    }

    protected static string Live(string root, string rel) { return Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)); }

    /// <summary>
    /// Staging folders must be gone after both success and rollback.
    /// </summary>
    protected static void AssertNoStage(string root) { Assert.Empty(Directory.GetDirectories(Path.Combine(root,"用户数据"),"patch-stage-*")); }
}

public class InstallerTests : InstallerRun {
    [Fact]
    public void InstallsIntoTheFolderItIsRunFrom() {
        string root=MakeRoot("app");
        string plugin=Live(root,"用户数据/config/video_plugins/qingyu-seedance-flash-720p/main.py");
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)); File.WriteAllText(plugin,"old");
        // No target argument, so the installer uses the working directory, root.
        Assert.Equal(0,Run(root));
        foreach(string rel in Entries()) Assert.True(File.Exists(Live(root,rel)),rel);
        Assert.NotEqual("old",File.ReadAllText(plugin));
        // The replaced file's old content is kept under a backup folder that mirrors its relative
        // path.
        Assert.Equal("old",File.ReadAllText(Live(root,"用户数据/patch-backup-0.3.90.183/用户数据/config/video_plugins/qingyu-seedance-flash-720p/main.py")));
        AssertNoStage(root);
    }

    [Fact]
    public void UpdateOfAFolderFailingTheRootTestWritesNothing() {
        string target=MakeDir("notroot"); Directory.CreateDirectory(Path.Combine(target,"用户数据"));
        string cwd=MakeDir("cwd");
        // The error log goes to the working directory, not the rejected target.
        Assert.Equal(1,Run(cwd,"--update",target));
        Assert.Contains("自动更新指定的安装目录不存在",File.ReadAllText(Path.Combine(cwd,"更新错误.log")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(target,"用户数据")));
    }

    [Fact]
    public void AFailureMidwayRollsBack() {
        List<string> entries=Entries();
        string root=MakeRoot("app");
        // first avoids workflows because an existing workflow file is left alone, so it would not
        // show a restore; blocked is last in copy order, so every earlier copy has happened when
        // it fails.
        string first=entries.Find(rel => rel.IndexOf("/workflows/")<0), blocked=entries[entries.Count-1];
        Directory.CreateDirectory(Path.GetDirectoryName(Live(root,first))); File.WriteAllText(Live(root,first),"old");
        // A folder where the last file must go makes its copy throw after the others are written.
        Directory.CreateDirectory(Live(root,blocked));
        Assert.Equal(1,Run(root,"--isolated-test"));
        // Rollback restores the overwritten file and deletes every file that was newly created.
        Assert.Equal("old",File.ReadAllText(Live(root,first)));
        foreach(string rel in entries) if(rel!=first) Assert.False(File.Exists(Live(root,rel)),rel);
        AssertNoStage(root);
        Assert.True(File.Exists(Path.Combine(root,"更新错误.log")));
    }

    [Fact]
    public void AnExistingWorkflowIsKept() {
        string root=MakeRoot("app");
        string workflow=Live(root,"用户数据/workflows/comfyui-local.json");
        Directory.CreateDirectory(Path.GetDirectoryName(workflow)); File.WriteAllText(workflow,"mine");
        // --isolated-test still installs but, as the uninstall test shows, writes no uninstall
        // record.
        Assert.Equal(0,Run(root,"--isolated-test"));
        Assert.Equal("mine",File.ReadAllText(workflow));
        // An untouched file gets no backup.
        Assert.False(File.Exists(Live(root,"用户数据/patch-backup-0.3.90.183/用户数据/workflows/comfyui-local.json")));
    }

    [Fact]
    public void TheUninstallRecordIsWrittenUnlessIsolated() {
        // Mono keeps CurrentUser registry keys as values.xml files under HOME/.mono/registry, with
        // lower-cased key names.
        string values=Path.Combine(temp,"home",".mono","registry","CurrentUser","software","microsoft","windows","currentversion","uninstall","aiqingyu041","values.xml");
        string root=MakeRoot("app");
        Assert.Equal(0,Run(root,"--isolated-test"));
        Assert.False(File.Exists(values));
        // The same root is installed again without isolation, and only this run writes the record.
        Assert.Equal(0,Run(root));
        string xml=File.ReadAllText(values);
        foreach(string text in new string[] { "\"DisplayName\"","\"NoModify\"","\"NoRepair\"","\"UninstallString\"",">"+root+"<",">0.3.90.183<" }) Assert.Contains(text,xml);
    }

    [Fact]
    public void PathRules() {
        Type type=Installer.GetType("PatchInstaller");
        Func<string,string,string> safeTarget=(root, rel) => {
            // The private static method is invoked and TargetInvocationException is unwrapped, so
            // a rejection returns its message.
            try { return (string)type.GetMethod("SafeTarget",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[] { root,rel }); }
            catch(TargetInvocationException err) { return err.InnerException.Message; }
        };
        Func<string,bool> createOnly=rel => (bool)type.GetMethod("CreateOnly",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[] { rel });
        string app=Path.Combine(temp,"app");
        Assert.Equal(Path.Combine(app,"a","b.txt"),safeTarget(app,"a/b.txt"));
        Assert.Equal("更新包包含非法路径。",safeTarget(app,"/etc/passwd"));
        Assert.Equal("更新包路径超出安装目录。",safeTarget(app,"a/../../x"));
        // "../app2" shares the prefix "app" with the root, so a plain string-prefix check would
        // wrongly accept it.
        Assert.Equal("更新包路径超出安装目录。",safeTarget(app,"../app2/x"));
        Assert.Equal("更新包不能覆盖插件配置文件。",safeTarget(app,"用户数据/config/video_plugins/p/config.json"));
        Assert.True(createOnly("用户数据/workflows/x.json"));
        Assert.True(createOnly("a/assets/x"));
        // An assets folder counts only below the top level, as "a/assets/x" does.
        Assert.False(createOnly("assets/x"));
    }
}

/// <summary>
/// Turns off parallel runs so no other test's process is visible to the installer while these run.
/// </summary>
[CollectionDefinition("running copies",DisableParallelization=true)]
public class RunningCopies {}

/// <summary>Starts the stand-in app from stubs/, so these tests run alone: the installer looks at every running copy.</summary>
[Collection("running copies")]
public class RunningCopyTests : InstallerRun {
    private readonly List<Process> copies=new List<Process>();

    public override void Dispose() {
        // Kill throws if the copy has already exited, which is expected after a successful update;
        // Dispose still runs.
        foreach(Process p in copies) { try { p.Kill(); p.WaitForExit(); } catch {} p.Dispose(); }
        base.Dispose();
    }

    private string StartCopy(string name) {
        string root=Path.Combine(temp,name);
        // The script must exit 0 before the copy is started directly from its folder.
        using(Process make=Process.Start("bash",new string[] { Path.Combine(Repo(),"stubs","make-install.sh"),root })) { make.WaitForExit(); Assert.Equal(0,make.ExitCode); }
        copies.Add(Process.Start(Path.Combine(root,"轻语AI.exe")));
        return root;
    }

    [Fact]
    public void TheRunningCopyIsFoundAndStopped() {
        string root=StartCopy("app");
        // Run from an unrelated folder, so the install folder can only come from the running copy.
        Assert.Equal(0,Run(MakeDir("cwd"),"--isolated-test"));
        foreach(string rel in Entries()) Assert.True(File.Exists(Live(root,rel)),rel);
        // The stopped copy must exit within five seconds.
        Assert.True(copies[0].WaitForExit(5000));
    }

    [Fact]
    public void TwoRunningCopiesStopTheUpdate() {
        string one=StartCopy("one"), two=StartCopy("two");
        string cwd=MakeDir("cwd");
        Assert.Equal(1,Run(cwd,"--isolated-test"));
        Assert.Contains("多份",File.ReadAllText(Path.Combine(cwd,"更新错误.log")));
        // With two copies the installer writes nothing, not even a staging folder, into either
        // install.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(one,"用户数据")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(two,"用户数据")));
    }
}
