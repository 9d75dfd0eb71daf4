using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Holds up to two named mutexes plus an open, unshared lock file inside the folder. An
    /// instance from TryAcquire owns all three until Dispose.
    /// </summary>
    internal sealed class EngineMutationLock : IDisposable
    {
        private Mutex _primary;
        private Mutex _canonical;
        private FileStream _lockFile;

        public string BaseDirectory { get; private set; }

        private EngineMutationLock() { }

        /// <summary>
        /// Returns null with a Korean refusal on any failure, after releasing whatever was already
        /// taken. On success refusal is empty and the caller must Dispose the lease.
        /// </summary>
        public static EngineMutationLock TryAcquire(string projectRoot, out string refusal)
        {
            refusal = "";
            EngineMutationLock lease = new EngineMutationLock();
            try
            {
                string full = TrimToFolder(Path.GetFullPath(projectRoot));
                // Lowercased because Windows paths ignore case. Hashing keeps backslashes and path
                // length out of the mutex name.
                string hash = Sha256Hex(full.ToLowerInvariant());
                // Locks the path as given before touching the filesystem, so two callers using the
                // same spelling collide even if resolution later fails.
                if (!lease.TakeMutex(hash, out lease._primary))
                {
                    refusal = "이 폴더의 Updater에서 다른 변경 작업이 이미 실행 중입니다.\r\n\r\n" + full;
                    lease.Dispose();
                    return null;
                }
                string physical = ResolveExistingPath(full);
                if (!string.Equals(physical, full, StringComparison.OrdinalIgnoreCase))
                {
                    full = TrimToFolder(physical);
                }
                // A second mutex is needed only when links or a different spelling lead to another
                // real folder. Then two spellings of one folder still meet on this name.
                string canonicalHash = Sha256Hex(full.ToLowerInvariant());
                if (!string.Equals(canonicalHash, hash, StringComparison.Ordinal)
                    && !lease.TakeMutex(canonicalHash, out lease._canonical))
                {
                    refusal = "같은 실제 Updater 폴더에서 다른 변경 작업이 이미 실행 중입니다: " + full;
                    lease.Dispose();
                    return null;
                }
                try
                {
                    // The Local fallback covers only this session, so the unshared lock file is
                    // what excludes processes in other sessions.
                    lease._lockFile = OpenExclusiveRegularFile(Path.Combine(full, ".updater.instance.lock"));
                }
                catch (Exception lockError)
                {
                    refusal = "다른 Windows 세션에서 변경 작업이 실행 중이거나 인스턴스 잠금을 안전하게 얻을 수 없습니다: " + lockError.Message;
                    lease.Dispose();
                    return null;
                }
                lease.BaseDirectory = full;
                return lease;
            }
            catch (Exception ex)
            {
                refusal = "변경 작업 잠금을 확인하지 못했습니다: " + ex.Message;
                lease.Dispose();
                return null;
            }
        }

        private bool TakeMutex(string hash, out Mutex mutex)
        {
            mutex = null;
            // Global is tried first. Local is used only when creating the Global name is
            // unauthorized; an unauthorized Local rethrows.
            foreach (string scope in new[] { "Global", "Local" })
            {
                Mutex created = null;
                bool got;
                try { created = new Mutex(false, scope + "\\UniversalPortableUpdater_" + hash); }
                catch (UnauthorizedAccessException)
                {
                    if (scope == "Global") { continue; }
                    throw;
                }
                try { got = created.WaitOne(0, false); }
                catch (AbandonedMutexException) { got = true; }
                if (!got)
                {
                    created.Dispose();
                    return false;
                }
                mutex = created;
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            // The file is closed before the mutexes are released. Otherwise a waiter could win the
            // mutex and then fail on the still-open file.
            if (_lockFile != null) { try { _lockFile.Dispose(); } catch { } _lockFile = null; }
            ReleaseMutex(ref _canonical);
            ReleaseMutex(ref _primary);
        }

        private static void ReleaseMutex(ref Mutex mutex)
        {
            if (mutex == null) { return; }
            // ReleaseMutex throws unless called on the acquiring thread. That throw is swallowed,
            // and Dispose still runs.
            try { mutex.ReleaseMutex(); } catch { }
            try { mutex.Dispose(); } catch { }
            mutex = null;
        }

        private static string TrimToFolder(string full)
        {
            string root = Path.GetPathRoot(full);
            // A bare root keeps its separator, because "C:" alone means the drive's current
            // folder. "C:\Tools\" becomes "C:\Tools", and "C:\" stays as is.
            if (full.Length <= root.Length) { return full; }
            return full.TrimEnd('\\', '/');
        }

        private static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }

        private static string FinalPath(SafeFileHandle handle)
        {
            StringBuilder built = new StringBuilder(32768);
            uint n = NativeMethods.GetFinalPathNameByHandle(handle, built, (uint)built.Capacity, 0);
            if (n == 0) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
            // When the buffer is too small the call returns the needed size, including the
            // terminating null, so one retry with that size is made.
            if (n >= (uint)built.Capacity)
            {
                built = new StringBuilder((int)n + 1);
                n = NativeMethods.GetFinalPathNameByHandle(handle, built, (uint)built.Capacity, 0);
                if (n == 0 || n >= (uint)built.Capacity) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
            }
            string raw = built.ToString();
            // "\\?\UNC\srv\share\x" becomes "\\srv\share\x", and "\\?\C:\x" becomes "C:\x", so the
            // result compares against ordinary full paths.
            if (raw.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) { return @"\\" + raw.Substring(8); }
            if (raw.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) { return raw.Substring(4); }
            return raw;
        }

        private static bool PathEntryExists(string path)
        {
            try { return Directory.Exists(path) || File.Exists(path); }
            catch { return false; }
        }

        // No access rights, share R/W/D, OPEN_EXISTING, and backup semantics so folders can be opened.
        private static string Resolve(string path)
        {
            using (SafeFileHandle handle = NativeMethods.CreateFile(
                path, 0, NativeMethods.ShareRead | NativeMethods.ShareWrite | NativeMethods.ShareDelete,
                IntPtr.Zero, NativeMethods.OpenExisting,
                NativeMethods.FlagBackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                return FinalPath(handle);
            }
        }

        /// <summary>
        /// Walks the existing prefix and refuses reparse points and files used as folders. It then
        /// resolves the deepest existing component by handle and re-appends the missing tail. If
        /// D:\Apps exists but New\Sub does not, only D:\Apps is resolved.
        /// </summary>
        internal static string ResolveExistingPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) { throw new ArgumentException("최종 경로를 확인할 값이 비어 있습니다."); }
            string full = Path.GetFullPath(fullPath);
            string root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new ArgumentException("경로의 루트를 확인할 수 없습니다: " + fullPath);
            }
            string rest = full.Substring(root.Length).Trim('\\', '/');
            string[] parts = string.IsNullOrWhiteSpace(rest) ? new string[0] : rest.Split(new[] { '\\', '/' });
            if (!PathEntryExists(root)) { return full; }
            string fullyWalked = root;
            int walked = 0;
            try
            {
                if (((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0))
                    throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + root);
            }
            catch
            {
                // Errors, including the reparse refusal, are rethrown while the root exists. The
                // input is returned unchanged only if the root has vanished.
                if (PathEntryExists(root)) { throw; }
                return full;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                string part = Path.Combine(fullyWalked, parts[i]);
                if (!PathEntryExists(part)) { break; }
                FileAttributes fa = File.GetAttributes(part);
                if ((fa & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + part);
                if ((fa & FileAttributes.Directory) == 0 && i < parts.Length - 1)
                    throw new IOException("경로의 중간 구간이 폴더가 아닌 파일입니다: " + part);
                fullyWalked = part;
                walked = i + 1;
            }

            // Off Windows the kernel32 calls do not exist; the walk above already refused links, so
            // the walked full path is the answer.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { return full; }
            string resolved;
            try { resolved = Resolve(fullyWalked); }
            catch
            {
                // A failure is tolerated only when the entry disappeared between the walk and the
                // open.
                if (PathEntryExists(fullyWalked)) { throw; }
                return full;
            }
            for (int i = walked; i < parts.Length; i++) { resolved = Path.Combine(resolved, parts[i]); }
            return Path.GetFullPath(resolved);
        }

        /// <summary>
        /// Same walk without resolving. It stops silently at the first missing component.
        /// </summary>
        internal static void AssertNoReparsePoint(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new ArgumentException("경로의 루트를 확인할 수 없습니다: " + path);
            }
            if (!PathEntryExists(root)) { return; }
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + root);
            string rest = full.Substring(root.Length).Trim('\\', '/');
            if (string.IsNullOrWhiteSpace(rest)) { return; }
            string[] parts = rest.Split(new[] { '\\', '/' });
            string current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                if (!PathEntryExists(current)) { return; }
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + current);
                if ((attributes & FileAttributes.Directory) == 0 && i < parts.Length - 1)
                    throw new IOException("경로의 중간 구간이 폴더가 아닌 파일입니다: " + current);
            }
        }

        private static FileStream OpenExclusiveRegularFile(string path)
        {
            string full = Path.GetFullPath(path);
            // Off Windows an unshared FileStream stands in for the kernel32 open.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            // Share mode 0 keeps every other opener out while the handle lives. OpenAlways creates
            // the file if missing. The open-reparse-point flag opens a link itself rather than its
            // target, so the attribute check sees it.
            SafeFileHandle handle = NativeMethods.CreateFile(
                full,
                NativeMethods.GenericRead | NativeMethods.GenericWrite,
                0,
                IntPtr.Zero,
                NativeMethods.OpenAlways,
                NativeMethods.FlagWriteThrough | NativeMethods.FlagOpenReparsePoint,
                IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
            try
            {
                NativeMethods.FileInformation info;
                if (!NativeMethods.GetFileInformationByHandle(handle, out info))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Any of these attribute bits means the handle is not a plain file, so it cannot
                // serve as the lock.
                const uint forbidden = 0x00000400u | 0x00000010u;
                if ((info.FileAttributes & forbidden) != 0)
                {
                    throw new IOException("The instance lock is not a regular file.");
                }
                // Rejects a handle whose final path differs from the one requested.
                string resolved = Path.GetFullPath(FinalPath(handle));
                if (!string.Equals(resolved, full, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("The instance lock resolved to another path.");
                }
                // The FileStream takes ownership of the handle, so the catch below disposes it
                // only on failure.
                return new FileStream(handle, FileAccess.ReadWrite, 1, false);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        private static class NativeMethods
        {
            public const uint GenericRead = 0x80000000;
            public const uint GenericWrite = 0x40000000;
            public const uint ShareRead = 0x00000001;
            public const uint ShareWrite = 0x00000002;
            public const uint ShareDelete = 0x00000004;
            public const uint OpenExisting = 3;
            public const uint OpenAlways = 4;
            public const uint FlagWriteThrough = 0x80000000;
            public const uint FlagBackupSemantics = 0x02000000;
            public const uint FlagOpenReparsePoint = 0x00200000;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
                uint creation, uint flags, IntPtr template);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint length, uint flags);

            [StructLayout(LayoutKind.Sequential)]
            public struct FileInformation
            {
                public uint FileAttributes;
                public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
                public uint VolumeSerialNumber;
                public uint FileSizeHigh;
                public uint FileSizeLow;
                public uint NumberOfLinks;
                public uint FileIndexHigh;
                public uint FileIndexLow;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
        }
    }
}
