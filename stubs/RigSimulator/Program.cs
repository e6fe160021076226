// Stand-in for the rig's devices (not part of the product): the rig simulator's start and stop.
using Mono.Unix;
using Mono.Unix.Native;

namespace TestRig2.RigSimulator
{
    /// <summary>
    /// The rig simulator: every device of the test rig on a pseudo-terminal of its own, as RIG.md
    /// tells. Started in the program's run folder, it links COM11 to COM17 there to the devices'
    /// terminals and lists them in devices.txt (link, device id, caption, tab-separated), which it
    /// writes last, once every device is being served. SIGTERM, SIGINT, SIGHUP, or the end of its
    /// standard input when that is an open pipe, stops it; it then removes the links and the list.
    /// </summary>
    internal static class Program
    {
        const string ListName = "devices.txt";
        const string Usage = "usage: mono RigSimulator.exe [--dmm-on-calibrator] [--verbose]";

        static bool verbose;

        static int Main(string[] args)
        {
            bool dmmOnCalibrator = args.Contains("--dmm-on-calibrator");
            verbose = args.Contains("--verbose");
            if (args.Any(x => x != "--dmm-on-calibrator" && x != "--verbose"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Caught from here on: a stop that comes while the devices are set up still cleans up.
            var signals = new[] { Signum.SIGTERM, Signum.SIGINT, Signum.SIGHUP }.Select(x => new UnixSignal(x)).ToArray();

            var calibrator = new T1000Calibrator();
            var pcv20 = new Pcv20Module(calibrator);
            var devices = new (string Link, string Id, string Caption, Device Device)[]
            {
                ("COM11", @"USB\VID_0403&PID_6015\SIMPCV20", "USB Serial Port (COM11)", pcv20),
                ("COM12", @"USB\VID_10C4&PID_EA60\SIMBOX", "CP210x USB to UART Bridge (COM12)",
                    new AckModule("PCV20-BOX", (opcode, p) => p.Length == 1 && opcode switch
                    {
                        // Power, ICSP, input route (off, LV, MV, HV, LC, MC, HC), output route.
                        1 or 2 => p[0] <= 1,
                        3 => p[0] is <= 3 or 0x10 or 0x11 or 0x12,
                        4 => p[0] <= 3,
                        _ => false,
                    })),
                ("COM13", @"USB\VID_2341&PID_8053\SIMPSU", "Arduino Zero (COM13)",
                    // All off or one of the AC voltages, or one of the DC voltages.
                    new AckModule("Multi PSU", (opcode, p) => p.Length == 1
                        && (opcode == 1 && p[0] <= 6 || opcode == 2 && p[0] is >= 1 and <= 7))),
                ("COM14", @"USB\VID_0403&PID_6015\SIMAUX", "USB Serial Port (COM14)",
                    // All off or an embedded command (disable data, ICSP, UART); or a voltage on/off.
                    new AckModule("AUX&UART", (opcode, p) => opcode == 1
                        && (p.Length == 1 && p[0] <= 2 || p.Length == 2 && p[0] is >= 1 and <= 4 && p[1] <= 1))),
                ("COM15", @"USB\VID_0403&PID_6015\SIMICSP", "USB Serial Port (COM15)", new IcspModule()),
                ("COM16", @"USB\VID_0403&PID_6001\SIMT1000", "USB Serial Port (COM16)", calibrator),
                ("COM17", "USB0::0x1AB1::0x09C4::DM3R202701488::INSTR", "USB Test and Measurement Device",
                    new RigolDm3058e(pcv20, calibrator, dmmOnCalibrator)),
            };

            string folder = Environment.CurrentDirectory;
            string listPath = Path.Combine(folder, ListName);
            var links = new List<string>();
            try
            {
                foreach (var (link, _, _, device) in devices)
                {
                    var pty = Pty.Open();
                    string linkPath = Path.Combine(folder, link);
                    Pty.Link(pty.SlavePath, linkPath);
                    links.Add(linkPath);
                    new Thread(() => Serve(link, pty, device)) { IsBackground = true, Name = link }.Start();
                }
                // Written whole under another name and then renamed, so a reader never sees half.
                string list = string.Concat(devices.Select(d => $"{d.Link}\t{d.Id}\t{d.Caption}\n"));
                File.WriteAllText(listPath + ".tmp", list);
                File.Delete(listPath);
                File.Move(listPath + ".tmp", listPath);
                Console.WriteLine($"RigSimulator ready: {devices.Length} devices in {folder}"
                    + (dmmOnCalibrator ? ", multimeter on the calibrator" : ""));
                WaitForStop(signals);
                return 0;
            }
            finally
            {
                foreach (string link in links)
                    Pty.Unlink(link);
                File.Delete(listPath);
                Console.WriteLine("RigSimulator stopped");
            }
        }

        /// <summary>
        /// Answers one device's terminal for the life of the process.
        /// </summary>
        static void Serve(string link, Pty pty, Device device)
        {
            var buffer = new byte[4096];
            while (true)
            {
                try
                {
                    int count = pty.Read(buffer);
                    if (count == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    byte[] answer;
                    lock (Device.Sync)
                        answer = device.Receive(buffer, count);
                    if (answer.Length > 0)
                        pty.Write(answer);
                    if (verbose)
                        Console.Error.WriteLine($"{link} < {Show(buffer.Take(count))}\n{link} > {Show(answer)}");
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Console.Error.WriteLine($"{link}: {ex}");
                    Thread.Sleep(100);
                }
            }
        }

        static string Show(IEnumerable<byte> bytes) =>
            string.Join(" ", bytes.Select(b => b >= 0x20 && b < 0x7F ? ((char)b).ToString() : $"<{b:X2}>"));

        /// <summary>
        /// Returns at SIGTERM, SIGINT or SIGHUP, or when a piped standard input ends (its writer, the
        /// starting process, closes it or dies). Standard input that is a terminal, /dev/null (as for
        /// a job started with '&amp;') or a pipe already closed at the start is not watched.
        /// </summary>
        static void WaitForStop(UnixSignal[] signals)
        {
            var stop = new ManualResetEvent(false);
            new Thread(() =>
            {
                UnixSignal.WaitAny(signals);
                stop.Set();
            }) { IsBackground = true }.Start();

            // A pipe whose writer is already gone (POLLHUP) stands for "no input", not for a stop.
            var stdin = new[] { new Pollfd { fd = 0, events = PollEvents.POLLIN } };
            if (Syscall.fstat(0, out var stat) == 0
                && (stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFIFO
                && Syscall.poll(stdin, 0) >= 0 && (stdin[0].revents & PollEvents.POLLHUP) == 0)
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
            }
            stop.WaitOne();
        }
    }
}
