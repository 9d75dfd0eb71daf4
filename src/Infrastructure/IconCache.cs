/*
 * Produces 64-pixel icons for catalog rows on one background STA thread and keeps them in memory
 * and as PNG files with a JSON index on disk. Get returns an image already in memory or queues one
 * Job per key. WorkerLoop dequeues jobs, and Resolve reuses a PNG whose source executable still
 * matches its recorded length and write time, or else finds and extracts a fresh icon. The result
 * is stored and announced through IconReady, posted to the constructing thread's
 * SynchronizationContext when one existed. The dictionaries, request set and queue are guarded by
 * _sync, and the index is written back when the worker is idle, after PruneTo and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    // Extracts and serves per-row icons from off the UI thread.
    //
    // An icon comes from the executable already on disk. Extraction is the
    // slow part, so a background worker extracts each icon once, keeps it as
    // a 64x64 PNG under icon_cache in the runtime directory, and raises
    // IconReady when one lands.
    public sealed class IconCache : IDisposable
    {
        /// <summary>
        /// Edge length of every bitmap ToBitmap produces, and the size requested from
        /// PrivateExtractIcons.
        /// </summary>
        public const int IconPixels = 64;

        // Upper bound on the number of records kept in the index.
        private const int MaxEntries = 800;

        /// <summary>
        /// Guards _index, _images, _requested, _queue and worker creation; both the worker thread
        /// and callers of the public methods take it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _directory;
        private readonly string _indexPath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Persistent records keyed by row key, loaded in the constructor and rewritten by
        /// SaveIndex.
        /// </summary>
        private readonly Dictionary<string, Entry> _index = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Images already produced in this session; Get serves these without touching disk.
        /// </summary>
        private readonly Dictionary<string, Image> _images = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Keys queued or resolved in this session, so repeated Get calls for a pending row, or one
        /// that produced no icon, do not enqueue it again until Invalidate clears the key.
        /// </summary>
        private readonly HashSet<string> _requested = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<Job> _queue = new Queue<Job>();
        /// <summary>
        /// Wakes the worker when Get enqueues or Dispose runs; the worker also times out after 1500
        /// ms so it can flush a dirty index.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        /// <summary>
        /// Null when the cache is built on a thread without a context, in which case IconReady
        /// fires on the worker thread.
        /// </summary>
        private readonly SynchronizationContext _ui;
        private Thread _worker;
        private volatile bool _disposed;
        /// <summary>
        /// Set whenever _index changes and cleared by SaveIndex under the lock once it has taken a
        /// snapshot.
        /// </summary>
        private bool _indexDirty;

        public event Action<string> IconReady;

        // PrivateExtractIcons asks the file directly for an image of the
        // requested size instead of stretching a smaller associated icon.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint PrivateExtractIcons(
            string file,
            int index,
            int cx,
            int cy,
            IntPtr[] icons,
            int[] ids,
            uint count,
            uint flags);

        /// <summary>
        /// Releases the handle PrivateExtractIcons returned; ExtractIcon calls it from a finally
        /// block.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// A null runtimeDirectory becomes an empty string, so the cache folder resolves against
        /// the current directory. The index is loaded synchronously, before any worker exists.
        /// </summary>
        public IconCache(string runtimeDirectory)
        {
            _directory = Path.Combine(runtimeDirectory ?? "", "icon_cache");
            _indexPath = Path.Combine(_directory, "index.json");
            // IconReady reaches the UI thread only if the cache is constructed on it.
            _ui = SynchronizationContext.Current;
            LoadIndex();
        }

        public string Directory { get { return _directory; } }
        public int PendingCount { get { lock (_sync) return _queue.Count; } }

        // The cached 64 px icon, or null while one is being produced; IconReady
        // says when to ask again.
        public Image Get(AppItem item, string installRoot)
        {
            if (item == null) return null;
            string key = item.Key;
            lock (_sync)
            {
                Image native;
                if (_images.TryGetValue(key, out native)) return native;
                // A key still in flight, or one whose resolve returned null, yields null and no
                // new job.
                if (_requested.Contains(key)) return null;
                _requested.Add(key);
                // The three declared executable paths are read from item.Raw now, so the worker
                // never touches the item; FindExecutable tries them in this order.
                _queue.Enqueue(new Job
                {
                    Key = key,
                    Name = item.Name,
                    InstallRoot = installRoot,
                    Preferred = new string[]
                    {
                        ConfigValue.String(item.Raw, "MainExecutable"),
                        ConfigValue.String(item.Raw, "VersionExePath"),
                        ConfigValue.String(item.Raw, "RenameTarget")
                    }
                });
            }
            // The worker is started lazily on the first miss, and Set wakes it if it is waiting.
            EnsureWorker();
            _signal.Set();
            return null;
        }

        // Forget one row's icon, so it is asked for again.
        public void Invalidate(string key)
        {
            // Only the in-memory copy and the request flag are dropped; the index record and PNG
            // remain, so the next Get usually reloads the PNG through Resolve when the executable
            // is unchanged.
            lock (_sync)
            {
                _requested.Remove(key);
                Image native;
                if (_images.TryGetValue(key, out native)) _images.Remove(key);
            }
        }

        /// <summary>
        /// Same as Invalidate for every row at once.
        /// </summary>
        public void InvalidateAll()
        {
            lock (_sync)
            {
                _requested.Clear();
                _images.Clear();
            }
        }

        // Drops cache entries (and their PNG files) for apps that are no longer
        // in the catalog, so the folder tracks the app's size.
        public void PruneTo(ICollection<string> liveKeys)
        {
            List<string> losing;
            lock (_sync)
            {
                // Keys are collected first because _index cannot be modified while it is being
                // enumerated.
                losing = new List<string>();
                foreach (string key in _index.Keys)
                    if (!liveKeys.Contains(key)) losing.Add(key);
                foreach (string key in losing)
                {
                    // A null File gives a path equal to the cache folder itself, which File.Exists
                    // rejects, so nothing is deleted for that entry.
                    DeleteQuiet(Path.Combine(_directory, _index[key].File ?? ""));
                    _index.Remove(key);
                    _indexDirty = true;
                }
            }
            // SaveIndex returns at once when nothing was removed.
            SaveIndex();
            // Sweep files the index no longer references too - a crashed run can
            // leave an orphan PNG the index never learned about.
            try
            {
                if (!System.IO.Directory.Exists(_directory)) return;
                // Case-insensitive because Windows file names are; the names come from
                // SafeFileName.
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                lock (_sync)
                    foreach (var entry in _index.Values)
                        if (!string.IsNullOrEmpty(entry.File)) referenced.Add(entry.File);
                foreach (string pngPath in System.IO.Directory.GetFiles(_directory, "*.png"))
                    if (!referenced.Contains(Path.GetFileName(pngPath)))
                        DeleteQuiet(pngPath);
            }
            catch { /* best effort - a stale PNG is harmless */ }
        }

        private void EnsureWorker()
        {
            lock (_sync)
            {
                // At most one worker per instance, and none once Dispose has run.
                if (_worker != null || _disposed) return;
                _worker = new Thread(WorkerLoop);
                _worker.IsBackground = true;
                _worker.Name = "IconCache";
                // Below normal so extraction does not compete with the window.
                _worker.Priority = ThreadPriority.BelowNormal;
                // SetApartmentState must be called before Start.
                _worker.SetApartmentState(ApartmentState.STA);
                _worker.Start();
            }
        }

        /// <summary>
        /// One job per iteration; idle iterations save a dirty index and then wait up to 1.5 s, so
        /// index writes are batched rather than made per icon.
        /// </summary>
        private void WorkerLoop()
        {
            while (!_disposed)
            {
                Job job = null;
                lock (_sync) { if (_queue.Count > 0) job = _queue.Dequeue(); }
                if (job == null)
                {
                    if (_indexDirty) SaveIndex();
                    _signal.WaitOne(1500);
                    continue;
                }
                Image icon = null;
                try { icon = Resolve(job); }
                catch (Exception ex) { AppDiagnostics.Log("IconCache " + job.Name + ": " + ex.Message); }
                // A null result leaves the key in _requested, so that row shows no icon until
                // invalidated.
                if (icon == null) continue;
                lock (_sync) _images[job.Key] = icon;
                // Copied into a local so the posted delegate captures this job's key.
                string key = job.Key;
                if (_ui != null) _ui.Post(delegate { RaiseReady(key); }, null);
                else RaiseReady(key);
            }
        }

        /// <summary>
        /// Reading the event into a local keeps a handler removed between the check and the call
        /// from causing a null invocation.
        /// </summary>
        private void RaiseReady(string key)
        {
            Action<string> handler = IconReady;
            if (handler != null) handler(key);
        }

        // Returns the cached PNG when the executable has not changed since it
        // was extracted, which is almost always - otherwise it rescans and
        // converts, and only those misses pay for it.
        private Image Resolve(Job job)
        {
            Entry known;
            lock (_sync) _index.TryGetValue(job.Key, out known);
            if (known != null && !string.IsNullOrEmpty(known.Source) && File.Exists(known.Source))
            {
                var info = new FileInfo(known.Source);
                // For example, an executable rewritten by an update has a new LastWriteTimeUtc,
                // its Ticks no longer equal Stamp, and the icon is extracted again.
                if (info.Length == known.Size && info.LastWriteTimeUtc.Ticks == known.Stamp)
                {
                    // A recorded failure is not retried while the executable is unchanged.
                    if (known.NoIcon) return null;
                    string cached = Path.Combine(_directory, known.File ?? "");
                    if (File.Exists(cached))
                    {
                        // The bytes are read fully and copied into a new Bitmap, so the returned
                        // image does not depend on the PNG file or the stream.
                        using (var stream = new MemoryStream(File.ReadAllBytes(cached)))
                            return new Bitmap(Image.FromStream(stream));
                    }
                }
            }

            // Reached on any miss: no record, a changed or vanished source, or a missing PNG.
            string exe = FindExecutable(job);
            if (exe == null) return null;
            var exeInfo = new FileInfo(exe);
            Bitmap icon = ExtractIcon(exe);
            // The name depends only on the key, so re-extracting a row overwrites its earlier PNG.
            string fileName = SafeFileName(job.Key) + ".png";
            // Recorded even when extraction failed, with NoIcon set, so the fast path skips this
            // executable next time.
            var entry = new Entry
            {
                Source = exe,
                Stamp = exeInfo.LastWriteTimeUtc.Ticks,
                Size = exeInfo.Length,
                File = fileName,
                NoIcon = icon == null
            };
            // If saving fails the entry still names the PNG; the fast path then finds no file and
            // re-extracts.
            if (icon != null)
            {
                try
                {
                    if (!System.IO.Directory.Exists(_directory)) System.IO.Directory.CreateDirectory(_directory);
                    icon.Save(Path.Combine(_directory, fileName), System.Drawing.Imaging.ImageFormat.Png);
                }
                catch (Exception ex) { AppDiagnostics.Log("IconCache save: " + ex.Message); }
            }
            lock (_sync)
            {
                // Cap the index; past the limit the icon is still returned for
                // the current row but is not recorded.
                if (_index.Count >= MaxEntries && !_index.ContainsKey(job.Key)) return icon;
                _index[job.Key] = entry;
                _indexDirty = true;
            }
            return icon;
        }

        // The declared executable first, then the best-scoring executable in
        // the install folder.
        private static string FindExecutable(Job job)
        {
            string root = job.InstallRoot;
            // No usable install root means no executable and therefore no icon.
            if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root)) return null;

            foreach (string preferred in job.Preferred)
            {
                string name = (preferred ?? "").Trim();
                // Only entries ending in .exe count; blank values and other file types are
                // skipped.
                if (name.Length == 0 || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Relative names resolve against the install root; the try absorbs paths with
                    // invalid characters.
                    string probe = Path.IsPathRooted(name) ? name : Path.Combine(root, name);
                    if (File.Exists(probe)) return probe;
                }
                catch { }
            }

            var candidates = new List<string>();
            try { candidates.AddRange(System.IO.Directory.GetFiles(root, "*.exe", SearchOption.TopDirectoryOnly)); }
            catch { }
            // Only when the root holds no executables are up to 24 immediate subfolders scanned,
            // each one level deep.
            if (candidates.Count == 0)
            {
                try
                {
                    string[] folders = System.IO.Directory.GetDirectories(root);
                    for (int i = 0; i < folders.Length && i < 24; i++)
                    {
                        try { candidates.AddRange(System.IO.Directory.GetFiles(folders[i], "*.exe", SearchOption.TopDirectoryOnly)); }
                        catch { }
                    }
                }
                catch { }
            }
            if (candidates.Count == 0) return null;

            string best = null;
            int bestScore = int.MinValue;
            string[] tokens = Tokens(job.Name);
            foreach (string candidate in candidates)
            {
                string name = Path.GetFileNameWithoutExtension(candidate).ToLowerInvariant();
                int score = 0;
                // Each name token of two or more characters found in the file name adds 40,
                // helper-like words subtract 60 once, a name ending in 64 adds 6, portable adds 4,
                // each whole MiB adds 1 up to 20, and a root-level file adds 5. For a row named
                // Foo Bar, a 3 MiB foobar.exe in the root scores 40+40+3+5=88, while a 1 MiB
                // foo_updater.exe scores 40-60+1+5=-14.
                foreach (string token in tokens) if (token.Length >= 2 && name.Contains(token)) score += 40;
                if (name.Contains("uninst") || name.Contains("unins0") || name.Contains("setup")
                    || name.Contains("update") || name.Contains("crash") || name.Contains("helper")
                    || name.Contains("install") || name.Contains("report") || name.Contains("elevate")
                    || name.Contains("service") || name.Contains("cli")) score -= 60;
                if (name.EndsWith("64")) score += 6;
                if (name.Contains("portable")) score += 4;
                try { score += (int)Math.Min(20, new FileInfo(candidate).Length / (1024 * 1024)); }
                catch { }
                // A top-level executable beats one buried in a subfolder of equal weight.
                if (Path.GetDirectoryName(candidate).Length == root.TrimEnd('\\').Length) score += 5;
                // Strict comparison keeps the earlier candidate on ties, in the order GetFiles
                // returned them.
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Lowercases the name and splits on every non-letter, non-digit character, then drops
        /// generic words; Foo-Bar Portable (x64) yields foo and bar.
        /// </summary>
        private static string[] Tokens(string name)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            string lower = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c)) current.Append(c);
                else if (current.Length > 0) { tokens.Add(current.ToString()); current.Length = 0; }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            tokens.RemoveAll(delegate(string token) { return token == "portable" || token == "x64" || token == "x86" || token == "poc" || token == "chocolatey"; });
            return tokens.ToArray();
        }

        // Asks for the 64 px image first and falls back to the file's
        // associated icon.
        private static Bitmap ExtractIcon(string exe)
        {
            IntPtr[] handles = new IntPtr[1];
            int[] ids = new int[1];
            Bitmap native = null;
            try
            {
                uint got = PrivateExtractIcons(exe, 0, IconPixels, IconPixels, handles, ids, 1, 0);
                // Both zero and the all-ones value are treated as no icon.
                if (got > 0 && got != 0xFFFFFFFFu && handles[0] != IntPtr.Zero)
                {
                    // Disposing the Icon wrapper does not free a handle passed to FromHandle,
                    // which is why the finally block still calls DestroyIcon.
                    using (Icon extracted = Icon.FromHandle(handles[0]))
                        native = ToBitmap(extracted);
                }
            }
            catch { }
            finally
            {
                if (handles[0] != IntPtr.Zero) DestroyIcon(handles[0]);
            }
            if (native != null) return native;

            // Fallback when the sized extraction failed or returned nothing.
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(exe))
                    return icon == null ? null : ToBitmap(icon);
            }
            catch { return null; }
        }

        // Draws the icon into a fresh square 32bpp buffer.
        private static Bitmap ToBitmap(Icon icon)
        {
            // Whatever the source size, the icon is scaled to 64x64 with bicubic filtering over a
            // transparent background.
            Bitmap output = new Bitmap(IconPixels, IconPixels, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(output))
            using (Bitmap raw = icon.ToBitmap())
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(raw, new Rectangle(0, 0, IconPixels, IconPixels));
            }
            return output;
        }

        private static string SafeFileName(string key)
        {
            // The first 10 bytes of the SHA-1 of the UTF-8 key, as 20 lowercase hex characters,
            // give any key a fixed-length name with no path characters.
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                var text = new StringBuilder();
                for (int i = 0; i < 10; i++) text.Append(hash[i].ToString("x2"));
                return text.ToString();
            }
        }

        // A corrupt index only costs a re-extract.
        private void LoadIndex()
        {
            try
            {
                if (!File.Exists(_indexPath)) return;
                // Values are parsed back from strings below; when parsing fails TryParse leaves 0
                // or false, so the stamp check misses and the icon is re-extracted.
                var raw = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_indexPath, Encoding.UTF8));
                if (raw == null) return;
                foreach (var pair in raw)
                {
                    var record = pair.Value as System.Collections.Generic.IDictionary<string, object>;
                    if (record == null) continue;
                    long stamp, size;
                    bool noIcon;
                    long.TryParse(ConfigValue.String(record, "Stamp"), out stamp);
                    long.TryParse(ConfigValue.String(record, "Size"), out size);
                    bool.TryParse(ConfigValue.String(record, "NoIcon"), out noIcon);
                    _index[pair.Key] = new Entry
                    {
                        Source = ConfigValue.String(record, "Source"),
                        Stamp = stamp,
                        Size = size,
                        File = ConfigValue.String(record, "File"),
                        NoIcon = noIcon
                    };
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("IconCache.LoadIndex", ex);
                // Any failure discards entries loaded so far, so the cache starts empty rather
                // than partly filled.
                _index.Clear();
            }
        }

        private void SaveIndex()
        {
            // The index is copied into plain dictionaries under the lock, and the disk write
            // happens outside it.
            var raw = new Dictionary<string, object>(StringComparer.Ordinal);
            lock (_sync)
            {
                if (!_indexDirty) return;
                foreach (var pair in _index)
                    raw[pair.Key] = new Dictionary<string, object>
                    {
                        { "Source", pair.Value.Source ?? "" },
                        { "Stamp", pair.Value.Stamp.ToString(CultureInfo.InvariantCulture) },
                        { "Size", pair.Value.Size.ToString(CultureInfo.InvariantCulture) },
                        { "File", pair.Value.File ?? "" },
                        { "NoIcon", pair.Value.NoIcon }
                    };
                _indexDirty = false;
            }
            try
            {
                if (!System.IO.Directory.Exists(_directory)) System.IO.Directory.CreateDirectory(_directory);
                // Writing a temporary file and then replacing means an interrupted write leaves
                // the previous index in place.
                string tmp = _indexPath + ".tmp";
                File.WriteAllText(tmp, _json.Serialize(raw), new UTF8Encoding(false));
                if (File.Exists(_indexPath)) File.Replace(tmp, _indexPath, null);
                else File.Move(tmp, _indexPath);
            }
            catch (Exception ex) { AppDiagnostics.Log("IconCache index save: " + ex.Message); }
        }

        private static void DeleteQuiet(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Stops the worker loop after its current job and flushes the index; the worker thread is
        /// not joined.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _signal.Set();
            SaveIndex();
        }

        /// <summary>
        /// Stamp is LastWriteTimeUtc.Ticks and Size the byte length of Source at extraction time;
        /// File is a name inside the cache folder.
        /// </summary>
        private sealed class Entry
        {
            public string Source;
            public long Stamp;
            public long Size;
            public string File;
            // No icon could be extracted from Source.
            public bool NoIcon;
        }

        /// <summary>
        /// What the worker needs about one row, captured in Get.
        /// </summary>
        private sealed class Job
        {
            public string Key;
            public string Name;
            public string InstallRoot;
            public string[] Preferred;
        }
    }
}
