/*
 * Installs the widget by copying its release files from the running assembly's folder into an
 * "App" subfolder of the settings install directory, then points a Start-menu shortcut at the
 * installed executable, and also the Windows startup command when that command already names the
 * widget. InstallInteractive gathers the real paths and operations and hands them to Install,
 * which receives process checks, shortcut writing, startup reading and writing, and shortcut
 * ownership tests as delegates. Install stages and hash-verifies copies, checks the executable's
 * identity and version, backs up everything it will overwrite, swaps files in, and on any failure
 * undoes its changes in reverse order. The same namespace also holds a per-row UI holder and a
 * palette that maps light-theme hex colours to theme colours through cached bound brushes, which
 * change in place when the theme switches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.RegularExpressions;
namespace UsageWidget {
    public static class WidgetInstallation {
        /// <summary>
        /// Only these names are copied; the executable and its config are required, and the rest
        /// are skipped when absent from the source folder.
        /// </summary>
        private static readonly string[] Files = {"UsageWidget.exe","UsageWidget.exe.config","widget.ico","widget.png","README.txt","THIRD-PARTY-NOTICES.txt"};
        /// <summary>
        /// Built the same way Install builds its target from dataDirectory, so both name the same
        /// file.
        /// </summary>
        public static string InstalledExecutable { get { return Path.Combine(SettingsStore.InstallDirectory,"App","UsageWidget.exe"); } }
        /// <summary>
        /// owner may be null when no window exists; demo only shows a notice and changes nothing.
        /// </summary>
        public static void InstallInteractive(Window owner,bool demo) {
            // With no owner window, the saved settings' language is applied before any message is
            // shown.
            if(owner==null)L.Language=SettingsStore.Load().Language;
            if(demo){Show(owner,"미리보기에서는 파일을 설치하거나 시작프로그램을 변경하지 않습니다.",MessageBoxImage.Information);return;}
            try {
                // The source is the running assembly's folder, so launching this from the
                // installed App folder yields AlreadyInstalled.
                string source=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string startMenu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Nephylo.lnk");
                // The two older shortcut names go in as legacy paths; Install deletes each one
                // only when it targets the installed executable.
                string legacyMenu=Path.Combine(Path.GetDirectoryName(startMenu),"Zaldatra.lnk");
                string previousMenu=Path.Combine(Path.GetDirectoryName(startMenu),"Usage Widget.lnk");
                // Passing null for isOwnedShortcut makes Install fall back to the COM-based
                // IsOwnedShortcut.
                var result=Install(source,SettingsStore.InstallDirectory,startMenu,IsRunning,WriteShortcut,SettingsStore.ReadStartupCommand,SettingsStore.RestoreStartupCommand,legacyMenu,null,new[]{previousMenu});
                Show(owner,result.AlreadyInstalled?"이미 이 PC의 설치 폴더에서 실행 중입니다. 업데이트하려면 최신 Nephylo-Setup.exe를 실행하세요. ZIP의 Install.cmd도 사용할 수 있습니다. 종료 안내가 나오면 위젯을 트레이에서 종료해 주세요.":"설치가 완료되었습니다. 다음부터 시작 메뉴의 Nephylo를 실행하세요.\n\n"+result.ExecutablePath+(result.StartupUpdated?"\n기존 Windows 자동 실행도 설치 경로로 변경했습니다.":"")+"\n기존 연결 정보·설정·사용 이력은 유지됩니다.\n다음 업데이트는 최신 Nephylo-Setup.exe를 실행하면 됩니다.",MessageBoxImage.Information);
            } catch(Exception exception) {
                // Install raises InvalidOperationException for user-facing conditions, so only
                // that message is shown verbatim; any other failure gets generic advice.
                var message=(exception is InvalidOperationException)?exception.Message:"설치하지 못했습니다. 실행 중인 위젯을 트레이에서 종료한 뒤 다시 설치하세요. 계속 실패하면 설치 폴더의 쓰기 권한과 남은 저장 공간을 확인해 주세요.";
                Show(owner,message,MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Message and title both go through L.Text; the two branches differ only in whether the
        /// dialog is parented to owner.
        /// </summary>
        private static void Show(Window owner,string message,MessageBoxImage icon){if(owner==null)MessageBox.Show(L.Text(message),L.Text("Nephylo · 설치"),MessageBoxButton.OK,icon);else MessageBox.Show(owner,L.Text(message),L.Text("Nephylo · 설치"),MessageBoxButton.OK,icon);} 
        /// <summary>
        /// dataDirectory is the root and files land in dataDirectory\App; the delegates carry every
        /// outside effect, so the whole sequence can run against substitutes.
        /// </summary>
        internal static WidgetInstallResult Install(string sourceDirectory,string dataDirectory,string shortcutPath,Func<string,bool> isRunning,Action<string,string> writeShortcut,Func<string> readStartup,Action<string> writeStartup,string legacyShortcutPath=null,Func<string,string,bool> isOwnedShortcut=null,string[] additionalLegacyShortcutPaths=null)
        {
            // Trimming the trailing separator lets "C:\X\App\" compare equal to "C:\X\App" in the
            // no-op check.
            string source=Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string data=Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string destination=Path.Combine(data,"App");
            string target=Path.Combine(destination,"UsageWidget.exe");
            // Re-running from the already-installed tree is a harmless no-op.
            if(string.Equals(source,destination,StringComparison.OrdinalIgnoreCase))return new WidgetInstallResult{AlreadyInstalled=true,ExecutablePath=target};
            // Every path is checked for links before anything is created or written.
            RejectReparsePath(data);RejectReparsePath(source);RejectReparsePath(destination);RejectReparsePath(shortcutPath);
            // Drops null or empty entries, expands to full paths, excludes the main shortcut so it
            // is never deleted right after being written, and merges case-insensitive duplicates;
            // e.g. "a.lnk" plus {"A.LNK", null} leaves one entry.
            string[] legacyPaths=new[]{legacyShortcutPath}.Concat(additionalLegacyShortcutPaths??new string[0]).Where(path=>!string.IsNullOrEmpty(path)).Select(Path.GetFullPath).Where(path=>!string.Equals(path,Path.GetFullPath(shortcutPath),StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach(var legacyPath in legacyPaths)RejectReparsePath(legacyPath);
            if(isOwnedShortcut==null)isOwnedShortcut=IsOwnedShortcut;
            // Checked once before taking the mutex and again just before files are swapped.
            if(isRunning(target))throw RunningError();
            // The session-local named mutex lets only one installer in the session proceed;
            // WaitOne(0) fails at once instead of waiting.
            using(var mutex=new Mutex(false,@"Local\UsageWidget.Install.v1"))
            {
                bool owned=false;
                try{
                    // An abandoned mutex means the previous holder died, and ownership passes to
                    // this thread, so installation continues.
                    try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
                    if(!owned)throw new InvalidOperationException("다른 설치 작업이 진행 중입니다. 설치가 끝난 뒤 다시 실행해 주세요.");
                    Directory.CreateDirectory(data);
                    // A fresh GUID folder per run; DeleteStage later removes it only while it
                    // still has this parent and prefix.
                    string stage=Path.Combine(data,".install-"+Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(stage);
                    // Set when any rollback step fails, so the backups survive for manual
                    // recovery.
                    bool keepBackup=false;
                    var staged=new List<string>();
                    var existed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string priorStartup=null;bool startupChanged=false;bool shortcutChanged=false;bool existingShortcut=false;
                    var oldLegacy=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    var changedLegacy=new List<string>();
                    // Backups live inside the stage folder, so removing the stage also removes
                    // them.
                    string backup=Path.Combine(stage,"previous");Directory.CreateDirectory(backup);
                    try{
                        var copied=new List<string>();
                        foreach(var name in Files){
                            string file=Path.Combine(source,name);string saved=Path.Combine(stage,name);
                            if(!File.Exists(file)){
                                // A release ZIP must carry the executable as well as its config file.
                                if(name=="UsageWidget.exe"||name=="UsageWidget.exe.config")throw new InvalidOperationException("실행 파일과 설정 파일이 모두 필요합니다. 배포 ZIP 전체를 압축 해제한 뒤 설치하세요.");
                                continue;
                            }
                            RejectReparsePath(file);
                            // The cap is 64 × 1024 × 1024 = 67,108,864 bytes per file.
                            if(new FileInfo(file).Length>64L*1024L*1024L)throw new InvalidOperationException("배포 파일 크기를 확인하지 못했습니다. 공식 배포 ZIP을 다시 받아 주세요.");
                            // overwrite is false because the stage folder is new; any existing
                            // file there is an error.
                            File.Copy(file,saved,false);
                            // Compares SHA-256 digests of the source and the staged copy, so a
                            // short or altered copy stops the install.
                            if(Digest(file)!=Digest(saved))throw new IOException("Installation copy verification failed.");
                            copied.Add(name);
                        }
                        // Reject a foreign or older package before replacing an existing working installation.
                        var newVersion=ValidateExecutable(Path.Combine(stage,"UsageWidget.exe"));
                        if(File.Exists(target)){
                            var existingVersion=ValidateExecutable(target);
                            if(existingVersion>newVersion)throw new InvalidOperationException("설치된 위젯이 더 최신 버전입니다. 최신 배포 ZIP을 사용해 주세요.");
                        }
                        foreach(var name in copied){
                            string current=Path.Combine(destination,name);
                            RejectReparsePath(current);
                            if(Directory.Exists(current))throw new IOException("Installation target is not a file.");
                            // Only files about to be replaced are backed up; existed tells
                            // rollback to restore them instead of deleting them.
                            if(File.Exists(current)){File.Copy(current,Path.Combine(backup,name),false);existed.Add(name);}
                        }
                        existingShortcut=File.Exists(shortcutPath);
                        // An existing shortcut that targets another file or carries arguments
                        // aborts before any change is made.
                        if(existingShortcut&&!isOwnedShortcut(shortcutPath,target))throw new InvalidOperationException("시작 메뉴에 다른 앱의 Nephylo 바로가기가 있습니다. 해당 바로가기의 이름을 바꾼 뒤 다시 설치해 주세요.");
                        if(existingShortcut)File.Copy(shortcutPath,Path.Combine(backup,"start-menu.lnk"),false);
                        foreach(var legacyPath in legacyPaths){
                            if(!File.Exists(legacyPath)||!isOwnedShortcut(legacyPath,target))continue;
                            // Backup names count up as entries are added: the first is
                            // legacy-start-menu-0.lnk, the next -1.
                            string savedShortcut=Path.Combine(backup,"legacy-start-menu-"+oldLegacy.Count+".lnk");
                            File.Copy(legacyPath,savedShortcut,false);
                            oldLegacy.Add(legacyPath,savedShortcut);
                        }
                        // Read before any change so rollback can write back exactly this value,
                        // including null.
                        priorStartup=readStartup();
                        if(isRunning(target))throw RunningError();
                        Directory.CreateDirectory(destination);
                        // A name is recorded only after its Replace succeeds, so rollback touches
                        // only swapped files.
                        foreach(var name in copied){Replace(Path.Combine(stage,name),Path.Combine(destination,name));staged.Add(name);}
                        // The flag is set before the call so a half-finished shortcut write is
                        // still rolled back.
                        shortcutChanged=true;writeShortcut(shortcutPath,target);
                        // Only a startup command that already points at some UsageWidget.exe is
                        // rewritten; a missing or unrelated command is left alone.
                        bool updateStartup=IsWidgetStartup(priorStartup);
                        if(updateStartup){startupChanged=true;writeStartup("\""+target+"\"");}
                        // Legacy shortcuts are removed last, and only those that were owned and
                        // backed up.
                        foreach(var legacyPath in legacyPaths)if(oldLegacy.ContainsKey(legacyPath)){File.Delete(legacyPath);changedLegacy.Add(legacyPath);}
                        // The finally below still deletes the stage, including backups, on
                        // success.
                        return new WidgetInstallResult{ExecutablePath=target,StartupUpdated=updateStartup};
                    }catch{
                        // Undo so a failed copy/verify/startup change cannot become a broken install.
                        Action<Action> restore=action=>{try{action();}catch{keepBackup=true;}};
                        foreach(var legacyPath in changedLegacy.AsEnumerable().Reverse()){restore(()=>Restore(oldLegacy[legacyPath],legacyPath));}
                        // Undo in reverse: transient shortcut/logon state first, then app files.
                        if(startupChanged){restore(()=>writeStartup(priorStartup));}
                        // If no shortcut existed before, the newly written one is deleted.
                        if(shortcutChanged){restore(()=>{if(existingShortcut)Restore(Path.Combine(backup,"start-menu.lnk"),shortcutPath);else if(File.Exists(shortcutPath))File.Delete(shortcutPath);});}
                        foreach(var name in staged.AsEnumerable().Reverse()){
                            restore(()=>{string current=Path.Combine(destination,name);
                                if(existed.Contains(name))Restore(Path.Combine(backup,name),current);else if(File.Exists(current))File.Delete(current);});
                        }
                        // The message carries the backup path, and the finally leaves the stage in
                        // place because keepBackup is set.
                        if(keepBackup)throw new InvalidOperationException("설치를 마치지 못해 이전 파일 백업을 보관했습니다. 위젯을 종료한 뒤 다시 설치하세요. 백업 위치: "+backup);
                        // After a clean rollback the original exception propagates unchanged.
                        throw;
                    }finally{if(!keepBackup)DeleteStage(stage,data);}
                }finally{if(owned)mutex.ReleaseMutex();}
            }
        }
        private static InvalidOperationException RunningError(){return new InvalidOperationException("설치된 위젯이 실행 중입니다. 작업 표시줄 트레이의 Nephylo를 종료한 뒤 Install.cmd를 다시 실행해 주세요. 실행 중인 위젯은 강제로 종료하지 않았습니다.");}
        /// <summary>
        /// GetAssemblyName throws for files that are not managed assemblies; the assembly name must
        /// be UsageWidget and the product name one of three accepted values, and the assembly
        /// version is returned for comparison.
        /// </summary>
        private static Version ValidateExecutable(string path){
            // The executable itself must identify as this app before it can replace anything.
            var info=FileVersionInfo.GetVersionInfo(path);AssemblyName name;
            try{name=AssemblyName.GetAssemblyName(path);}catch{throw new InvalidOperationException("Nephylo 배포 파일을 확인하지 못했습니다. 공식 배포 ZIP을 다시 받아 주세요.");}
            if(name.Name!="UsageWidget"||(info.ProductName!="Nephylo"&&info.ProductName!="Zaldatra"&&info.ProductName!="Usage Widget"))throw new InvalidOperationException("Nephylo 배포 파일이 아닙니다. 공식 배포 ZIP을 사용해 주세요.");
            return name.Version;
        }
        /// <summary>
        /// Accepts only a single quoted rooted path to UsageWidget.exe:
        /// "\"C:\X\App\UsageWidget.exe\"" is true, while an unquoted path or one followed by
        /// arguments is false because the last character must be a quote.
        /// </summary>
        private static bool IsWidgetStartup(string command){
            // Length under 3 rules out a bare pair of quotes with nothing between them.
            if(string.IsNullOrEmpty(command)||command.Length<3||command[0]!='"'||command[command.Length-1]!='"') return false;
            string path=command.Substring(1,command.Length-2);
            try{return path.IndexOf('"')<0&&Path.IsPathRooted(path)&&string.Equals(Path.GetFileName(path),"UsageWidget.exe",StringComparison.OrdinalIgnoreCase);}catch{return false;}
        }
        /// <summary>
        /// A process whose module cannot be read because of access rights counts as running, while
        /// one that exits during the check is skipped; only a main module whose full path matches
        /// target counts.
        /// </summary>
        private static bool IsRunning(string target){foreach(var process in Process.GetProcessesByName("UsageWidget")){using(process)try{if(!process.HasExited&&string.Equals(Path.GetFullPath(process.MainModule.FileName),target,StringComparison.OrdinalIgnoreCase))return true;}catch(InvalidOperationException){continue;}catch(System.ComponentModel.Win32Exception){// Elevated/other-account process: do not proceed to overwrite it.
return true;}}return false;}
        /// <summary>
        /// Returns the SHA-256 of the file as Base64, used only for equality.
        /// </summary>
        private static string Digest(string path){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=System.Security.Cryptography.SHA256.Create()){ return Convert.ToBase64String(sha.ComputeHash(stream));}}
        /// <summary>
        /// Uses File.Replace when the target exists and File.Move otherwise; retries sleep 50, 100,
        /// 150 and 200 ms, so at most five tries run before the error propagates.
        /// </summary>
        private static void Replace(string staged,string target){
            int attempt=0;
            while(true){
                try{if(File.Exists(target))File.Replace(staged,target,null);else File.Move(staged,target);return;}
                catch(IOException exception){
                    // The low 16 bits of HResult hold the Win32 error code compared below.
                    int error=exception.HResult&0xffff;
                    // 32/33/1175 cover a short-lived Explorer/AV or prior-install handle; retry briefly, then fail safe.
                    if(attempt>=4||(error!=32&&error!=33&&error!=1175)||!File.Exists(staged))throw;
                    Thread.Sleep(50*(attempt+1));
                }
                attempt++;
            }
        }
        /// <summary>
        /// Copying to a sibling temp first keeps the backup intact for a later attempt; the temp is
        /// removed whether or not Replace succeeds.
        /// </summary>
        private static void Restore(string previous,string target){
            string temp=target+".restore-"+Guid.NewGuid().ToString("N");
            try{File.Copy(previous,temp,false);Replace(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Walks from the full path up to the root; components that do not exist yet are skipped,
        /// so C:\Data\App is allowed before it is created, while C:\Data and C:\ are still checked.
        /// </summary>
        private static void RejectReparsePath(string path)
        {
            // Installed paths and their parents must be ordinary filesystem objects.
            for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
            {
                if(!File.Exists(current)&&!Directory.Exists(current))continue;
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidOperationException("설치 경로에 다른 폴더로 연결된 링크가 있습니다. 일반 폴더에 배포 ZIP을 압축 해제한 뒤 설치하세요.");
            }
        }
        /// <summary>
        /// Deletes only a direct child of data whose name starts with ".install-"; data is already
        /// a trimmed full path, so the parent comparison works, and any error is ignored.
        /// </summary>
        private static void DeleteStage(string stage,string data){
            try{string full=Path.GetFullPath(stage);if(Path.GetDirectoryName(full)==data&&Path.GetFileName(full).StartsWith(".install-",StringComparison.Ordinal)&&Directory.Exists(full)){RejectReparsePath(full);Directory.Delete(full,true);}}catch{}
        }
        /// <summary>
        /// Uses the WScript.Shell COM object through late binding; the temp name keeps a .lnk
        /// extension for the shortcut object and sits beside the final path.
        /// </summary>
        private static void WriteShortcut(string path,string executable){
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp=path+"."+Guid.NewGuid().ToString("N")+".lnk";object shell=null,link=null;
            try{
                Type shellType=Type.GetTypeFromProgID("WScript.Shell");
                if(shellType==null)throw new InvalidOperationException("시작 메뉴 바로가기를 만들 수 없습니다. Windows Script Host 설정을 확인해 주세요.");
                shell=Activator.CreateInstance(shellType);
                // WScript.Shell is available on supported Windows versions and avoids an unsigned native launcher.
                link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{temp});Type linkType=link.GetType();
                linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{executable});
                linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(executable)});
                linkType.InvokeMember("Description",BindingFlags.SetProperty,null,link,new object[]{"Nephylo"});
                linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
                // Save to a sibling first, then replace so Explorer never sees a partial shortcut.
                Replace(temp,path);
            }finally{
                // Both COM objects are released explicitly, and a leftover temp shortcut is
                // removed even when saving fails.
                if(link!=null && Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link);
                if(shell!=null && Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);
                if(File.Exists(temp))File.Delete(temp);
            }
        }
        /// <summary>
        /// A shortcut counts as owned only with empty arguments and a rooted target equal to
        /// executable; any failure returns false, which Install treats as foreign.
        /// </summary>
        private static bool IsOwnedShortcut(string path,string executable){
            object shell=null,link=null;
            try{
                if(!File.Exists(path))return false;
                Type shellType=Type.GetTypeFromProgID("WScript.Shell");
                if(shellType==null)return false;
                shell=Activator.CreateInstance(shellType);
                link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});Type linkType=link.GetType();
                string target=Convert.ToString(linkType.InvokeMember("TargetPath",BindingFlags.GetProperty,null,link,null));
                string args=Convert.ToString(linkType.InvokeMember("Arguments",BindingFlags.GetProperty,null,link,null));
                return string.IsNullOrWhiteSpace(args)&&Path.IsPathRooted(target)&&string.Equals(Path.GetFullPath(target),Path.GetFullPath(executable),StringComparison.OrdinalIgnoreCase);
            }catch{return false;}finally{ if(link!=null&&Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link); if(shell!=null&&Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}
        }
    }
    internal sealed class UsageRowVisual { internal TextBlock Number; internal PaperMeter Meter; internal string Quantity; internal int MotionVersion; }
    /// <summary>
    /// Keys are light-design hex colours; both themes remap them, and a colour missing from a map
    /// resolves to itself.
    /// </summary>
    internal static class WidgetPalette {
        /// <summary>
        /// A DependencyObject, so brushes can bind to Color and repaint when it changes.
        /// </summary>
        private sealed class PaletteColor : DependencyObject { public Color Color { get { return (Color)GetValue(ColorProperty); } set { SetValue(ColorProperty, value); } } public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(PaletteColor)); }
        internal static bool IsDark { get; private set; }
        private static readonly Dictionary<string,string> Light=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"#252827","#1B1B1B"},{"#475256","#484848"},{"#566369","#585858"},{"#647070","#686868"},{"#2448F5","#111111"},{"#173AD2","#000000"},{"#EEF1FC","#F0F0ED"},{"#CBD5F4","#C7C7C3"},{"#E9EDFF","#E9E9E5"},{"#DCE3FF","#DCDCD8"},{"#F0F3FA","#F0F0ED"},{"#D5DDEA","#D5D5D0"},{"#7E8983","#838383"},{"#C8CECF","#CBCBC7"},{"#D6D9D7","#D6D6D2"},{"#ADB7B9","#AFAFAF"},{"#9FABB2","#A3A3A3"},{"#E2E7F5","#E2E2DE"},{"#B4C0E4","#BBBBB8"},{"#9D511C","#111111"},{"#91501F","#3C3C3C"},{"#C9A987","#858585"}};
        private static readonly Dictionary<string,string> Dark=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"#FAFAF7","#101113"},{"#FBFBF8","#1B1B1B"},{"#FFFFFF","#181818"},{"#F2F3EF","#202020"},{"#252827","#F1F1F1"},{"#475256","#C5C5C5"},{"#566369","#BBBBBB"},{"#647070","#AAAAAA"},{"#2448F5","#FFFFFF"},{"#173AD2","#FFFFFF"},{"#EEF1FC","#242424"},{"#CBD5F4","#555555"},{"#E9EDFF","#303030"},{"#DCE3FF","#3D3D3D"},{"#F0F3FA","#202020"},{"#D5DDEA","#474747"},{"#7E8983","#858585"},{"#C8CECF","#383838"},{"#D6D9D7","#4B4B4B"},{"#ADB7B9","#6B6B6B"},{"#9FABB2","#666666"},{"#E2E7F5","#303030"},{"#B4C0E4","#6C6C6C"},{"#9D511C","#FFFFFF"},{"#91501F","#DEDEDE"},{"#C9A987","#999999"}};
        /// <summary>
        /// Brushes and Colors share keys, one entry per hex, added together in Brush.
        /// </summary>
        private static readonly Dictionary<string,SolidColorBrush> Brushes=new Dictionary<string,SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string,PaletteColor> Colors=new Dictionary<string,PaletteColor>(StringComparer.OrdinalIgnoreCase);
        internal static event EventHandler Changed;
        /// <summary>
        /// One brush per hex, cached case-insensitively; it is bound to a PaletteColor resolved
        /// against the theme current at first use.
        /// </summary>
        internal static SolidColorBrush Brush(string lightHex){
            SolidColorBrush brush;
            if(!Brushes.TryGetValue(lightHex, out brush))
            {
                var color=new PaletteColor{Color=Resolve(lightHex)};
                brush=new SolidColorBrush();BindingOperations.SetBinding(brush,SolidColorBrush.ColorProperty,new Binding("Color"){Source=color,Mode=BindingMode.OneWay});
                Colors.Add(lightHex,color);Brushes.Add(lightHex,brush);
            }
            return brush;
        }
        /// <summary>
        /// In dark mode "#FFFFFF" resolves to "#181818"; a hex absent from the active map is parsed
        /// as given.
        /// </summary>
        private static Color Resolve(string lightHex){string hex;return (IsDark?Dark:Light).TryGetValue(lightHex,out hex)?(Color)ColorConverter.ConvertFromString(hex):(Color)ColorConverter.ConvertFromString(lightHex);}
        /// <summary>
        /// Any value other than "light", null included, selects dark; colours update in place so
        /// existing brushes follow, then Changed fires with a null sender.
        /// </summary>
        internal static void SetTheme(string theme){IsDark=!string.Equals(theme,"light",StringComparison.OrdinalIgnoreCase);foreach(var item in Colors)item.Value.Color=Resolve(item.Key);var changed=Changed;if(changed!=null)changed(null,EventArgs.Empty);}
        internal static ResourceDictionary ParseResources(string xaml){
            var colors=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each six-digit hex becomes a dynamic resource key, e.g. "#2448f5" becomes
            // {DynamicResource Palette2448F5}, and its uppercased form is recorded.
            string converted=Regex.Replace(xaml,"#[0-9A-Fa-f]{6}",delegate(Match match){string hex=match.Value.ToUpperInvariant();colors.Add(hex);return "{DynamicResource Palette"+hex.Substring(1)+"}";});
            var dictionary=(ResourceDictionary)System.Windows.Markup.XamlReader.Parse(converted);
            // Each key gets the shared cached brush, so the parsed resources follow later theme
            // switches.
            foreach(var hex in colors)dictionary["Palette"+hex.Substring(1)]=Brush(hex);
            return dictionary;
        }
    }
}
