using System.Runtime.InteropServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Support;

/// <summary>
/// Plays the native profiler's part for the tests: points the agent's stand-in at the test
/// profile and at a fresh record file, and reads back what the helper sent.
/// </summary>
public sealed class Bridge
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    private static readonly object Sync = new();
    private static IntPtr lowPage = IntPtr.Zero;
    private static int lowUsed;
    private static string lastOutPath;

    public string OutPath { get; }

    private Bridge(string outPath)
    {
        OutPath = outPath;
    }

    /// <summary>
    /// Loads the named profile (profiles/NAME.txt) and sends the stand-in's records to a new
    /// file from now on. Function ids must be unique across profiles: the helper caches them.
    /// </summary>
    public static Bridge Capture(string profile)
    {
        setenv("NDBRIDGE_PROFILE", Path.Combine(AppContext.BaseDirectory, "profiles", profile + ".txt"), 1);
        string path = Path.Combine(Path.GetTempPath(), "ndbridge-" + Guid.NewGuid().ToString("N") + ".out");
        setenv("NDBRIDGE_OUT", path, 1);
        if (lastOutPath != null)
            File.Delete(lastOutPath);
        lastOutPath = path;
        return new Bridge(path);
    }

    public static void Setting(string name, string value) => setenv(name, value, 1);

    /// <summary>Every record written since Capture, each as its function name and fields.</summary>
    public List<Record> Records()
    {
        if (!File.Exists(OutPath))
            return new List<Record>();
        return File.ReadAllLines(OutPath).Select(Record.Parse).ToList();
    }

    public List<Record> Records(string function) => Records().Where(r => r.Function == function).ToList();

    /// <summary>
    /// The address (below 2 GiB, as the exit hook reads it from an Int32) of an Int64 holding
    /// the given value, as the profiler passes to MgdExitedFunction32.
    /// </summary>
    public static unsafe int LowInt64(long value)
    {
        lock (Sync)
        {
            if (lowPage == IntPtr.Zero)
            {
                for (long hint = 0x10000000; lowPage == IntPtr.Zero && hint < 0x70000000; hint += 0x01000000)
                {
                    // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS|MAP_FIXED_NOREPLACE
                    IntPtr p = mmap((IntPtr)hint, (UIntPtr)65536, 3, 0x02 | 0x20 | 0x100000, -1, IntPtr.Zero);
                    if (p == (IntPtr)hint)
                        lowPage = p;
                }
                if (lowPage == IntPtr.Zero)
                    throw new InvalidOperationException("no page below 2 GiB");
            }
            long* slot = (long*)lowPage + (lowUsed++ % 8192);
            *slot = value;
            return (int)(long)slot;
        }
    }
}

public sealed class Record
{
    public string Function { get; private init; }
    public Dictionary<string, string> Fields { get; } = new();

    public string this[string key] => Fields.TryGetValue(key, out string v) ? v : null;

    public static Record Parse(string line)
    {
        string[] parts = line.Split('\t');
        Record record = new Record { Function = parts[0] };
        foreach (string part in parts.Skip(1))
        {
            int eq = part.IndexOf('=');
            if (eq > 0)
                record.Fields[part.Substring(0, eq)] = part.Substring(eq + 1);
        }
        return record;
    }

    public override string ToString() => Function + " " + string.Join(" ", Fields.Select(f => f.Key + "=" + f.Value));
}
