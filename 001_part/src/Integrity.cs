/*
 * Checks and maintains a game installation against SHA-256 file manifests, and installs, moves or
 * removes it. Manifests come from a local file or an HTTPS address, are parsed with DTDs off, and
 * are checked by Files into a map of relative path to upper-case hash, which both the status
 * checks and the installer use. The registered folder lives in the current user's registry;
 * DeletionTarget revalidates it before Uninstall or MoveGame touches the disk. Status checks
 * return one word such as "missing", "update", "broken", "ready" or "verified".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Integrity
{
    /// <summary>
    /// Parses XML with DTDs prohibited, no external resolver and a 16,000,000-character cap, so a
    /// manifest cannot pull in other resources or grow without bound.
    /// </summary>
    static XElement ReadXml(Stream stream)
    {
        using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16000000 }))
            return XElement.Load(reader);
    }
    /// <summary>
    /// Reads a mandatory attribute; an absent, empty or whitespace-only value ends the whole load
    /// with InvalidDataException.
    /// </summary>
    static string Required(XElement node, string name)
    {
        string value = (string)node.Attribute(name);
        if (String.IsNullOrWhiteSpace(value)) throw new InvalidDataException();
        return value;
    }
    /// <summary>
    /// A string that is not a rooted path but parses as an absolute URI is fetched over HTTPS only,
    /// with 15-second timeouts, no redirects and no cache. Rooted paths such as "C:\x" skip the URI
    /// branch, and any other string is opened as a file relative to folder.
    /// </summary>
    internal static XElement Load(string location, string folder = "")
    {
        Uri url; if (!Path.IsPathRooted(location) && Uri.TryCreate(location, UriKind.Absolute, out url)) {
            if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (Stream stream = response.GetResponseStream()) return ReadXml(stream);
        }
        using (FileStream stream = File.OpenRead(Path.Combine(folder, location))) return ReadXml(stream);
    }
    /// <summary>
    /// Turns a "release" element into a case-insensitive map of relative path to hash, normalising
    /// "/" to "\" and upper-casing hashes so they compare with BitConverter output. A repeated
    /// path, even in another case, makes Dictionary.Add throw, and a release without files is
    /// rejected.
    /// </summary>
    internal static Dictionary<string, string> Files(XElement manifest)
    {
        if (manifest.Name != "release") throw new InvalidDataException(); Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (XElement file in manifest.Elements("file"))
        {
            string path=Required(file,"path").Replace('/', '\\'); string sha=Required(file,"sha256").ToUpperInvariant();
            // Empty segments reject paths such as "a\\b" or a trailing "\", and with "." and ".."
            // also refused no entry can name anything outside the install root.
            if (Path.IsPathRooted(path) || path.Split('\\').Any(part=>part=="." || part==".." || part.Length==0 || part.IndexOfAny(Path.GetInvalidFileNameChars())>=0) || sha.Length!=64 || !sha.All(Uri.IsHexDigit)) throw new InvalidDataException();
            result.Add(path,sha);
        }
        if (result.Count == 0) throw new InvalidDataException(); return result;
    }

    /// <summary>
    /// When the folder has no verification.xml, or its file has a distribution element, the check
    /// is handed to Distribution. Otherwise exactly one "game" and one "server" element must exist,
    /// as Single throws on none or several.
    /// </summary>
    public static string Check(string folder, bool play)
    {
        string config = Path.Combine(folder, "verification.xml");
        if (!File.Exists(config)) return Distribution.Check(Distribution.Config(), play);
        XElement document = Load(config, folder);
        if (document.Element("distribution") != null) return Distribution.Check(document, play);
        bool missing = false, update = false;
        foreach (string name in new[] { "game", "server" })
        {
            XElement component = document.Elements(name).Single();
            string root=Path.GetFullPath(Path.Combine(folder, Required(component,"root")));
            XElement installed=Load(Required(component,"installed"),folder); Dictionary<string,string> installedFiles=Files(installed);
            using (SHA256 sha = SHA256.Create()) foreach (var file in installedFiles)
            {
                string full=Path.Combine(root,file.Key.Replace('\\',Path.DirectorySeparatorChar));
                // A hash mismatch, missing file or missing directory each mark the installation
                // broken; other IO errors propagate to the caller.
                try { using (FileStream stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read)) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")!=file.Value) missing=true; }
                catch(FileNotFoundException) { missing=true; }
                catch(DirectoryNotFoundException) { missing=true; }
            }
            // An update is flagged when versions differ or the file sets differ; for example,
            // three installed files against three latest files with one changed hash gives
            // "update".
            XElement latest=Load(Required(component,"latest"),folder); var latestFiles=Files(latest); update|=Required(latest,"version")!=Required(installed,"version")||latestFiles.Count!=installedFiles.Count||latestFiles.Any(pair=>!installedFiles.ContainsKey(pair.Key)||installedFiles[pair.Key]!=pair.Value);
        }
        // Broken outranks update, so damaged files are reported even when a newer release exists.
        if (missing) return "broken"; if (update) return "update"; return play?"verified":"ready";
    }
}

internal static class Distribution
{
    const string RegistryPath = @"Software\VALBERIO Project\Launcher";

    internal static Uri Source(XElement config)
    {
        // A query or fragment is refused because Install resolves each file's URL against this
        // address, replacing its last segment.
        Uri uri; if (!Uri.TryCreate((string)config.Element("distribution").Attribute("manifest"), UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Query.Length!=0 || uri.Fragment.Length!=0) throw new InvalidDataException("Укажите прямой HTTPS-адрес manifest.xml.");
        return uri;
    }

    // The registered folder, revalidated at the moment of use (the registry is
    // user-writable).
    internal static string DeletionTarget()
    {
        string root=Root();
        if (String.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new IOException("Папка установки не определена.");
        string full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The normalised path must equal the registered string, so "D:\V7 Game" passes while
        // "D:\V7 Game\" or "D:\x\..\V7 Game" fail, and its last segment must be one of the two
        // dedicated names.
        bool dedicated=String.Equals(full,root,StringComparison.OrdinalIgnoreCase) && new[]{"V7 Project","V7 Game"}.Contains(Path.GetFileName(full),StringComparer.OrdinalIgnoreCase);
        if (!dedicated || AppDomain.CurrentDomain.BaseDirectory.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь не подходит для удаления. Лаунчер должен находиться вне папки игры.");
        // Walks every ancestor up to the drive root so that no junction or symlink anywhere in the
        // path redirects the deletion.
        for (var directory=new DirectoryInfo(full);directory!=null;directory=directory.Parent) if ((directory.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("В пути установки обнаружена ссылка.");
        return full;
    }

    // Removes ONLY the folder named `confirmed` - the very folder whose
    // contents the person approved.
    internal static void Uninstall(string confirmed)
    {
        string root=DeletionTarget();
        // Ordinal comparison: even a case change in the registered path since confirmation stops
        // the removal.
        if (root!=confirmed) throw new IOException("Папка установки изменилась.");
        Stack<string> directories=new Stack<string>(); directories.Push(root);
        // The whole tree is scanned before anything is deleted, so a link found deep inside aborts
        // with every file still in place.
        while (directories.Count>0) foreach (FileSystemInfo item in new DirectoryInfo(directories.Pop()).EnumerateFileSystemInfos())
        {
            // Refuse a redirect rather than follow it out of the folder.
            if ((item.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("В папке игры есть ссылка: "+item.Name);
            if ((item.Attributes&FileAttributes.Directory)!=0) directories.Push(item.FullName);
        }
        Directory.Delete(root,true);
        // Only the path and version values are cleared, so later status checks report "missing".
        using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath,true)){key.DeleteValue("InstallPath",false);key.DeleteValue("InstalledVersion",false);}
    }

    // "V7 Game" is always created INSIDE the chosen folder; choosing an
    // existing "V7 Game" folder must not create a nested one.
    internal static string GameFolder(string parent)
    {
        string wanted=Path.GetFullPath(parent.Trim());
        // For example "D:\Games" becomes "D:\Games\V7 Game", while "D:\Games\V7 Game\" becomes
        // "D:\Games\V7 Game".
        return String.Equals(Path.GetFileName(wanted.TrimEnd('\\','/')),"V7 Game",StringComparison.OrdinalIgnoreCase) ? wanted.TrimEnd('\\','/') : Path.Combine(wanted,"V7 Game");
    }

    // Moves a whole installed release: copy beside its destination, switch the
    // registered folder, then remove the old one. A failed move leaves the
    // registry and the original folder untouched. Returns the old folder when
    // it could not be removed.
    internal static string MoveGame(string parent,Action<string> progress)
    {
        string root=DeletionTarget();string target=GameFolder(parent);
        // Refuses a destination inside or equal to the current folder, or one that already exists,
        // so the copy never reads its own output or merges into other files.
        if (target.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) || String.Equals(root,target,StringComparison.OrdinalIgnoreCase) || Directory.Exists(target) || File.Exists(target)) throw new IOException("Выберите другую папку без каталога V7 Game.");
        for (DirectoryInfo directory=new DirectoryInfo(parent);directory!=null;directory=directory.Parent) if ((directory.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Выберите папку без перенаправлений.");
        // Random suffixes keep the staging copy and the parked old folder from colliding with
        // existing names or with earlier attempts.
        string staging=target+".move-"+Guid.NewGuid().ToString("N");string old=root+".move-"+Guid.NewGuid().ToString("N");
        string receipts=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VALBERIO Project","Receipts");
        bool moved=false,movedOld=false,committed=false;
        try
        {
            DirectoryInfo source=new DirectoryInfo(root);long total=GameSize(source),copied=0,nextReport=0;Stopwatch clock=Stopwatch.StartNew();
            // Progress messages are "move|copied|total|seconds left", with total at least 1 and -1
            // meaning no estimate yet.
            progress("move|0|"+Math.Max(1L,total)+"|-1");
            CopyGameDirectory(source,staging,root,target,receipts,delegate(int bytes){
                copied+=bytes;if (clock.ElapsedMilliseconds<nextReport) return;nextReport=clock.ElapsedMilliseconds+200;
                // Reports are throttled to one per 200 ms; copied is never zero here because
                // advance only receives positive counts. For example 250 of 1000 MB in 10 s gives
                // 750 × 10 / 250 = 30 seconds.
                long remaining=(long)Math.Ceiling(Math.Max(0L,total-copied)*clock.Elapsed.TotalSeconds/copied);
                progress("move|"+copied+"|"+Math.Max(1L,total)+"|"+remaining);});
            // Order matters: the copy takes the final name first, then the old folder is parked,
            // then the registry switches; each flag records a step the finally block must undo.
            Directory.Move(staging,target);moved=true;
            Directory.Move(root,old);movedOld=true;
            // The registry must still point at the folder that was copied; otherwise the move is
            // rolled back rather than overwriting a newer registration.
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath,true)){if(!String.Equals(key.GetValue("InstallPath") as string,root,StringComparison.OrdinalIgnoreCase))throw new IOException("Путь установки изменился.");key.SetValue("InstallPath",target);}
            committed=true;
        }
        finally
        {
            // The old folder is restored before the new copy is deleted, so a failure never leaves
            // both names missing.
            if (!committed && movedOld) Directory.Move(old,root);
            if (!committed && moved) Directory.Delete(target,true);
            if (Directory.Exists(staging)) Directory.Delete(staging,true);
        }
        // Removal of the parked old folder happens after commit; if it fails, its path is returned
        // so the caller can report it, and the move still counts as done.
        try{Directory.Delete(old,true);}catch(IOException){return old;}catch(UnauthorizedAccessException){return old;}
        return null;
    }
    /// <summary>
    /// Sums file lengths recursively to size the progress bar, refusing any link as the copy does.
    /// </summary>
    static long GameSize(DirectoryInfo directory)
    {
        if ((directory.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("В папке игры обнаружена ссылка: "+directory.FullName);
        return directory.EnumerateFileSystemInfos().Sum(item=>item is DirectoryInfo?GameSize((DirectoryInfo)item):((FileInfo)item).Length);
    }
    /// <summary>
    /// Mirrors source into staging while reporting each chunk of bytes written. CreateNew makes an
    /// unexpected existing file fail the move instead of being overwritten.
    /// </summary>
    static void CopyGameDirectory(DirectoryInfo source,string staging,string root,string destination,string receipts,Action<int> advance)
    {
        if ((source.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("В папке игры обнаружена ссылка: "+source.FullName);
        Directory.CreateDirectory(staging);
        foreach (FileSystemInfo item in source.EnumerateFileSystemInfos())
        {
            if ((item.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("В папке игры обнаружена ссылка: "+item.FullName);
            string output=Path.Combine(staging,item.Name);DirectoryInfo directory=item as DirectoryInfo;
            if (directory!=null) CopyGameDirectory(directory,output,root,destination,receipts,advance);
            else
            {
                using (FileStream input=new FileStream(item.FullName,FileMode.Open,FileAccess.Read,FileShare.Read)) using (FileStream copy=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                { byte[] buffer=new byte[128*1024];int read;while((read=input.Read(buffer,0,buffer.Length))>0){copy.Write(buffer,0,read);advance(read);} }
                string receipt=MoveReceipt(receipts,item.FullName);
                // Receipts are keyed by the file's final path, so the destination name is root's
                // relative part appended to destination, not the staging path. For example "D:\V7
                // Game\bin\a.dll" maps to "E:\V7 Game\bin\a.dll".
                if (File.Exists(receipt)) File.Copy(receipt,MoveReceipt(receipts,destination+item.FullName.Substring(root.Length)),true);
            }
        }
    }
    /// <summary>
    /// Names a receipt by the SHA-256 of the upper-cased path, giving a 64-hex-character file name
    /// that ignores case.
    /// </summary>
    static string MoveReceipt(string folder,string file)
    {
        using (SHA256 sha=SHA256.Create()) return Path.Combine(folder,BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(file.ToUpperInvariant()))).Replace("-",""));
    }

    /// <summary>
    /// Returns null when the key is absent or the value is not a string.
    /// </summary>
    internal static string Root()
    {
        using (RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath)) return key==null?null:key.GetValue("InstallPath") as string;
    }
    internal static string Target(string root,string relative)
    {
        string output=root;string[] parts=relative.Split('\\');
        // Rejects names that Windows trims or maps to devices, including forms like "CON.txt" and
        // the superscript port digits; ".." never reaches here because Files already refuses it.
        for(int index=0;index<parts.Length;index++){string name=parts[index];if (name.EndsWith(".") || name.EndsWith(" ") || Regex.IsMatch(name,"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",RegexOptions.IgnoreCase)) throw new InvalidDataException("Недопустимое имя файла.");output=Path.Combine(output,name);
            // Each existing prefix is checked for a reparse point, so a link inside the install
            // cannot send writes elsewhere.
            if((File.Exists(output) || Directory.Exists(output)) && (File.GetAttributes(output)&FileAttributes.ReparsePoint)!=0) throw new IOException("Ссылка в каталоге установки: "+name);}
        return output;
    }
    /// <summary>
    /// A missing file counts as a mismatch. Comparison is against upper-case hex, which is the form
    /// Files produces. With a callback the file is hashed in 128 KB blocks so progress can be
    /// reported.
    /// </summary>
    internal static bool Matches(string path,string expected,Action<int> advanced=null) {
        if (!File.Exists(path)) return false;
        using (SHA256 sha=SHA256.Create()) using (FileStream stream=File.OpenRead(path))
        {
            if (advanced==null){ return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")==expected; }
            byte[] buffer=new byte[128*1024];int n;while ((n=stream.Read(buffer,0,buffer.Length))!=0){sha.TransformBlock(buffer,0,n,buffer,0);advanced(n);}sha.TransformFinalBlock(buffer, 0, 0);return BitConverter.ToString(sha.Hash).Replace("-","")==expected;
        }
    }

    static string Version(XElement release){var version=(string)release.Attribute("version");if(String.IsNullOrWhiteSpace(version))throw new InvalidDataException("В манифесте отсутствует версия.");return version;}
    internal static string Check(XElement config,bool play)
    {
        // Without a registered, existing folder nothing else is checked.
        string root=Root();if(root==null || !Directory.Exists(root))return "missing";
        if (Direct(config))
        {
            var release=GameRelease.Latest();if (release!=null) return release.Check(root,play);
            // Direct mode without a release hands off to CdnDirectory.Sync only when playing,
            // mapping its "ready" to "verified"; a plain check just reports "idle".
            string local=play?CdnDirectory.Sync(root,false,null,false,null,null):"idle";return play && local=="ready"?"verified":local;
        }
        Uri url=Source(config);XElement manifest=Integrity.Load(url.AbsoluteUri,"");Dictionary<string,string> files=Integrity.Files(manifest);
        // A version differing from the registry returns "update" before any file is hashed.
        using (RegistryKey key=Registry.CurrentUser.OpenSubKey(RegistryPath)) if ((string)key.GetValue("InstalledVersion")!=Version(manifest)) return "update";
        if (play) GameRelease.RemoveExtras(root,files.Keys);
        // All stops at the first mismatching file, so a broken install is reported without hashing
        // the rest.
        return files.All(f=>Matches(Target(root,f.Key),f.Value))?play?"verified":"ready":"broken";
    }
    /// <summary>
    /// Without a bundled verification.xml beside the executable, directory mode is assumed.
    /// </summary>
    internal static XElement Config(){string bundled=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"verification.xml");return File.Exists(bundled)?Integrity.Load(bundled,""):XElement.Parse("<verification><distribution mode='directory'/></verification>");}

    internal static bool Direct(XElement config)
    {
        return (string)config.Element("distribution").Attribute("mode") == "directory";
    }

    // audit re-hashes the target's current files first, so that only the
    // mismatched ones are processed below.
    internal static void Install(string root,Action<string> progress,bool audit=false,TransferControl control=null)
    {
        XElement config=Config();
        // Direct mode registers the folder before delegating, so status checks find it even if the
        // transfer is interrupted.
        if(Direct(config)){
            Directory.CreateDirectory(root);
            using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("InstallPath",root);
            var release=GameRelease.Latest();if (release!=null) release.Install(root,progress,audit,control);
            else CdnDirectory.Sync(root,true,progress,audit,control,null);return;
        }
        Uri url=Source(config);XElement manifest=Integrity.Load(url.AbsoluteUri,"");Dictionary<string,string> files=Integrity.Files(manifest);string version=Version(manifest);int checkedCount=0;
        Directory.CreateDirectory(root);
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("InstallPath",root);
            if (audit)
            {
                var mismatched=new Dictionary<string,string>();int audited=0;
                foreach (var file in files)
                {
                    if (!Matches(Target(root,file.Key),file.Value)) mismatched.Add(file.Key,file.Value);
                    // Audit progress messages are "auditFiles|done|total|-1"; afterwards only
                    // mismatched files remain to download.
                    progress("auditFiles|"+(++audited)+"|"+files.Count+"|-1");
                }
                files=mismatched;
            }
            foreach(var file in files)
            {
                // Files already matching are skipped, which lets an interrupted install resume
                // without fetching them again.
                progress((++checkedCount)+"/"+files.Count+" · "+file.Key);string path=Target(root,file.Key);if (Matches(path,file.Value)) continue;
                // The temporary file sits in the target's own directory, so File.Replace or
                // File.Move stays on one volume.
                Directory.CreateDirectory(Path.GetDirectoryName(path));string temporary=Path.Combine(Path.GetDirectoryName(path),Guid.NewGuid()+".part");
                try
                {
                    string escaped=String.Join("/",file.Key.Split('\\').Select(Uri.EscapeDataString));
                    HttpWebRequest request=(HttpWebRequest)WebRequest.Create(new Uri(url,escaped));request.Timeout=request.ReadWriteTimeout=30000; request.AllowAutoRedirect=false;
                    using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) using (Stream input=response.GetResponseStream()) using (FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    { byte[] buffer=new byte[81920]; int read; while(true){if(control!=null) control.Wait();read=input.Read(buffer,0,buffer.Length);if(read==0)break;output.Write(buffer,0,read);} }
                    // The download replaces the old file only after its hash matches; the finally
                    // block removes any leftover part file.
                    if(!Matches(temporary,file.Value)) throw new InvalidDataException("Не совпадает SHA-256: "+file.Key);
                    if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
                }
                finally {if(File.Exists(temporary)) File.Delete(temporary);}
            }
            // The version is recorded only after every file succeeded; an earlier failure leaves
            // the old version, so Check keeps reporting "update".
            key.SetValue("InstalledVersion",version);
        }
    }
}
