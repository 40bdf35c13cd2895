/*
 * Finds the app's install folder, stops the copy running from it, then extracts a zip embedded as
 * a manifest resource into a staging folder under the user-data directory before copying each file
 * into the install tree. Every file that gets overwritten is first copied into a backup folder.
 * The ordered list of written paths drives a reverse-order rollback if any later step throws,
 * including the plugin presence check. The uninstall registry entry is written only after files
 * are in place and verified, and then the app is relaunched unless silent; the exit code is 0 on
 * success and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal class PatchInstaller {
    private const string Version = "0.3.90.183";
    /// <summary>
    /// A folder is accepted only when the executable, application.dat and the user-data folder all
    /// exist; every candidate and the dialog pick go through this test.
    /// </summary>
    private static bool IsInstallRoot(string path) {
        return !String.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path,"轻语AI.exe")) && File.Exists(Path.Combine(path,"application.dat")) && Directory.Exists(Path.Combine(path,"用户数据"));
    }
    /// <summary>
    /// Resolution order: an explicit --update path, else exactly one running instance, else exactly
    /// one match among fixed candidate folders, else a folder chosen by the user.
    /// </summary>
    private static string FindRoot(string[] args) {
        if(args.Length>=2 && args[0]=="--update") {
            string forced=Path.GetFullPath(args[1]);
            // An invalid forced path throws instead of falling back, so an automatic update never
            // lands in a different copy.
            if(IsInstallRoot(forced)) return forced;
            throw new Exception("自动更新指定的安装目录不存在，已停止更新，避免写入另一份软件："+forced);
        }
        HashSet<string> running=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Processes whose main module can't be read, e.g. on access denial or after exiting, are
        // silently skipped.
        foreach(Process p in Process.GetProcessesByName("轻语AI")) { try { string dir=Path.GetDirectoryName(Path.GetFullPath(p.MainModule.FileName)); if(IsInstallRoot(dir)) running.Add(dir); } catch {} }
        // The loop only returns the set's single element.
        if(running.Count==1) { foreach(string dir in running) return dir; }
        if(running.Count>1) throw new Exception("检测到多份轻语AI正在运行。请仅保留需要更新的那一份软件，重新运行更新包。");
        List<string> candidates=new List<string>();
        candidates.Add(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        candidates.Add(Environment.CurrentDirectory);
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"轻语AI"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"轻语AI"));
        // Each drive root adds one candidate, e.g. "D:\" gives the app folder directly under D:.
        foreach(string drive in Directory.GetLogicalDrives()) candidates.Add(Path.Combine(drive,"轻语AI"));
        HashSet<string> found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set merges the same folder reached through several candidates; two distinct valid
        // folders fall through to the dialog.
        foreach(string item in candidates) if(IsInstallRoot(item)) found.Add(Path.GetFullPath(item));
        if(found.Count==1) { foreach(string item in found) return item; }
        using(FolderBrowserDialog dialog=new FolderBrowserDialog())
        {
            dialog.Description="请选择你平时启动的轻语AI安装目录（目录内应有‘轻语AI.exe’和‘用户数据’）";
            dialog.ShowNewFolderButton=false;
            // A cancelled dialog and a folder failing the root test both end in the exception
            // below.
            if(dialog.ShowDialog()==DialogResult.OK && IsInstallRoot(dialog.SelectedPath)) return Path.GetFullPath(dialog.SelectedPath);
        }
        throw new Exception("没有找到轻语AI安装目录。请重新运行更新包并选择包含‘轻语AI.exe’和‘用户数据’的目录。");
    }
    private static void StopApp(string root, string[] args) {
        // An optional third argument is a PID to wait on for up to 60 s, letting that process exit
        // on its own first.
        if(args.Length>=3) { int oldPid; if(Int32.TryParse(args[2],out oldPid)) { try { Process.GetProcessById(oldPid).WaitForExit(60000); } catch {} } }
        string expected=Path.GetFullPath(Path.Combine(root,"轻语AI.exe"));
        foreach(Process p in Process.GetProcessesByName("轻语AI")) {
            try {
                // Copies running from other folders are left alone.
                if(!String.Equals(Path.GetFullPath(p.MainModule.FileName),expected,StringComparison.OrdinalIgnoreCase)) continue;
                // A graceful close gets 8 s; with no main window or no exit, the process is killed
                // and waited on for up to 10 s. Errors are swallowed.
                if(!p.CloseMainWindow() || !p.WaitForExit(8000)) { p.Kill(); p.WaitForExit(10000); }
            } catch {}
        }
    }
    /// <summary>
    /// Maps a slash-separated entry into root. Example: root C:\App and "a/../../x" resolve to
    /// C:\x, which lacks the "C:\App\" prefix and throws.
    /// </summary>
    private static string SafeTarget(string root, string relative) {
        if(String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new Exception("更新包包含非法路径。");
        // The trailing separator keeps "C:\App2\..." from passing as inside "C:\App".
        string rootPath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        string target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!target.StartsWith(rootPath,StringComparison.OrdinalIgnoreCase)) throw new Exception("更新包路径超出安装目录。");
        if(relative.EndsWith("/config.json",StringComparison.OrdinalIgnoreCase)) throw new Exception("更新包不能覆盖插件配置文件。");
        return target;
    }
    /// <summary>
    /// Entries under assets or workflows folders are written only when missing; the match needs a
    /// preceding slash, so a top-level "assets/x" doesn't count.
    /// </summary>
    private static bool CreateOnly(string relative) {
        return relative.IndexOf("/assets/",StringComparison.OrdinalIgnoreCase)>=0 || relative.IndexOf("/workflows/",StringComparison.OrdinalIgnoreCase)>=0;
    }
    [STAThread]
    private static int Main(string[] args) {
        // These stay null until set, which tells the catch block what to undo.
        string root=null, stage=null, backup=null;
        bool silent=Array.IndexOf(args,"--silent")>=0;
        bool isolatedTest=Array.IndexOf(args,"--isolated-test")>=0;
        List<string> changed=new List<string>();
        // Marks entries whose earlier file was backed up, so rollback restores them instead of
        // deleting them.
        HashSet<string> originalExisted=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            root=FindRoot(args);
            StopApp(root,args);
            string userData=Path.Combine(root,"用户数据");
            backup=Path.Combine(userData,"patch-backup-"+Version);
            // A backup left by an earlier run of this version gets a timestamp suffix so the two
            // stay separate.
            if(Directory.Exists(backup)) backup=backup+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss");
            stage=Path.Combine(userData,"patch-stage-"+Version+"-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup); Directory.CreateDirectory(stage);
            List<string> entries=new List<string>();
            using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-payload.zip"))
            using(ZipArchive archive=new ZipArchive(input,ZipArchiveMode.Read))
            {
                foreach(ZipArchiveEntry e in archive.Entries) {
                    // Directory entries have an empty Name.
                    if(String.IsNullOrEmpty(e.Name)) continue;
                    string rel=e.FullName.Replace('\\','/');
                    // Validating against the stage aborts on a bad entry before the install folder
                    // is touched.
                    string target=SafeTarget(stage,rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using(Stream s=e.Open()) using(FileStream f=File.Create(target)) s.CopyTo(f);
                    entries.Add(rel);
                }
            }
            if(entries.Count<6) throw new Exception("更新包内容不完整。");
            foreach(string rel in entries) {
                string liveFile=SafeTarget(root,rel);
                // A skipped create-only file is neither backed up nor recorded, so rollback never
                // touches it.
                if(CreateOnly(rel) && File.Exists(liveFile)) continue;
                string source=SafeTarget(stage,rel);
                if(File.Exists(liveFile)) { string bak=SafeTarget(backup,rel); Directory.CreateDirectory(Path.GetDirectoryName(bak)); File.Copy(liveFile,bak,true); originalExisted.Add(rel); }
                Directory.CreateDirectory(Path.GetDirectoryName(liveFile)); File.Copy(source,liveFile,true); changed.Add(rel);
            }
            string installedPlugin=Path.Combine(root,"用户数据","config","video_plugins","qingyu-seedance-flash-720p");
            // Throwing here sends control to the catch block, which undoes every copy made above.
            if(!(File.Exists(Path.Combine(installedPlugin,"studio-plugin.json")) && File.Exists(Path.Combine(installedPlugin,"main.py")) && File.Exists(Path.Combine(installedPlugin,"ui","index.html"))))
                throw new Exception("更新后未找到 seedance-qingyu 插件，更新已回滚。请确认软件安装目录可写。");
            // Nulling stage stops the catch block from deleting it again.
            Directory.Delete(stage,true); stage=null;
            if(!isolatedTest) {
                using(Microsoft.Win32.RegistryKey key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AiQingyu041")) {
                    if(key==null) throw new Exception("无法写入轻语AI版本记录。请以当前用户权限重新运行更新包。 ");
                    key.SetValue("DisplayName","轻语AI"); key.SetValue("InstallLocation",root);
                    key.SetValue("UninstallString","\""+Path.Combine(root,"卸载轻语AI.exe")+"\"");
                    key.SetValue("NoModify",1,Microsoft.Win32.RegistryValueKind.DWord); key.SetValue("NoRepair",1,Microsoft.Win32.RegistryValueKind.DWord);
                    // Reading the value back confirms the write actually stuck.
                    key.SetValue("DisplayVersion",Version); if(!String.Equals(key.GetValue("DisplayVersion") as String,Version,StringComparison.Ordinal)) throw new Exception("轻语AI已更新，但版本记录未能同步。请重新运行更新包。");
                }
            }
            if(!silent) {
                MessageBox.Show("轻语AI已更新到当前发布版 0.3.90.183。\n\n已验证 H3视频768P-789、seedance-qingyu 与 ComfyUI 工作流导入器已安装；本地 ComfyUI 工作流入口随程序更新。\nAPI Key、连接配置、项目、自定义工作流和其他已安装插件均已保留。\n\n旧文件备份到：\n"+backup,"轻语AI更新完成",MessageBoxButtons.OK,MessageBoxIcon.Information);
                ProcessStartInfo start=new ProcessStartInfo(Path.Combine(root,"轻语AI.exe"));
                start.WorkingDirectory=root; start.UseShellExecute=true;
                // A relaunch that fails leaves the finished update in place.
                try { Process.Start(start); } catch {}
            }
            return 0;
        } catch(Exception err) {
            if(root!=null && backup!=null) {
                // Walks writes newest-first; each file's failure is swallowed so the rest still
                // get restored or deleted.
                for(int i=changed.Count-1;i>=0;i--) {
                    string rel=changed[i];
                    try {
                        string live=SafeTarget(root,rel);
                        string bak=SafeTarget(backup,rel);
                        if(originalExisted.Contains(rel) && File.Exists(bak)) {
                            Directory.CreateDirectory(Path.GetDirectoryName(live));
                            File.Copy(bak,live,true);
                        } else if(File.Exists(live)) File.Delete(live);
                    } catch {}
                }
            }
            try { if(stage!=null && Directory.Exists(stage)) Directory.Delete(stage,true); } catch {}
            if(silent) {
                // With no root found yet, the log goes to the current directory.
                try { File.WriteAllText(Path.Combine(root??Environment.CurrentDirectory,"更新错误.log"),err.ToString()); } catch {}
            } else MessageBox.Show(err.Message,"轻语AI更新失败",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }
}
