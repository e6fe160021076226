// Stand-in for the rig's devices (not part of the product): the pseudo-terminals they sit on.
using System.Runtime.InteropServices;

namespace TestRig2.RigSimulator
{
    /// <summary>
    /// One pseudo-terminal. The simulator reads and writes the master side with libc (Mono's
    /// FileStream refuses a raw fd); the program opens the slave side through a COMnn link. The
    /// simulator keeps a slave fd open itself, so the program closing its port never ends the link.
    /// </summary>
    internal sealed class Pty
    {
        const int EINTR = 4;
        const int EEXIST = 17;
        const int TCSANOW = 0;

        public int Master { get; }
        public int Slave { get; }
        public string SlavePath { get; }

        Pty(int master, int slave, string slavePath)
        {
            Master = master;
            Slave = slave;
            SlavePath = slavePath;
        }

        /// <summary>
        /// Opens a pair and sets the slave raw (no echo, no line editing, no character mapping).
        /// </summary>
        public static Pty Open()
        {
            int master, slave, result;
            try
            {
                // glibc 2.34 and later (Debian 12) have openpty in libc itself.
                result = openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                result = openptyUtil(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            if (result != 0)
                throw new IOException($"openpty failed, errno {Marshal.GetLastWin32Error()}");

            // struct termios is 60 bytes on Linux; the buffer leaves room to spare.
            var termios = new byte[256];
            if (tcgetattr(slave, termios) != 0)
                throw new IOException($"tcgetattr failed, errno {Marshal.GetLastWin32Error()}");
            cfmakeraw(termios);
            if (tcsetattr(slave, TCSANOW, termios) != 0)
                throw new IOException($"tcsetattr failed, errno {Marshal.GetLastWin32Error()}");

            string path = Marshal.PtrToStringAnsi(ttyname(slave))
                ?? throw new IOException($"ttyname failed, errno {Marshal.GetLastWin32Error()}");
            return new Pty(master, slave, path);
        }

        /// <summary>
        /// Blocks until bytes arrive on the master side; returns how many, or 0 after an error.
        /// </summary>
        public int Read(byte[] buffer)
        {
            while (true)
            {
                long count = read(Master, buffer, (IntPtr)buffer.Length).ToInt64();
                if (count >= 0)
                    return (int)count;
                if (Marshal.GetLastWin32Error() != EINTR)
                    return 0;
            }
        }

        /// <summary>
        /// Writes all of data to the master side.
        /// </summary>
        public void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                byte[] rest = done == 0 ? data : data.Skip(done).ToArray();
                long count = write(Master, rest, (IntPtr)rest.Length).ToInt64();
                if (count > 0)
                    done += (int)count;
                else if (count < 0 && Marshal.GetLastWin32Error() != EINTR)
                    throw new IOException($"write failed, errno {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Makes link a symbolic link to target, replacing a link left there by an earlier run.
        /// </summary>
        public static void Link(string target, string link)
        {
            if (symlink(target, link) == 0)
                return;
            if (Marshal.GetLastWin32Error() == EEXIST && IsLink(link) && unlink(link) == 0
                && symlink(target, link) == 0)
                return;
            throw new IOException($"cannot link {link} to {target}, errno {Marshal.GetLastWin32Error()}");
        }

        /// <summary>
        /// Removes link if it is a symbolic link; a regular file of that name is left alone.
        /// </summary>
        public static void Unlink(string link)
        {
            if (IsLink(link))
                unlink(link);
        }

        static bool IsLink(string path) =>
            Mono.Unix.Native.Syscall.lstat(path, out var stat) == 0
            && (stat.st_mode & Mono.Unix.Native.FilePermissions.S_IFMT) == Mono.Unix.Native.FilePermissions.S_IFLNK;

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libutil.so.1", EntryPoint = "openpty", SetLastError = true)]
        static extern int openptyUtil(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc", SetLastError = true)]
        static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr ttyname(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string link);

        [DllImport("libc", SetLastError = true)]
        static extern int unlink(string path);
    }
}
