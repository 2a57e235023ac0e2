/*
 * Installs or removes a per-user application under the local application data Programs folder.
 * Before anything else, Run reads the --uninstall, --test and --silent switches into shared static
 * fields. Install checks prerequisites and the target path, unpacks an embedded zip into a fresh
 * staging folder, and verifies each file against the manifest's SHA-256 hashes. It then swaps
 * staging into place, keeping a backup that is restored if a later step throws. Uninstall stops
 * the client, asks it to clean up, and deletes only manifest-listed files, stopping at any
 * directory or file link. Execute wraps both paths and turns any exception into a log, a message
 * and exit code 1.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
internal static class Setup{
/// <summary>
/// Exe is this assembly's own path; Run compares it with target to tell whether the uninstaller is
/// running from inside the folder it must delete.
/// </summary>
static string Local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Exe=Assembly.GetExecutingAssembly().Location;
/// <summary>
/// Marker is the exact text written to app.marker, and ValidateExisting refuses any existing target
/// whose marker is absent or different, so only a folder this installer wrote is replaced or
/// removed.
/// </summary>
const string Product="ValsaNo",Marker="dorlarex-windows-application-v1";
/// <summary>
/// These are set once in Run from the command line and read by every other method, so Run must come
/// before Install or Uninstall.
/// </summary>
static bool test,silent,uninstall;static string target,regName,shortcutName;
/// <summary>
/// A reparse point covers symbolic links and junctions; callers use this to stop rather than follow
/// a link out of the install tree.
/// </summary>
static bool IsLink(string path){return (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;}
static bool RuntimePresent(){foreach(RegistryHive h in new[]{RegistryHive.LocalMachine,RegistryHive.CurrentUser})foreach(RegistryView v in new[]{RegistryView.Registry32,RegistryView.Registry64})using(RegistryKey k=RegistryKey.OpenBaseKey(h,v),c=k.OpenSubKey("Software\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")){Version parsed;if(c!=null&&Version.TryParse(Convert.ToString(c.GetValue("pv")),out parsed)&&parsed>new Version(0,0,0,0))return true;}return false;}

/// <summary>
/// The path must match the expected Programs subfolder after normalisation, ignoring case and
/// trailing backslashes. It then walks from the path up to its root, and an existing linked folder
/// at any level throws.
/// </summary>
static void CheckPath(string path){string expected=Path.GetFullPath(Path.Combine(Local,"Programs",test?"ValsaNoTest":Product));string full=Path.GetFullPath(path);if(!String.Equals(full.TrimEnd('\\'),expected.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new Exception("安装路径校验失败");for(string probe=path;!String.IsNullOrEmpty(probe);probe=Path.GetDirectoryName(probe)){if(Directory.Exists(probe)&&IsLink(probe))throw new Exception("安装路径不能包含目录链接");}}
/// <summary>
/// Embedded quotes are stripped rather than escaped, so the result is always one quoted token: C:\A
/// B\x.exe becomes "C:\A B\x.exe".
/// </summary>
static string Quote(string value){return "\""+value.Replace("\"","")+"\"";}
/// <summary>
/// Only processes whose main module is this target's executable count, and ones whose module can't
/// be read are skipped. A running client gets --quit and up to 10 seconds, then is polled 40 times
/// at 250 ms, about 10 seconds more, before this throws.
/// </summary>
static void StopApp(){string executable=Path.Combine(target,"ValsaNo.exe");if(!File.Exists(executable))return;bool running=false;foreach(Process p in Process.GetProcessesByName(Product)){try{if(String.Equals(p.MainModule.FileName,executable,StringComparison.OrdinalIgnoreCase))running=true;}catch{}p.Dispose();}if(!running)return;using(Process shutdown=Process.Start(new ProcessStartInfo(executable,"--quit"){UseShellExecute=false,CreateNoWindow=true})){shutdown.WaitForExit(10000);}for(int i=0;i<40;i++){bool held=false;foreach(Process p in Process.GetProcessesByName(Product)){try{if(String.Equals(p.MainModule.FileName,executable,StringComparison.OrdinalIgnoreCase))held=true;}catch{}p.Dispose();}if(!held)return;Thread.Sleep(250);}throw new Exception("快连连仍在运行，请退出后重试。");}
static string ShortcutPath(bool desktop){return Path.Combine(Environment.GetFolderPath(desktop?Environment.SpecialFolder.Desktop:Environment.SpecialFolder.Programs),shortcutName+".lnk");}
/// <summary>
/// The WScript.Shell COM object is used late-bound through dynamic, and both COM objects are
/// released explicitly once the link is saved.
/// </summary>
static void Shortcut(bool desktop){Type shellType=Type.GetTypeFromProgID("WScript.Shell");dynamic shell=Activator.CreateInstance(shellType);dynamic link=shell.CreateShortcut(ShortcutPath(desktop));link.TargetPath=Path.Combine(target,"ValsaNo.exe");link.WorkingDirectory=target;link.Description="syvezo";link.IconLocation=Path.Combine(target,"ValsaNo.exe")+",0";link.Save();Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);}
/// <summary>
/// Written under the current user's hive, so no elevation is needed. Test installs append --test to
/// both uninstall commands so the uninstaller resolves the test folder. EstimatedSize is in
/// kilobytes, hence dividing Estimate's byte total by 1024.
/// </summary>
static void Register(){using(RegistryKey k=Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"+regName)){k.SetValue("DisplayName",shortcutName);k.SetValue("DisplayVersion","0.1.9");k.SetValue("Publisher","syvezo");k.SetValue("InstallLocation",target);k.SetValue("DisplayIcon",Path.Combine(target,"ValsaNo.exe"));k.SetValue("UninstallString",Quote(Path.Combine(target,"Uninstall.exe"))+" --uninstall"+(test?" --test":""));k.SetValue("QuietUninstallString",Quote(Path.Combine(target,"Uninstall.exe"))+" --uninstall --silent"+(test?" --test":""));k.SetValue("NoModify",1,RegistryValueKind.DWord);k.SetValue("NoRepair",1,RegistryValueKind.DWord);k.SetValue("EstimatedSize",Estimate(target)/1024,RegistryValueKind.DWord);}}
/// <summary>
/// The total is capped at int.MaxValue before the cast so a large tree can't wrap negative.
/// </summary>
static int Estimate(string dir){long total=0;foreach(string f in Directory.GetFiles(dir,"*",SearchOption.AllDirectories))total+=new FileInfo(f).Length;return(int)Math.Min(int.MaxValue,total);}
/// <summary>
/// A missing target passes; an existing one must hold app.marker with exactly Marker's text.
/// </summary>
static void ValidateExisting(){if(Directory.Exists(target)&&(!File.Exists(Path.Combine(target,"app.marker"))||File.ReadAllText(Path.Combine(target,"app.marker"))!=Marker))throw new Exception("安装位置已有其他文件，请勿覆盖。");}
/// <summary>
/// The manifest maps relative paths to lowercase hex SHA-256 hashes and must list both executables.
/// Each path must resolve strictly inside dir, so an entry like ..\x is rejected before opening.
/// BitConverter yields AB-CD-…, reshaped to abcd… for an exact comparison.
/// </summary>
static void ValidatePayload(string dir){var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(dir,"manifest.json")));if(!manifest.ContainsKey("ValsaNo.exe")||!manifest.ContainsKey("Uninstall.exe"))throw new Exception("安装清单不完整");foreach(KeyValuePair<string,string>item in manifest){string p=Path.GetFullPath(Path.Combine(dir,item.Key));if(!p.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("安装清单路径错误");using(FileStream s=File.OpenRead(p))using(SHA256 h=SHA256.Create()){string actual=BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();if(actual!=item.Value)throw new Exception("安装文件校验失败，请重新下载安装包。");}}}
/// <summary>
/// Deletes only what the manifest names plus the manifest and marker, leaving any other files
/// behind. Every parent up to and including dir is checked for links first, since the loop runs
/// while the parent is at least as long as dir. Missing files are skipped.
/// </summary>
static void RemoveInstalledFiles(string dir){var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(dir,"manifest.json")));var paths=new List<string>(manifest.Keys);paths.Add("manifest.json");paths.Add("app.marker");foreach(string relative in paths){string p=Path.GetFullPath(Path.Combine(dir,relative));if(!p.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("卸载清单路径错误");for(string parent=Path.GetDirectoryName(p);parent.Length>=dir.Length;parent=Path.GetDirectoryName(parent)){if(Directory.Exists(parent)&&IsLink(parent))throw new Exception("检测到目录链接，已停止卸载");}if(File.Exists(p)){if(IsLink(p))throw new Exception("检测到文件链接，已停止卸载");File.Delete(p);}}RemoveEmptyDirectories(dir);}
/// <summary>
/// Depth-first, so children empty out before their parent is checked; linked subfolders are never
/// entered and so keep their parent in place.
/// </summary>
static void RemoveEmptyDirectories(string dir){foreach(string child in Directory.GetDirectories(dir))if(!IsLink(child))RemoveEmptyDirectories(child);if(Directory.GetFileSystemEntries(dir).Length==0)Directory.Delete(dir);}
/// <summary>
/// The old folder moves to backup only after staging is fully extracted and verified, so a bad
/// payload leaves the old install untouched. Entries ending in / are skipped, and the rest must
/// resolve inside staging. ExtractToFile doesn't overwrite, so a duplicate entry throws. On failure
/// staging is deleted, and backup is moved back only when no new target exists.
/// </summary>
static void Install(){Console.WriteLine("install: requirements");if(!Environment.Is64BitOperatingSystem)throw new Exception("快连连需要 64 位 Windows 10 或 Windows 11。");if(!RuntimePresent()){if(!silent&&MessageBox.Show("需要安装微软 WebView2 运行库。现在打开微软官方下载页面？","syvezo",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");throw new Exception("请安装 WebView2 运行库后重新安装快连连。");}Console.WriteLine("install: target validation");CheckPath(target);ValidateExisting();StopApp();string staging=target+".staging-"+Guid.NewGuid().ToString("N"),backup=target+".backup-"+Guid.NewGuid().ToString("N");bool replaced=false;Console.WriteLine("install: create staging directory");Directory.CreateDirectory(staging);try{using(Stream payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")){if(payload==null)throw new Exception("安装包不完整");using(ZipArchive zip=new ZipArchive(payload,ZipArchiveMode.Read)){foreach(ZipArchiveEntry entry in zip.Entries){string destination=Path.GetFullPath(Path.Combine(staging,entry.FullName));if(!destination.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("安装文件路径不正确");if(entry.FullName.EndsWith("/"))continue;Directory.CreateDirectory(Path.GetDirectoryName(destination));entry.ExtractToFile(destination);}}}ValidatePayload(staging);File.WriteAllText(Path.Combine(staging,"app.marker"),Marker);if(Directory.Exists(target)){Directory.Move(target,backup);replaced=true;}Directory.Move(staging,target);Register();Shortcut(true);Shortcut(false);if(replaced)RemoveInstalledFiles(backup);}catch{if(Directory.Exists(staging))DeleteOwnedTree(staging,Path.GetFullPath(staging));if(replaced&&Directory.Exists(backup)&&!Directory.Exists(target))Directory.Move(backup,target);throw;}}
/// <summary>
/// root is the staging folder; each visited folder must be root or below it and not a link, and any
/// linked file throws, so deletion stays inside that tree.
/// </summary>
static void DeleteOwnedTree(string dir,string root){string full=Path.GetFullPath(dir);if((full!=root&&!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))||IsLink(dir))throw new Exception("目录校验失败");foreach(string file in Directory.GetFiles(dir)){if(IsLink(file))throw new Exception("检测到文件链接，已停止卸载");File.Delete(file);}foreach(string child in Directory.GetDirectories(dir))DeleteOwnedTree(child,root);Directory.Delete(dir);}
/// <summary>
/// The client's --cleanup must exit with code 0 within 10 seconds or nothing is deleted; test runs
/// skip it and the Run-key removal. The false arguments make an already-absent key or value no
/// error.
/// </summary>
static void Uninstall(){CheckPath(target);ValidateExisting();StopApp();string cli=Path.Combine(target,"ValsaNo.exe");if(!test&&File.Exists(cli)){using(Process c=Process.Start(new ProcessStartInfo(cli,"--cleanup"){UseShellExecute=false,CreateNoWindow=true})){c.WaitForExit(10000);if(!c.HasExited||c.ExitCode!=0)throw new Exception("网络设置清理未完成，请重试卸载。");}}if(Directory.Exists(target))RemoveInstalledFiles(target);foreach(bool desktop in new[]{false,true})if(File.Exists(ShortcutPath(desktop)))File.Delete(ShortcutPath(desktop));Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"+regName,false);if(!test){using(RegistryKey k=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",true))if(k!=null)k.DeleteValue(Product,false);}}
/// <summary>
/// The log goes to a product folder under local app data, with a separate name for test runs;
/// failures while logging are swallowed so the original error still reaches the dialog and exit
/// code.
/// </summary>
static int Execute(){try{if(uninstall)Uninstall();else Install();return 0;}catch(Exception e){ReportError(e);try{string dir=Path.Combine(Local,Product);Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,test?"setup-test-error.log":"setup-error.log"),e.ToString());}catch{}if(!silent)MessageBox.Show(e.Message,"syvezo",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
/// <summary>
/// The single-threaded apartment is what Windows Forms and the shortcut's COM object expect.
/// </summary>
[STAThread]static int Main(string[] args){try{return Run(args);}catch(Exception e){ReportError(e);return 1;}}
/// <summary>
/// Message is printed in its own try so the type and HResult still reach stderr if it throws.
/// </summary>
static void ReportError(Exception error){Console.Error.WriteLine(error.GetType().FullName+" ("+error.HResult+")");try{Console.Error.WriteLine(error.Message);}catch{}}
/// <summary>
/// An uninstaller inside the target can't delete itself, so it copies itself to temp, relaunches
/// the copy with the same switches and returns 0. Silent runs skip the window, and --restart
/// launches the client after a successful install. Otherwise the first click runs Execute on the UI
/// thread, and after success the same button opens the client or closes. Closing without success
/// returns 1.
/// </summary>
static int Run(string[] args){test=Array.IndexOf(args,"--test")>=0;silent=Array.IndexOf(args,"--silent")>=0;uninstall=Array.IndexOf(args,"--uninstall")>=0;Console.WriteLine("started; test="+test+"; silent="+silent+"; uninstall="+uninstall);target=Path.Combine(Local,"Programs",test?"ValsaNoTest":Product);regName=test?"ValsaNoTest":Product;shortcutName=test?"快连连测试":"syvezo";if(uninstall&&Exe.StartsWith(target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){string copy=Path.Combine(Path.GetTempPath(),"dorlarex-uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Exe,copy);Process.Start(new ProcessStartInfo(copy,"--uninstall"+(test?" --test":"")+(silent?" --silent":"")){UseShellExecute=false});return 0;}if(silent){int code=Execute();if(code==0&&!uninstall&&Array.IndexOf(args,"--restart")>=0)Process.Start(new ProcessStartInfo(Path.Combine(target,"ValsaNo.exe")){UseShellExecute=false});return code;}Application.EnableVisualStyles();Form form=new Form{Text=uninstall?"卸载快连连":"安装快连连",ClientSize=new Size(440,240),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,Font=new Font("Microsoft YaHei UI",10),BackColor=Color.FromArgb(248,250,255)};Label title=new Label{Text=uninstall?"卸载快连连":"syvezo",Font=new Font("Microsoft YaHei UI",22,FontStyle.Bold),Location=new Point(30,28),Size=new Size(370,50),ForeColor=Color.FromArgb(32,50,77)};Label detail=new Label{Text=uninstall?"退出客户端并移除程序。会员账号和套餐保留。":"安装后可使用原会员账号登录。",Location=new Point(32,92),Size=new Size(370,45),ForeColor=Color.FromArgb(91,109,134)};Button action=new Button{Text=uninstall?"卸载":"安装",Location=new Point(292,170),Size=new Size(116,40),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(40,98,221),ForeColor=Color.White};Button cancel=new Button{Text="取消",Location=new Point(192,170),Size=new Size(86,40),FlatStyle=FlatStyle.Flat};cancel.Click+=(s,e)=>form.Close();int result=1;bool completed=false;action.Click+=(s,e)=>{if(completed){if(!uninstall)Process.Start(Path.Combine(target,"ValsaNo.exe"));form.Close();return;}action.Enabled=false;cancel.Enabled=false;detail.Text=uninstall?"正在卸载…":"正在安装…";form.Refresh();result=Execute();if(result==0){completed=true;detail.Text=uninstall?"已卸载":"安装完成";action.Text=uninstall?"关闭":"打开快连连";action.Enabled=true;}else{action.Enabled=true;cancel.Enabled=true;detail.Text="操作未完成，请重试。";}};form.Controls.AddRange(new Control[]{title,detail,action,cancel});Application.Run(form);return result;}
}
