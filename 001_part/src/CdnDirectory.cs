/*
 * Keeps a local install in step with a remote HTTP directory listing, either by checking it or by
 * downloading what is missing or changed. Catalog crawls the listing pages one level at a time, in
 * parallel, and builds a list of files with their relative paths and sizes. Sync compares each
 * listed file with a per-file receipt on disk that holds an ETag and a SHA-256 digest. In check
 * mode it returns a status word. In install mode it queues downloads and runs them one by one
 * after the parallel pass. Every request goes through Open or OpenOnce, and transient network
 * failures are retried there or in Sync's transfer loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class CdnDirectory
{
    internal static readonly Uri Source = new Uri("https://downloads.example/mta/");
    /// <summary>
    /// Caps both the crawl and the per-file comparison at 12 parallel workers; OpenOnce raises the
    /// connection limit to match.
    /// </summary>
    static readonly ParallelOptions Workers = new ParallelOptions { MaxDegreeOfParallelism = 12 };

    /// <summary>
    /// Size is -1 when the listing line has no readable byte count; Sync then asks for the size
    /// with a HEAD request.
    /// </summary>
    sealed class Entry { public string Relative; public long Size; }
    /// <summary>
    /// Walks the InnerException chain and returns true for errors worth retrying: dropped or
    /// timed-out connections, truncated streams, and HTTP 429 or any 5xx status. On those statuses
    /// it disposes the attached response before returning.
    /// </summary>
    static bool Transient(Exception error)
    {
        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (current is EndOfStreamException || current is SocketException) return true;
            WebException web = current as WebException;
            if (web == null) continue;
            if (web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure ||
                web.Status == WebExceptionStatus.ReceiveFailure || web.Status == WebExceptionStatus.ConnectionClosed ||
                web.Status == WebExceptionStatus.KeepAliveFailure) return true;
            HttpWebResponse response = web.Response as HttpWebResponse;
            if (response != null && (response.StatusCode == (HttpStatusCode)429 || (int)response.StatusCode >= 500))
            {
                response.Dispose();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Makes up to three attempts, waiting 500 ms after the first failure and 1000 ms after the
    /// second. Non-transient errors, including the IOException that OpenOnce throws for a non-200
    /// status, are rethrown at once.
    /// </summary>
    internal static HttpWebResponse Open(Uri address, string method)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { return OpenOnce(address, method); }
            catch (Exception error)
            {
                if (attempt >= 2 || !Transient(error)) throw;
                Thread.Sleep(500 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failure. Only a 200 response is
    /// handed back, and the caller must dispose it.
    /// </summary>
    static HttpWebResponse OpenOnce(Uri address, string method)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
        request.ServicePoint.ConnectionLimit = Math.Max(12, request.ServicePoint.ConnectionLimit);
        request.Method = method;
        request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = 60000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode == HttpStatusCode.OK) return response;
        response.Dispose();
        throw new IOException("CDN не вернул файл.");
    }

    static List<Entry> recent;
    static DateTime catalogTime;

    static List<Entry> Catalog(bool reuse)
    {
        // With reuse, a list built less than 30 seconds ago is returned without any request.
        if (reuse && recent != null && DateTime.UtcNow - catalogTime < TimeSpan.FromSeconds(30)) return recent;
        var files = new ConcurrentBag<Entry>();
        // Prefixes are escaped URL paths relative to Source that end in "/"; the empty prefix is
        // the root page.
        var pending = new List<string> { "" };
        while (pending.Count > 0)
        {
            var children = new ConcurrentBag<string>();
            Parallel.ForEach(pending, Workers, prefix =>
            {
                string page;
                using (HttpWebResponse response = Open(new Uri(Source, prefix), "GET"))
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) page = reader.ReadToEnd();
                // A page without the "Index of" title is rejected, so an error page is never
                // parsed as an empty folder.
                if (!page.Contains("<title>Index of ")) throw new InvalidDataException("CDN не вернул список файлов.");
                // Group 1 is the link target and group 2 is the text after the anchor up to the
                // line end, where the size column sits.
                foreach (Match match in Regex.Matches(page, "<a href=\"([^\"<>]+)\">[^<]*</a>([^\r\n<]*)"))
                {
                    string href = WebUtility.HtmlDecode(match.Groups[1].Value);
                    // Skips the parent link, and at the root skips the releases folder and the
                    // release.xml files.
                    if (href == "../" || prefix.Length == 0 && (href == "releases/" || href == "release.xml" || href == "release.xml.disabled")) continue;
                    bool directory = href.EndsWith("/");
                    string name = Uri.UnescapeDataString(directory ? href.Substring(0, href.Length - 1) : href);
                    // Names with path separators or other invalid characters are rejected, so each
                    // path segment is a single name under root.
                    if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidDataException("Недопустимое имя в каталоге CDN.");
                    if (directory) children.Add(prefix + Uri.EscapeDataString(name) + "/");
                    else
                    {
                        // Takes the last number on the line, so "12-Mar 1024" gives 1024 and a "-"
                        // column gives -1.
                        Match size = Regex.Match(match.Groups[2].Value, @"\s(\d+)\s*$");
                        long bytes;
                        if (!long.TryParse(size.Groups[1].Value, out bytes)) bytes = -1;
                        // Relative uses backslashes, for example prefix "mta/config/" with name
                        // "a.xml" gives "mta\config\a.xml".
                        files.Add(new Entry { Relative = Uri.UnescapeDataString(prefix).Replace('/', '\\') + name, Size = bytes });
                    }
                }
            });
            pending = children.ToList();
        }
        List<Entry> catalog = files.ToList();
        if (catalog.Count == 0) throw new InvalidDataException("Каталог CDN пуст.");
        recent = catalog;
        catalogTime = DateTime.UtcNow;
        return catalog;
    }

    static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Returns "update" when a file lacks a matching receipt in check mode, "broken" when only
    /// recorded files fail their digest check, and "ready" otherwise. In install mode it also
    /// downloads the queued files.
    /// </summary>
    internal static string Sync(string root, bool install, Action<string> progress, bool audit = false,
                                TransferControl control = null, Action<string, string, string> verified = null)
    {
        // The cached list is only reused when installing without a verified callback.
        List<Entry> catalog = Catalog(install && verified == null);
        if (!install) GameRelease.RemoveExtras(root, catalog.Select(file => file.Relative));
        if (catalog.Count == 0) throw new InvalidDataException("Каталог CDN пуст.");
        // Receipts live under local application data, one file per target path.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALBERIO Project", "Receipts");
        if (install) Directory.CreateDirectory(cache);
        List<Action> transfers = new List<Action>();
        long total = 0, received = 0;
        Stopwatch timer = new Stopwatch();
        long lastReport = -250;
        // Sends "received|total|eta", where eta is in seconds. For example, 250 of 1000 bytes
        // after 2000 ms gives ceil(750 × 2 / 250) = 6. Until a second has passed the eta is -1.
        Action report = () =>
        {
            long elapsed = timer.ElapsedMilliseconds;
            long eta = received > 0 && elapsed >= 1000 ? (long)Math.Ceiling((total - received) * (elapsed / 1000.0) / received) : -1;
            progress(received + "|" + total + "|" + eta);
            lastReport = elapsed;
        };
        // Each file counts as at least one unit, so files of unknown or zero size still move the
        // audit bar.
        long scanTotal = audit ? catalog.Sum(f => Math.Max(1L, f.Size)) : 0;
        long scanned = 0, lastScan = 0;
        Stopwatch scanClock = Stopwatch.StartNew();
        object scanLock = new object();
        // Sends "audit|scanned|total|eta" at most every 150 ms, except that the final amount
        // always reports. For example, 400 of 1000 after 2000 ms gives ceil(600 × 2 / 400) = 3.
        Action<long> advance = amount =>
        {
            if (!audit || amount <= 0) return;
            long elapsed;
            lock (scanLock)
            {
                scanned += amount;
                elapsed = scanClock.ElapsedMilliseconds;
                if (elapsed - lastScan < 150 && scanned < scanTotal) return;
                long eta = elapsed < 1000 ? -1 : (long)Math.Ceiling((scanTotal - scanned) * (elapsed / 1000.0) / scanned);
                progress("audit|" + scanned + "|" + scanTotal + "|" + eta);
                lastScan = elapsed;
            }
        };
        if (audit) progress("audit|0|" + scanTotal + "|-1");
        int issue = 0;
        Parallel.ForEach(catalog, Workers, (entry, loop) =>
        {
            long remaining = Math.Max(1L, entry.Size);
            // Limits what a file can add to its own share; the finally block adds whatever
            // remains, so skipped or failed files still finish their share.
            Action<int> chunk = audit ? bytes =>
            {
                long applied = Math.Min(remaining, bytes);
                remaining -= applied;
                advance(applied);
            } : (Action<int>)null;
            try
            {
            if (control != null) control.Wait();
            string relative = entry.Relative;
            string target = Distribution.Target(root, relative);
            // Logs, dumps, caches, downloaded resources and per-user files are never checked or
            // overwritten.
            if (relative.StartsWith("mta\\logs\\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("mta\\dumps\\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("mta\\cef\\cache\\", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("mods\\deathmatch\\resources\\", StringComparison.OrdinalIgnoreCase) ||
                new[] { "mta\\core.log", "mta\\core.log.flag", "mta\\core.dmp", "mta\\config\\servercache.xml" }.Contains(relative, StringComparer.OrdinalIgnoreCase)) return;
            if (relative.Equals("mta\\config\\coreconfig.xml", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) return;
            string receipt;
            // Upper-casing the path makes the receipt name the same whatever the letter case of
            // the target path.
            using (MemoryStream id = new MemoryStream(Encoding.UTF8.GetBytes(target.ToUpperInvariant())))
                receipt = Path.Combine(cache, Hash(id));
            string[] known = File.Exists(receipt) ? File.ReadAllLines(receipt) : new string[0];
            Uri uri = new Uri(Source, string.Join("/", Array.ConvertAll(relative.Split('\\'), Uri.EscapeDataString)));
            string tag = null;
            long size = entry.Size;
            // HEAD is needed when the size is unknown, or when a receipt and the file both exist
            // and the ETag must be compared.
            if (size < 0 || (known.Length == 2 && File.Exists(target)))
            {
                using (HttpWebResponse probe = Open(uri, "HEAD"))
                {
                    tag = probe.Headers["ETag"];
                    size = probe.ContentLength;
                }
            }
            // A receipt only counts when the server ETag equals the stored one; an empty or
            // missing ETag never counts.
            bool recorded = known.Length == 2 && !string.IsNullOrEmpty(tag) && known[0] == tag;
            if (recorded && Distribution.Matches(target, known[1], chunk))
            {
                if (verified != null) verified(relative, target, known[1]);
                return;
            }
            // In check mode with no ETag, the body is downloaded and its digest is compared
            // directly.
            if (!install && known.Length == 2 && File.Exists(target) && string.IsNullOrEmpty(tag))
            {
                using (HttpWebResponse probe = Open(uri, "GET"))
                using (Stream body = probe.GetResponseStream())
                    if (Distribution.Matches(target, Hash(body), null)) return;
            }
            if (!install)
            {
                // CompareExchange sets 2 only if nothing was set, while Exchange always sets 1, so
                // "update" wins over "broken". An unrecorded file also stops the loop early.
                if (recorded) Interlocked.CompareExchange(ref issue, 2, 0); else Interlocked.Exchange(ref issue, 1);
                if (!recorded) loop.Stop();
                return;
            }
            if (size < 0) throw new InvalidDataException("CDN не сообщил размер файла.");
            // Total starts from the listed or HEAD sizes and is corrected per file once the GET
            // reports its length.
            Interlocked.Add(ref total, size);
            lock (transfers) transfers.Add(delegate
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A unique .part name with CreateNew keeps concurrent or retried downloads from
                // writing into the same file.
                string partial = target + "." + Guid.NewGuid().ToString("N") + ".part";
                try
                {
                    using (HttpWebResponse response = OpenOnce(uri, "GET"))
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        tag = response.Headers["ETag"];
                        // For example, if 1000 bytes were expected and the GET reports 1200, total
                        // grows by 200.
                        if (response.ContentLength >= 0) total += response.ContentLength - size;
                        byte[] buffer = new byte[81920];
                        while (true)
                        {
                            if (control != null) control.Wait();
                            int count = input.Read(buffer, 0, buffer.Length);
                            if (count == 0) break;
                            output.Write(buffer, 0, count);
                            received += count;
                            if (timer.ElapsedMilliseconds - lastReport >= 250) report();
                        }
                        // A short body raises EndOfStreamException, which Transient treats as
                        // retryable.
                        if (response.ContentLength >= 0 && output.Length != response.ContentLength) throw new EndOfStreamException();
                    }
                    string digest;
                    using (FileStream verify = File.OpenRead(partial)) digest = Hash(verify);
                    if (File.Exists(target))
                    {
                        // An existing file that already matches the new digest is left in place,
                        // and the finally block removes the partial.
                        if (!Distribution.Matches(target, digest, null)) File.Replace(partial, target, null);
                    }
                    else File.Move(partial, target);
                    // The receipt stores the GET response's ETag, or an empty line if there is
                    // none, followed by the digest.
                    File.WriteAllLines(receipt, new[] { tag ?? "", digest });
                    if (verified != null) verified(relative, target, digest);
                }
                finally { if (File.Exists(partial)) File.Delete(partial); }
            });
            }
            finally { if (audit) advance(remaining); }
        });
        if (issue != 0) return issue == 2 ? "broken" : "update";
        // Downloads run one at a time here, so the shared received and total counters are only
        // changed from this loop.
        if (install && transfers.Count > 0)
        {
            timer.Start();
            report();
            foreach (Action file in transfers)
            {
                long savedBytes = received, savedTotal = total;
                for (int attempt = 0; ; attempt++)
                {
                    if (control != null) control.Wait();
                    try { file(); break; }
                    catch (Exception error)
                    {
                        if (attempt >= 2 || !Transient(error)) throw;
                        // Before a retry, the counters go back to their values before this file,
                        // so the partly downloaded bytes are not counted twice.
                        received = savedBytes; total = savedTotal;
                        report();
                        Thread.Sleep(500 * (attempt + 1));
                    }
                }
            }
            report();
        }
        return "ready";
    }
}
