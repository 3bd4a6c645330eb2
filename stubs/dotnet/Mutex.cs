// Stand-in: Mono's named mutexes do not reach across processes on Linux, so a second copy of the
// client would never see the first. This Mutex holds an exclusive, non-blocking flock(2) on a lock
// file in the temp folder instead. The file is named after the user and the mutex name (characters
// other than letters, digits, '-', '_' and '.' become '_'). The kernel drops the lock when the
// holder disposes it or exits, even by a crash. The lock file itself is left in place: deleting it
// while another process opens it could let two processes each lock a different file.
// A global-namespace type wins over System.Threading.Mutex for the callers.
using System.Runtime.InteropServices;

public sealed class Mutex : IDisposable
{
    private const int LockExclusive = 2;
    private const int LockNonBlocking = 4;
    private const int Unlock = 8;
    private const int WouldBlock = 11;

    private FileStream? lockFile;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        if (!initiallyOwned)
        {
            throw new NotSupportedException("This Mutex stand-in only supports initiallyOwned: true.");
        }
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("A mutex name is required.", nameof(name));
        }
        string fileName = new string((Environment.UserName + "-" + name)
            .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' or '.'
                ? character
                : '_')
            .ToArray()) + ".lock";
        FileStream stream = new(
            Path.Combine(Path.GetTempPath(), fileName),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete);
        // Under Mono the file handle is the Unix file descriptor.
        int descriptor = (int)stream.SafeFileHandle.DangerousGetHandle();
        if (flock(descriptor, LockExclusive | LockNonBlocking) == 0)
        {
            lockFile = stream;
            createdNew = true;
            return;
        }
        int error = Marshal.GetLastWin32Error();
        stream.Dispose();
        if (error != WouldBlock)
        {
            throw new IOException($"flock on the mutex lock file failed (errno {error}).");
        }
        // Another process holds the lock, so this one owns nothing.
        createdNew = false;
    }

    public void Dispose()
    {
        if (lockFile is null)
        {
            return;
        }
        flock((int)lockFile.SafeFileHandle.DangerousGetHandle(), Unlock);
        lockFile.Dispose();
        lockFile = null;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);
}
