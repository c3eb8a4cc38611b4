/*
 * Mirrors the files listed by an HTTP "Index of" directory listing into a local root folder.
 * Catalog crawls the listing one directory level at a time and keeps the result for 30 seconds.
 * Sync checks each entry against a receipt file holding the server ETag and the SHA-256 of the
 * installed bytes. In check mode Sync only reports a status. In install mode it queues downloads
 * during a parallel scan and then runs them one at a time with retries, sending progress strings
 * to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// Reads the mirrored MTA files from the CDN directory listing and downloads them.
internal static class CdnDirectory {
    /// <summary>
    /// Every file and directory URL is resolved against this base.
    /// </summary>
    internal static readonly Uri Source = new Uri("https://downloads.example/mta/");
    /// <summary>
    /// Caps the parallel listing fetches and per-file checks at 12; OpenOnce raises the connection
    /// limit to at least this many.
    /// </summary>
    private static readonly ParallelOptions Workers = new ParallelOptions { MaxDegreeOfParallelism = 12 };
    /// <summary>
    /// Relative is a backslash-separated path under the root; Size is -1 when the listing shows no
    /// byte count.
    /// </summary>
    private sealed class Entry { public string Relative; public long Size; }
    /// <summary>
    /// Shared by all Sync calls and set only after a crawl that found files; catalogTime records
    /// when.
    /// </summary>
    private static List<Entry> recent;
    private static DateTime catalogTime;
    // Retry only recoverable network/transient failures.
    private static bool Transient(Exception error) {
        // Walks the InnerException chain, so a transient error wrapped in another exception still
        // counts.
        for (Exception e = error; e != null; e = e.InnerException) {
            if (e is EndOfStreamException || e is System.Net.Sockets.SocketException) return true;
            WebException web = e as WebException;
            if (web == null) continue;
            if (web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure ||
                web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.ConnectionClosed ||
                web.Status == WebExceptionStatus.KeepAliveFailure) return true;
            HttpWebResponse response = web.Response as HttpWebResponse;
            if (response != null && ((int)response.StatusCode == 429 || (int)response.StatusCode >= 500)) { response.Dispose(); return true; }
        }
        return false;
    }
    /// <summary>
    /// Makes up to three attempts, sleeping 500 ms and then 1000 ms between them; a non-transient
    /// error is rethrown at once.
    /// </summary>
    internal static HttpWebResponse Open(Uri address, string method) {
        for (int retry = 0; ; retry++) {
            try { return OpenOnce(address, method); }
            catch (Exception error) { if (retry >= 2 || !Transient(error)) throw; Thread.Sleep(500 * (retry + 1)); }
        }
    }
    private static HttpWebResponse OpenOnce(Uri address, string method) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
        request.ServicePoint.ConnectionLimit = Math.Max(12, request.ServicePoint.ConnectionLimit);
        // With redirects off, a 3xx reply falls through to the IOException below, which Transient
        // does not retry.
        request.Method = method; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 60000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Dispose(); throw new IOException("CDN не вернул файл.");
    }
    // Reused for up to 30 seconds when requested.
    private static List<Entry> Catalog(bool reuse) {
        // Reuse needs both the flag and a catalog younger than 30 seconds; otherwise the whole
        // tree is fetched again.
        if (reuse && recent != null && DateTime.UtcNow - catalogTime < TimeSpan.FromSeconds(30)) return recent;
        ConcurrentBag<Entry> files = new ConcurrentBag<Entry>();
        // Starts at the root prefix; each pass fetches one directory level in parallel and gathers
        // that level's subdirectories for the next pass, stopping when none remain.
        List<string> prefixes = new List<string> { "" };
        while (prefixes.Count > 0) {
            ConcurrentBag<string> children = new ConcurrentBag<string>();
            Parallel.ForEach(prefixes, Workers, prefix => {
                string html;
                using (HttpWebResponse response = Open(new Uri(Source, prefix), "GET"))
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    html = reader.ReadToEnd();
                }
                // A page without this title is not a listing, so the crawl fails rather than
                // treating it as empty.
                if (!html.Contains("<title>Index of ")) throw new InvalidDataException("CDN не вернул список файлов.");
                // Group 1 is the link target; group 2 is the text after the link on that line,
                // where the listing prints the size.
                foreach (Match match in Regex.Matches(html, "<a href=\"([^\"<>]+)\">[^<]*</a>([^\r\n<]*)")) {
                    string href = WebUtility.HtmlDecode(match.Groups[1].Value);
                    // Skips the parent link and, at the root only, the releases folder and the
                    // release.xml files.
                    if (href == "../" || (prefix.Length == 0 && (href == "releases/" || href == "release.xml" || href == "release.xml.disabled"))) continue;
                    bool directory = href.EndsWith("/"); string clean = Uri.UnescapeDataString(directory ? href.Substring(0, href.Length - 1) : href);
                    // Rejecting path-separator and other invalid characters keeps each listed name
                    // to a single path segment.
                    if (clean.Length == 0 || clean == "." || clean == ".." || clean.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidDataException("Недопустимое имя в каталоге CDN.");
                    if (directory) { children.Add(prefix + Uri.EscapeDataString(clean) + "/"); continue; }
                    // Takes the last number at the end of the line, so text ending in " 48213"
                    // gives 48213, while a size such as "47K" does not match and gives -1.
                    Match sizeText = Regex.Match(match.Groups[2].Value, @"\s(\d+)\s*$");
                    long size; if (!long.TryParse(sizeText.Groups[1].Value, out size)) size = -1;
                    // For example, prefix "mta/config/" and name "coreconfig.xml" give
                    // "mta\config\coreconfig.xml".
                    files.Add(new Entry { Relative = Uri.UnescapeDataString(prefix).Replace('/', '\\') + clean, Size = size });
                }
            });
            prefixes = children.ToList();
        }
        List<Entry> entries = files.ToList(); if (entries.Count == 0) throw new InvalidDataException("Каталог CDN пуст.");
        recent = entries; catalogTime = DateTime.UtcNow; return entries;
    }
    // ETag is transport identity; SHA-256 proves the installed bytes independently.
    private static string Hash(Stream stream) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
    // Returns "ready", "update", or "broken".
    internal static string Sync(string root, bool install, Action<string> progress, bool audit = false, TransferControl control = null, Action<string, string, string> verified = null) {
        List<Entry> entries = Catalog(install && verified == null);
        // In check mode the catalog paths go to GameRelease.RemoveExtras before any file is
        // compared.
        if (!install) GameRelease.RemoveExtras(root, entries.Select(file => file.Relative));
        if (entries.Count == 0) throw new InvalidDataException("Каталог CDN пуст.");
        // Holds one receipt per target file: line one is the ETag, line two the SHA-256.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALBERIO Project", "Receipts");
        if (install) Directory.CreateDirectory(cache);
        List<Action> transfers = new List<Action>(); long total = 0, received = 0;
        Stopwatch timer = new Stopwatch(); long lastReport = -250;
        // Sends "received|total|secondsLeft". For example, 25 of 100 units after 5 s gives
        // ceil(75*5/25) = 15; before 1 s has passed, or before any bytes arrive, it sends -1.
        Action report = () => { long now = timer.ElapsedMilliseconds;
            long remaining = received > 0 && now >= 1000
                ? (long)Math.Ceiling((total - received) * (now / 1000.0) / received) : -1L;
            progress(received + "|" + total + "|" + remaining); lastReport = now; };
        // Each file counts for at least 1, so empty or unsized files still move the audit bar.
        long scanTotal = audit ? entries.Sum(f => Math.Max(1L, f.Size)) : 0, scanned = 0, lastScan = 0;
        Stopwatch scanClock = Stopwatch.StartNew(); object scanLock = new object();
        Action<long> advance = amount => {
            if (!audit || amount <= 0) return; lock (scanLock) {
                scanned += amount; long now = scanClock.ElapsedMilliseconds;
                // Reports at most every 150 ms, except for the final update when the scan
                // completes.
                if (now - lastScan < 150 && scanned < scanTotal) return;
                long remaining = now >= 1000
                    ? (long)Math.Ceiling((scanTotal - scanned) * (now / 1000.0) / scanned) : -1L;
                progress("audit|" + scanned + "|" + scanTotal + "|" + remaining); lastScan = now; } };
        if (audit) progress("audit|0|" + scanTotal + "|-1");
        int issue = 0; // 1 = content changed, 2 = broken file
        Parallel.ForEach(entries, Workers, (entry, loop) => {
            // Each entry's audit budget: mark debits hashed bytes against it, and the finally
            // credits whatever is left, so each entry adds exactly max(1, Size).
            long remaining = Math.Max(1L, entry.Size);
            Action<int> mark = audit ? bytes => { long part = Math.Min(remaining, bytes); remaining -= part; advance(part); } : (Action<int>)null;
            try {
            if (control != null) control.Wait();
            string relative = entry.Relative; string target = Distribution.Target(root, relative);
            // Logs, dumps, browser cache, server resources and these runtime files are never
            // checked or overwritten.
            if (relative.StartsWith(@"mta\logs\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith(@"mta\dumps\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("mta\\cef\\cache\\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith(@"mods\deathmatch\resources\", StringComparison.OrdinalIgnoreCase) ||
                new[] { @"mta\core.log", @"mta\core.log.flag", @"mta\core.dmp",
                        @"mta\config\servercache.xml" }.Contains(relative, StringComparer.OrdinalIgnoreCase)) return;
            // coreconfig.xml is installed only when missing, so an existing local configuration is
            // kept.
            if (relative.Equals(@"mta\config\coreconfig.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) return;
            string receipt;
            // The receipt is named by the hash of the upper-cased target path, so paths differing
            // only in letter case share one receipt.
            using (MemoryStream name = new MemoryStream(Encoding.UTF8.GetBytes(target.ToUpperInvariant()))) receipt = Path.Combine(cache, Hash(name));
            string[] state = File.Exists(receipt) ? File.ReadAllLines(receipt) : new string[0];
            Uri uri = new Uri(Source, string.Join("/", relative.Split('\\').Select(Uri.EscapeDataString).ToArray()));
            string tag = null;
            long size = entry.Size;
            // A HEAD request is made only when the size is unknown or a receipt and the file both
            // exist; otherwise tag stays null and the file cannot count as clean.
            if (size < 0 || (state.Length == 2 && File.Exists(target))) {
                using (HttpWebResponse headers = Open(uri, "HEAD")) { tag = headers.Headers["ETag"]; size = headers.ContentLength; }
            }
            bool clean = state.Length == 2 && !string.IsNullOrEmpty(tag) && state[0] == tag;
            if (clean && Distribution.Matches(target, state[1], mark)) { if (verified != null) verified(relative, target, state[1]); return; }
            // In check mode, when the server gives no ETag, the remote bytes are downloaded and
            // hashed to compare with the local file.
            if (!install && state.Length == 2 && File.Exists(target) && string.IsNullOrEmpty(tag)) {
                using (HttpWebResponse response = Open(uri, "GET"))
                using (Stream input = response.GetResponseStream()) {
                    if (Distribution.Matches(target, Hash(input), null)) return;
                }
            }
            // A matching ETag with a failed hash means a damaged local file (2), set only if
            // nothing is recorded yet; changed content (1) overrides it and stops the loop.
            if (!install) { if (clean) Interlocked.CompareExchange(ref issue, 2, 0); else Interlocked.Exchange(ref issue, 1); if (!clean) loop.Stop(); return; }
            if (size < 0) throw new InvalidDataException("CDN не сообщил размер файла.");
            // The total starts from listed or HEAD sizes and is corrected once each GET reports
            // its length.
            Interlocked.Add(ref total, size);
            // Downloads are only queued here and run one at a time after the scan.
            lock (transfers) transfers.Add(delegate {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A unique part file avoids locks left by an interrupted launch.
                string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
                try {
                    using (HttpWebResponse response = OpenOnce(uri, "GET"))
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        // The GET's own ETag is the one saved in the receipt.
                        tag = response.Headers["ETag"];
                        if (response.ContentLength >= 0) total += response.ContentLength - size;
                        byte[] buffer = new byte[81920]; int count;
                        while (true) {
                            if (control != null) control.Wait();
                            if ((count = input.Read(buffer, 0, buffer.Length)) == 0) break;
                            output.Write(buffer, 0, count);
                            received += count;
                            if (timer.ElapsedMilliseconds - lastReport >= 250) report();
                        }
                        // A short body raises EndOfStreamException, which Transient treats as
                        // retryable.
                        if (response.ContentLength >= 0 && output.Length != response.ContentLength) throw new EndOfStreamException();
                    }
                    string hash; using (FileStream verify = File.OpenRead(part)) hash = Hash(verify);
                    if (File.Exists(target)) {
                        // Replace is weaker against power loss than rename, so use it only when required.
                        if (!Distribution.Matches(target, hash, null)) File.Replace(part, target, null);
                    } else File.Move(part, target);
                    // The receipt is written only after the file is in place, so a failed transfer
                    // leaves no receipt for it.
                    File.WriteAllLines(receipt, new[] { tag ?? "", hash });
                    if (verified != null) verified(relative, target, hash);
                } finally { if (File.Exists(part)) File.Delete(part); }
            });
            } finally { if (audit) advance(remaining); }
        });
        // Only check mode sets issue, so an install always goes on to its downloads.
        if (issue != 0) return issue == 2 ? "broken" : "update";
        if (install && transfers.Count > 0) {
            // The timer starts only now, so the time estimate covers downloads and not the scan.
            timer.Start(); report();
            foreach (Action transfer in transfers) {
                // Counters are saved so a failed attempt's partial bytes are rolled back before
                // the retry; backoff matches Open.
                long receivedBefore = received, totalBefore = total;
                for (int retry = 0; ; retry++) {
                    if (control != null) control.Wait();
                    try { transfer(); break; }
                    catch (Exception error) {
                        if (retry >= 2 || !Transient(error)) throw;
                        received = receivedBefore; total = totalBefore; report(); Thread.Sleep(500 * (retry + 1));
                    }
                }
            }
            report();
        }
        return "ready";
    }
}
