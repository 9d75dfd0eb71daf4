using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Engine
{
    /// <summary>
    /// Extracts the two embedded scripts once per process into a per-user folder and caches the
    /// result. Every engine created afterwards runs from that same verified copy.
    /// </summary>
    public static class EmbeddedEngine
    {
        public const string CoreResource = "PortableManager.Engine.Core.ps1";
        public const string BridgeResource = "PortableManager.EngineBridge.ps1";
        public const string CoreFileName = "Engine.Core.ps1";
        public const string BridgeFileName = "EngineBridge.ps1";
        public const string RootFolderName = "PortableManager-Engine";

        private static readonly Regex BuildFolderName = new Regex(
            @"^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]{6}-[0-9a-f]{16}$",
            RegexOptions.CultureInvariant);
        private static readonly object Gate = new object();
        /// <summary>
        /// Set only after a successful preparation. A failed Prepare leaves it null, so the next
        /// call tries again from scratch.
        /// </summary>
        private static Prepared _prepared;

        // None of these ever touches a network share. %TEMP% is this user's own, local, and where the
        // runner's scratch lives; LocalApplicationData is the fallback if %TEMP% itself cannot be used.
        internal static Func<string[]> BaseFolders { get; set; }

        public static IUpdaterEngine CreateEngine(string projectRoot)
        {
            // Throws EngineUnavailableException when no candidate folder could be prepared.
            Prepared p = Prepare();
            return new ProcessPowerShellEngine(p.BridgePath, projectRoot);
        }

        public static Prepared Prepare()
        {
            lock (Gate)
            {
                // After the first success, later calls return the cached folder even if
                // BaseFolders has changed since.
                if (_prepared != null)
                    return _prepared;
                Stopwatch watch = Stopwatch.StartNew();
                byte[] core = ReadResource(CoreResource);
                byte[] bridge = ReadResource(BridgeResource);
                string coreHash = Sha256(core);
                // Hex gives uppercase digits. The build key lowercases its 16-character slice so
                // that it matches BuildFolderName's [0-9a-f]{16}; otherwise RemoveOldFolders would
                // never recognise earlier builds.
                string bridgeHash = Sha256(bridge);
                // The folder name ties the build to the exact engine bytes compiled into this EXE.
                string buildKey = "1.4.4.261209-" +
                    Sha256(Encoding.ASCII.GetBytes(coreHash + bridgeHash)).Substring(0, 16).ToLowerInvariant();

                List<string> problems = new List<string>();
                // Candidates are tried in order and the first success wins. Each failure is logged
                // and kept for the final error message.
                foreach (string baseFolder in Candidates())
                {
                    // Blank entries are skipped silently, so if every entry is blank the exception
                    // below lists no reasons.
                    if (string.IsNullOrWhiteSpace(baseFolder))
                        continue;
                    try
                    {
                        // A relative candidate resolves against the current working directory.
                        Prepared prepared = PrepareIn(Path.Combine(Path.GetFullPath(baseFolder), RootFolderName),
                            buildKey, core, bridge, coreHash, bridgeHash);
                        prepared.Milliseconds = watch.ElapsedMilliseconds;
                        _prepared = prepared;
                        AppDiagnostics.Log("ENGINE_PREPARED folder=" + prepared.Folder +
                            " written=" + prepared.Written + " ms=" + prepared.Milliseconds +
                            " oldRemoved=" + prepared.OldFoldersRemoved +
                            " core=" + coreHash.Substring(0, 16) + " bridge=" + bridgeHash.Substring(0, 16));
                        return prepared;
                    }
                    catch (Exception ex)
                    {
                        problems.Add(baseFolder + ": " + ex.Message);
                        AppDiagnostics.Log("ENGINE_PREPARE_FAILED " + baseFolder + " " + ex.Message);
                    }
                }
                throw new EngineUnavailableException(
                    "PowerShell 엔진을 준비하지 못했습니다. 실행 파일 안의 엔진을 임시 폴더에 둘 수 없었습니다.\r\n\r\n" +
                    string.Join("\r\n", problems.ToArray()));
            }
        }

        private static IEnumerable<string> Candidates()
        {
            // An override replaces the defaults entirely rather than adding to them.
            if (BaseFolders != null)
                return BaseFolders();
            // Deliberately no AppBaseDir and no working-directory fallback: those are where the untrusted
            // update ZIP lives, and anything we write there could be overwritten by a hostile update.
            return new string[]
            {
                Path.GetTempPath(),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };
        }

        // Preparation mutates a shared, versioned folder: a previous Portable Manager (or a crashed one)
        // may have left a folder named exactly like ours but altered, or still holding its loader open.
        // Every assumption is therefore checked on disk every time, file contents are never trusted,
        // and the loader handles stay open once accepted so the files cannot be rewritten from under
        // this process afterwards.
        private static Prepared PrepareIn(string root, string buildKey, byte[] core, byte[] bridge,
            string coreHash, string bridgeHash)
        {
            // This check stops at the first component that does not exist yet. The repeat after
            // CreateDirectory covers the components it just created.
            AssertNoReparsePoint(root);
            Directory.CreateDirectory(root);
            AssertNoReparsePoint(root);

            // A named mutex serializes preparation between concurrently started instances of this app
            // only. It does not pretend to protect against another user or process.
            using (Mutex gate = new Mutex(false, "Local\\PortableManager.EngineExtract." + buildKey))
            {
                bool held = false;
                try
                {
                    // An abandoned mutex means the previous owner exited without releasing it.
                    // Ownership still passes to this thread, so it counts as held.
                    try { held = gate.WaitOne(TimeSpan.FromSeconds(30)); }
                    catch (AbandonedMutexException) { held = true; }
                    // The mutex name depends only on the build key, not on the folder. If this
                    // times out, the next candidate folder waits on the same mutex.
                    if (!held)
                        throw new IOException("다른 Portable Manager가 엔진을 준비하는 중입니다(30초 대기).");

                    string target = Path.Combine(root, buildKey);
                    bool written = false;
                    // Fast path: an existing folder that verifies is reused and nothing is
                    // written.
                    Prepared prepared = TryUse(target, buildKey, coreHash, bridgeHash);
                    if (prepared == null)
                    {
                        if (Directory.Exists(target) || File.Exists(target))
                        {
                            // Never overwrite it in place: move it aside so this run trusts only files
                            // this code just wrote and verified. Removing the aside copy is best effort.
                            SetAside(root, target);
                        }

                        // The temp folder sits inside root, so the Move below is a rename on the
                        // same volume.
                        string temp = Path.Combine(root, ".tmp-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(temp);
                        try
                        {
                            WriteNew(Path.Combine(temp, CoreFileName), core);
                            WriteNew(Path.Combine(temp, BridgeFileName), bridge);
                            // Directory.Move fails if the target exists. SetAside above is what
                            // clears it.
                            Directory.Move(temp, target);
                        }
                        finally
                        {
                            // After the rename the temp path is gone; if that rename failed this keeps
                            // the tree from leaking.
                            if (Directory.Exists(temp))
                            {
                                try { Directory.Delete(temp, true); }
                                catch { /* stale and bounded; removed by the next run */ }
                            }
                        }
                        written = true;
                        // Verification runs again after writing, and this call also opens the
                        // handles that Prepared keeps.
                        prepared = TryUse(target, buildKey, coreHash, bridgeHash);
                        if (prepared == null)
                            throw new IOException("임시 폴더에 둔 엔진 파일이 실행 파일 안의 엔진과 다릅니다: " + target);
                    }

                    prepared.Written = written;
                    // Runs only once the current build is verified and held. Cleanup never matches
                    // the current build key.
                    prepared.OldFoldersRemoved = RemoveOldFolders(root, buildKey);
                    return prepared;
                }
                finally
                {
                    // ReleaseMutex throws if this thread does not own the mutex, so it is called
                    // only after a successful wait.
                    if (held)
                    {
                        try { gate.ReleaseMutex(); } catch { }
                    }
                }
            }
        }

        // Accepts a folder only if it and its two engine files are not reparse points and the files'
        // exact contents match the embedded engine.
        private static Prepared TryUse(string folder, string buildKey, string coreHash, string bridgeHash)
        {
            // Returns null for any mismatch, and callers treat null as "rebuild". Every null path
            // closes what it opened; on success the open handles pass to the returned Prepared.
            if (!Directory.Exists(folder))
                return null;
            // A reparse point inside our own folder is never something this code writes.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                return null;

            string corePath = Path.Combine(folder, CoreFileName);
            string bridgePath = Path.Combine(folder, BridgeFileName);
            List<FileStream> holds = new List<FileStream>();
            try
            {
                // The order matters: holds[0] is the core file and holds[1] the bridge in the
                // comparison below.
                foreach (string path in new string[] { corePath, bridgePath })
                {
                    if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    {
                        Close(holds);
                        return null;
                    }
                    // FileShare.Read keeps others from writing the file while this process holds it. Hash
                    // the handle we hold, not a fresh open, so there is no gap between verification and use.
                    holds.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                if (!string.Equals(Sha256(holds[0]), coreHash, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Sha256(holds[1]), bridgeHash, StringComparison.OrdinalIgnoreCase))
                {
                    Close(holds);
                    return null;
                }
            }
            catch (IOException) { Close(holds); return null; }
            catch (UnauthorizedAccessException) { Close(holds); return null; }

            return new Prepared
            {
                Folder = folder,
                CorePath = corePath,
                BridgePath = bridgePath,
                BuildKey = buildKey,
                CoreSha256 = coreHash,
                BridgeSha256 = bridgeHash,
                Holds = holds
            };
        }

        private static void SetAside(string root, string target)
        {
            // The ".bad-" prefix lets RemoveOldFolders delete this copy after an hour if the
            // immediate delete fails. A failed Move propagates, and Prepare then tries the next
            // candidate.
            string aside = Path.Combine(root, ".bad-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(target))
                Directory.Move(target, aside);
            else
                File.Move(target, aside);
            try
            {
                if (Directory.Exists(aside))
                    Directory.Delete(aside, true);
                else
                    File.Delete(aside);
            }
            catch { /* already moved out of the way; leftovers are cleaned up later */ }
        }

        // Engine folders hold exactly two file names, so a folder with anything else in it is not ours
        // and is left alone. Old folders still held open are simply skipped and retried by a later run.
        private static int RemoveOldFolders(string root, string buildKey)
        {
            // Returns how many folders were deleted; 0 if root cannot be listed.
            int removed = 0;
            string[] folders;
            try { folders = Directory.GetDirectories(root); }
            catch { return 0; }
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                // A build folder is stale when it is not the current build; a ".tmp-" or ".bad-" folder
                // is stale once it is older than an hour.
                bool oldBuild = BuildFolderName.IsMatch(name) && !string.Equals(name, buildKey, StringComparison.Ordinal);
                // Age comes from the last write time. SafeAge returns zero on error, so an
                // unreadable folder never counts as stale.
                bool staleTemp =
                    (name.StartsWith(".tmp-", StringComparison.Ordinal) ||
                        name.StartsWith(".bad-", StringComparison.Ordinal)) &&
                    SafeAge(folder) > TimeSpan.FromHours(1);
                if (!oldBuild && !staleTemp)
                    continue;
                try
                {
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        continue;
                    // Any unexpected entry throws into the catch below, which keeps the whole
                    // folder. A subfolder that carries an engine file name is rejected too.
                    foreach (string entry in Directory.GetFileSystemEntries(folder))
                    {
                        string entryName = Path.GetFileName(entry);
                        if (!string.Equals(entryName, CoreFileName, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(entryName, BridgeFileName, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("unexpected entry");
                        }
                        if (Directory.Exists(entry))
                            throw new IOException("unexpected folder");
                    }
                    foreach (string file in Directory.GetFiles(folder))
                        File.Delete(file);
                    // A non-recursive delete fails if anything appeared after the check, so
                    // nothing unlisted is removed.
                    Directory.Delete(folder, false);
                    removed++;
                }
                catch
                {
                    // A folder still in use by a running older copy of this app stays there; it is
                    // stale, bounded, and removed by a later run once it is free.
                }
            }
            return removed;
        }

        private static TimeSpan SafeAge(string folder)
        {
            // A last write time in the future gives a negative age, which is never treated as
            // stale.
            try { return DateTime.UtcNow - Directory.GetLastWriteTimeUtc(folder); }
            catch { return TimeSpan.Zero; }
        }

        // CreateNew never replaces an existing file, so a name injected into a brand-new folder is
        // detected rather than silently overwritten.
        private static void WriteNew(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Forces the bytes to disk before the folder is renamed into place.
                stream.Flush(true);
            }
        }

        private static byte[] ReadResource(string name)
        {
            using (Stream stream = typeof(EmbeddedEngine).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new EngineUnavailableException(
                        "이 실행 파일에 PowerShell 엔진이 들어 있지 않습니다(빌드 오류): " + name);
                MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Throws EngineUnavailableException when the resource is absent from the assembly.
        /// </summary>
        public static byte[] ResourceBytes(string name)
        {
            return ReadResource(name);
        }

        private static string Sha256(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        private static string Sha256(FileStream stream)
        {
            // Rewinds first, so the hash covers the whole file whatever the handle's current
            // position.
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        private static string Hex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static void Close(List<FileStream> holds)
        {
            foreach (FileStream stream in holds)
            {
                try { stream.Dispose(); } catch { }
            }
            // Clearing the list keeps a later Close from disposing the same streams again.
            holds.Clear();
        }

        // Our folder path is created under a user-writable directory, so no component on that path may
        // be a reparse point (symlink or junction) that an unprivileged process could redirect.
        private static void AssertNoReparsePoint(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // A path whose root cannot be determined is refused rather than walked.
            if (string.IsNullOrWhiteSpace(root))
                throw new IOException("경로의 루트를 확인할 수 없습니다: " + path);
            // Walks each prefix below the root, for example C:\A, then C:\A\B, then C:\A\B\C. The
            // drive root itself is not tested.
            string cursor = root;
            string[] parts = full.Substring(root.Length).Split(new char[] { '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                cursor = Path.Combine(cursor, part);
                if (!Directory.Exists(cursor) && !File.Exists(cursor))
                    return; // nothing below here exists yet; it will be created fresh
                if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("재분석 지점(심볼릭 링크/정션)이 있는 경로에는 엔진을 두지 않습니다: " + cursor);
            }
        }

        /// <summary>
        /// Only EmbeddedEngine fills these; outside code can read them but not set them.
        /// </summary>
        public sealed class Prepared
        {
            public string Folder { get; internal set; }
            public string BridgePath { get; internal set; }
            public string CorePath { get; internal set; }
            public string BuildKey { get; internal set; }
            public string CoreSha256 { get; internal set; }
            public string BridgeSha256 { get; internal set; }
            public bool Written { get; internal set; }
            public long Milliseconds { get; internal set; }
            public int OldFoldersRemoved { get; internal set; }
            // Held for the life of the process so neither file can be replaced while we still run them.
            internal List<FileStream> Holds = new List<FileStream>();
        }
    }

    /// <summary>
    /// The message is shown to the user and may list one failure reason per candidate folder.
    /// </summary>
    public sealed class EngineUnavailableException : Exception
    {
        public EngineUnavailableException(string message) : base(message) { }
    }
}
