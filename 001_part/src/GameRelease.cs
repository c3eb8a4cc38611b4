/*
 * Installs, repairs and checks a game tree under a root folder against the release published at
 * Base. Latest reads the release descriptor, and Check compares it with the state file saved in
 * the root. Install either hands the work to CdnDirectory.Sync in shared mode, or loads a
 * per-release file list and compares each managed file by size, saved timestamp and hash. In that
 * second mode it downloads the mismatched files to temporary files, verifies them and swaps them
 * in. Save writes the state file last in both modes, while Managed and RemoveExtras decide which
 * paths belong to the release and which stray files are deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

sealed class GameRelease
{
    /// <summary>
    /// Relative name of the saved install record; Managed excludes it and RemoveExtras never
    /// deletes it.
    /// </summary>
    internal const string State = ".v7-release.xml";
    static readonly Uri Base = new Uri("https://downloads.example/mta/");
    readonly Version version;
    readonly bool shared;
    /// <summary>
    /// For version 1.2.3 this resolves to Base plus releases/1.2.3/, and the trailing slash lets
    /// later relative URIs append rather than replace the last segment.
    /// </summary>
    Uri Folder { get { return new Uri(Base, "releases/" + version + "/"); } }

    /// <summary>
    /// Holds the lookups and progress counters for one non-shared Install; hashes and nodes are
    /// keyed by backslash paths compared without case.
    /// </summary>
    sealed class ReleaseState
    {
        public Dictionary<string, string> hashes;
        public Dictionary<string, XElement> nodes;
        /// <summary>
        /// total is the byte count of the files still to fetch, bytes is what has been read so far,
        /// and last is the clock reading in milliseconds at the last report, used to throttle
        /// reports to one every 200 ms.
        /// </summary>
        public long total, bytes, last;
        public Stopwatch clock;
        public string root;
        public Action<string> report;

        public long Size(string path) { return (long)nodes[path].Attribute("size"); }
        public void ReportProgress()
        {
            // Extrapolates from the rate so far: 25 MB of 100 MB after 10 s gives ceil(75 × 10 /
            // 25) = 30 seconds left, and before any byte arrives the estimate is -1, meaning
            // unknown.
            long remaining = bytes == 0
                ? -1
                : (long)Math.Ceiling((total - bytes) * clock.Elapsed.TotalSeconds / bytes);
            report(bytes + "|" + total + "|" + Math.Max(-1, remaining));
            last = clock.ElapsedMilliseconds;
        }
        /// <summary>
        /// The ticks are read from disk after the file is in place, so a later Matches without
        /// audit can skip hashing while the timestamp is unchanged.
        /// </summary>
        public XElement Record(string path)
        {
            return new XElement("file",
                new XAttribute("path", path),
                new XAttribute("sha256", hashes[path]),
                new XAttribute("size", (long)nodes[path].Attribute("size")),
                new XAttribute("ticks", File.GetLastWriteTimeUtc(Distribution.Target(root, path)).Ticks));
        }
    }

    GameRelease(Version version, bool shared) { this.version = version; this.shared = shared; }

    // Returns null when the current publication has not been uploaded yet.
    internal static GameRelease Latest()
    {
        try
        {
            XElement release = Integrity.Load(new Uri(Base, "release.xml").AbsoluteUri);
            // A mode attribute of exactly "shared" selects the CDN sync path in Install; any other
            // value, or no attribute, selects the per-release file list.
            return new GameRelease(Version.Parse((string)release.Attribute("version")),
                (string)release.Attribute("mode") == "shared");
        }
        catch (WebException failure)
        {
            // Only an HTTP 404 counts as "not published yet"; failures without a response and
            // other statuses are rethrown, and the response is disposed before returning.
            HttpWebResponse response = failure.Response as HttpWebResponse;
            if (response == null) throw;
            using (response) { if (response.StatusCode != HttpStatusCode.NotFound) throw; }
            return null;
        }
    }

    internal static bool Managed(string path)
    {
        // Expects a backslash-separated relative path, lowercased here, so logs, dumps, the
        // browser cache, the resources folder, the state file and the listed per-user files are
        // left to the player, and every other path belongs to the release.
        path = path.ToLowerInvariant();
        return !path.StartsWith("mta\\logs\\") && !path.StartsWith("mta\\dumps\\") &&
            !path.StartsWith("mta\\cef\\cache\\") && !path.StartsWith("mods\\deathmatch\\resources\\") &&
            !new[] { State, "mta\\core.log", "mta\\core.log.flag", "mta\\core.dmp",
                "mta\\config\\coreconfig.xml", "mta\\config\\servercache.xml" }.Contains(path);
    }

    static XElement Installed(string root)
    {
        string saved = Distribution.Target(root, State);
        // A null result makes Check answer "update" and makes Install treat every file as having
        // no saved timestamp.
        return File.Exists(saved) ? Integrity.Load(saved) : null;
    }

    static bool Matches(string path, XElement saved, string hash, long size, bool audit)
    {
        FileInfo info = new FileInfo(path);
        // A missing file or a wrong length fails at once without hashing.
        if (!info.Exists || info.Length != size) return false;
        // A matching timestamp is accepted unless the user asks for a complete manifest audit.
        if (!audit && saved != null && (string)saved.Attribute("sha256") == hash &&
            (long?)saved.Attribute("ticks") == info.LastWriteTimeUtc.Ticks) return true;
        // Otherwise the file is hashed in full through Distribution.Matches.
        return Distribution.Matches(path, hash, null);
    }

    internal string Check(string root, bool play)
    {
        XElement record = Installed(root);
        // A missing record, or one that recorded an older version than the published one, means an
        // update is needed before anything else is checked.
        if (record == null || Version.Parse((string)record.Attribute("version")) < version)
            return "update";
        // Without play the check stops at the version comparison and answers "ready" without
        // touching the files.
        if (!play) return "ready";
        Dictionary<string, XElement> saved = record.Elements("file").ToDictionary(
            e => ((string)e.Attribute("path")).Replace('/', '\\'), StringComparer.OrdinalIgnoreCase);
        // Stray files are removed before verification, and this can throw UnexpectedGameFile.
        RemoveExtras(root, saved.Keys);
        foreach (KeyValuePair<string, string> item in Integrity.Files(record))
        {
            XElement state = saved[item.Key];
            // Passing audit as true forces a full hash of every recorded file, so "verified" never
            // rests on timestamps alone.
            if (!Matches(Distribution.Target(root, item.Key), state, item.Value, (long)state.Attribute("size"), true))
                return "broken";
        }
        return "verified";
    }

    internal static void RemoveExtras(string root, IEnumerable<string> expected)
    {
        // The walk is iterative and depth-first over an explicit stack, and expected paths are
        // matched without case.
        HashSet<string> files = new HashSet<string>(expected, StringComparer.OrdinalIgnoreCase);
        Stack<DirectoryInfo> folders = new Stack<DirectoryInfo>();
        folders.Push(new DirectoryInfo(root));
        while (folders.Count > 0)
        {
            DirectoryInfo folder = folders.Pop();
            // A link could redirect the cleanup outside the archive-owned game tree.
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnexpectedGameFile(folder.FullName);
            foreach (FileSystemInfo item in folder.EnumerateFileSystemInfos())
            {
                // Root must be given without a trailing separator mismatch, since the relative
                // path is cut at root's length; it is made backslash-separated like the expected paths.
                string relative = item.FullName.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '\\').TrimStart('\\');
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Never follow a link during cleanup; an expected path may intentionally be one.
                    if (files.Contains(relative) || relative.Equals(State, StringComparison.OrdinalIgnoreCase))
                        throw new UnexpectedGameFile(relative);
                    DeleteExtra(item, relative);
                    continue;
                }
                DirectoryInfo child = item as DirectoryInfo;
                if (child != null) { folders.Push(child); continue; }
                // Expected files and the state file are always kept.
                if (files.Contains(relative) || relative.Equals(State, StringComparison.OrdinalIgnoreCase)) continue;
                string extension = Path.GetExtension(relative).ToLowerInvariant();
                bool executable = new[] { ".dll", ".asi", ".exe", ".cleo", ".cs", ".lua", ".luac",
                    ".bat", ".cmd", ".ps1", ".vbs", ".js", ".com", ".scr" }.Contains(extension);
                // An unlisted file is deleted if it is in a managed area or has a code or script
                // extension: mods\deathmatch\resources\x.lua is removed because of .lua, while
                // mta\logs\a.txt is kept.
                if (Managed(relative) || executable) DeleteExtra(item, relative);
            }
        }
    }

    /// <summary>
    /// Derives from IOException, so callers that handle I/O failures also see cleanup refusals; the
    /// message carries the relative path.
    /// </summary>
    internal sealed class UnexpectedGameFile : IOException
    {
        internal UnexpectedGameFile(string relative, Exception cause = null)
            : base("Не удалось автоматически очистить папку игры: " + relative, cause) { }
    }

    static void DeleteExtra(FileSystemInfo item, string relative)
    {
        // Wraps both I/O and access failures, keeping the original exception as the inner cause.
        try { item.Delete(); }
        catch (IOException failure) { throw new UnexpectedGameFile(relative, failure); }
        catch (UnauthorizedAccessException failure) { throw new UnexpectedGameFile(relative, failure); }
    }

    internal void Install(string root, Action<string> report, bool audit, TransferControl control)
    {
        if (shared)
        {
            // Records go into a ConcurrentBag, which tolerates being added to from several threads
            // inside the sync callback.
            ConcurrentBag<XElement> records = new ConcurrentBag<XElement>();
            CdnDirectory.Sync(root, true, report, audit, control, delegate(string relative, string path, string hash)
            {
                if (!Managed(relative)) return;
                FileInfo info = new FileInfo(path);
                records.Add(new XElement("file", new XAttribute("path", relative), new XAttribute("sha256", hash),
                    new XAttribute("size", info.Length), new XAttribute("ticks", info.LastWriteTimeUtc.Ticks)));
            });
            // The release is re-read after the sync; if it disappeared, left shared mode or
            // changed version, the tree may mix releases, so no state is saved.
            GameRelease confirmed = Latest();
            if (confirmed == null || !confirmed.shared || confirmed.version != version)
                throw new IOException("Во время скачивания вышел новый релиз. Запустите обновление ещё раз.");
            Save(root, new XElement("release", new XAttribute("version", version), records), control);
            return;
        }
        XElement manifest = Integrity.Load(new Uri(Folder, "files.xml").AbsoluteUri);
        if ((string)manifest.Attribute("version") != version.ToString()) throw new InvalidDataException("Версии релиза и списка файлов различаются.");
        ReleaseState state = new ReleaseState();
        state.root = root;
        state.report = report;
        state.hashes = Integrity.Files(manifest);
        state.nodes = manifest.Elements("file").ToDictionary(
            e => ((string)e.Attribute("path")).Replace('/', '\\'), StringComparer.OrdinalIgnoreCase);
        XElement saved = Installed(root);
        Dictionary<string, XElement> savedFiles = saved == null ? new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase)
            : saved.Elements("file").ToDictionary(e => ((string)e.Attribute("path")).Replace('/', '\\'), StringComparer.OrdinalIgnoreCase);
        List<string> missing = new List<string>();
        // Only managed paths are compared, downloaded and recorded; list entries in excluded areas
        // are ignored.
        List<string> managed = state.hashes.Keys.Where(Managed).ToList();
        int counted = 0;
        foreach (string path in managed)
        {
            if (control != null) control.Wait();
            XElement current;
            savedFiles.TryGetValue(path, out current);
            long expected = state.Size(path);
            // A negative size is rejected before it can distort the download total.
            if (expected < 0) throw new InvalidDataException("Неверный размер файла.");
            if (!Matches(Distribution.Target(root, path), current, state.hashes[path], expected, audit)) missing.Add(path);
            // In audit mode every file is hashed, so progress is reported per file in the form
            // "auditFiles|done|count|-1".
            if (audit) report("auditFiles|" + ++counted + "|" + managed.Count + "|-1");
        }

        state.total = missing.Sum(state.Size);
        state.bytes = 0;
        // Starting at -200 makes the first chunk read at clock 0 satisfy the 200 ms throttle, so a
        // report appears at once.
        state.last = -200;
        state.clock = Stopwatch.StartNew();

        foreach (string path in missing)
        {
            if (control != null) control.Wait();
            string destination = Distribution.Target(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // A unique .part name beside the destination keeps a partial download off the live
            // file and on the same volume for Replace or Move.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // Each path segment is escaped on its own, so mta\my file.dll becomes
                // mta/my%20file.dll.
                string relative = String.Join("/", path.Split('\\').Select(Uri.EscapeDataString));
                using (HttpWebResponse response = CdnDirectory.Open(new Uri(Folder, "content/" + relative), "GET")) using (Stream source = response.GetResponseStream())
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew))
                {
                    byte[] buffer = new byte[128 * 1024];
                    int count;
                    while (true)
                    {
                        if (control != null) control.Wait();
                        if ((count = source.Read(buffer, 0, buffer.Length)) == 0) break;
                        output.Write(buffer, 0, count);
                        state.bytes += count;
                        if (state.clock.ElapsedMilliseconds - state.last >= 200) state.ReportProgress();
                    }
                }
                // The downloaded copy is always fully hashed before it replaces anything.
                if (!Matches(temporary, null, state.hashes[path], (long)state.nodes[path].Attribute("size"), true))
                    throw new InvalidDataException("Контрольная сумма или размер не совпали: " + path);
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { File.Delete(temporary); }
        }
        // A final report shows the completed total, which the 200 ms throttle could otherwise
        // skip.
        if (missing.Count > 0) state.ReportProgress();

        // The record lists every managed file, not only the downloaded ones, with timestamps read
        // now.
        XElement record = new XElement("release", new XAttribute("version", version),
            managed.Select(state.Record));
        // Store the per-file timestamps only after all integrity checks and replacements.
        Save(root, record, control);
    }

    static void Save(string root, XElement record, TransferControl control)
    {
        if (control != null) control.Wait();
        string destination = Distribution.Target(root, State);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        // Writing to a temporary file and then replacing means an interrupted save leaves the
        // previous state file intact; the finally block removes any leftover temporary file.
        try { record.Save(temporary); if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination); }
        finally { File.Delete(temporary); }
    }
}
