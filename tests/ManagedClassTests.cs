/*
 * Tests ManagedClass against the local Site stub. A static constructor writes 100,000 seeded
 * random bytes to a temp folder and starts the stub on a free loopback port, and every test goes
 * through the one shared calculator. OpenOneURL tests check returned sizes, saved files and -1 on
 * failure. Download1TaskOrGetLength tests write a [task] ini, pass 64-char native buffers for
 * transfer state and the exit flag, and then check the target file, the rewritten buffer text and
 * the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using LorleRel;
using Xunit;

// One class, so xunit runs these one at a time: OpenOneURL keeps its cookies in a static field.
public unsafe class ManagedClassTests
{
    static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    static readonly byte[] Data = new byte[100_000];
    static readonly string Url;
    static readonly ICalculator Calculator = new ManagedClass();

    static ManagedClassTests()
    {
        // A fixed seed gives the same bytes on every run, so a failing comparison can be
        // reproduced.
        new Random(1).NextBytes(Data);
        File.WriteAllBytes(Path.Combine(Folder, "data.bin"), Data);
        int port = FreePort();
        Site.Start(Folder, port);
        Url = $"http://127.0.0.1:{port}/data.bin";
    }

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener frees it for the stub;
        // FailuresReturnMinusOne uses such a freed port as one nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string Temp(string name) => Path.Combine(Folder, name);

    [Fact]
    public void CopyStreamCopiesEveryByte()
    {
        var output = new MemoryStream();
        Calculator.CopyStream(new MemoryStream(Data, 0, 5000), output);
        Assert.Equal(Data[..5000], output.ToArray());
    }

    [Fact]
    public void SizeKeepsCookiesForLoginPost()
    {
        // Operation 0 must keep the session cookie the stub sets, because without it the stub
        // answers the POST in operation 1 with 403 and the assertions below fail.
        Assert.Equal(Data.Length, Calculator.OpenOneURL(Url, "", "", 0));
        string file = Temp("login.bin");
        Assert.Equal(Data.Length, Calculator.OpenOneURL(Url, file, "user=a&password=b", 1));
        Assert.Equal(Data, File.ReadAllBytes(file));
    }

    [Fact]
    public void DownloadReplacesLongerFile()
    {
        string file = Temp("download.bin");
        // The existing file is 500 bytes longer than the download, so the comparison passes only
        // if operation 2 cuts the file to the downloaded length.
        File.WriteAllBytes(file, new byte[Data.Length + 500]);
        Assert.Equal(Data.Length, Calculator.OpenOneURL(Url, file, "", 2));
        Assert.Equal(Data, File.ReadAllBytes(file));
    }

    [Fact]
    public void SizeOnlySavesNothing()
    {
        string file = Temp("size.bin");
        Assert.Equal(Data.Length, Calculator.OpenOneURL(Url, file, "", 3));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void FailuresReturnMinusOne()
    {
        Assert.Equal(-1, Calculator.OpenOneURL(Url.Replace("data.bin", "missing.bin"), Temp("missing.bin"), "", 2));
        Assert.Equal(-1, Calculator.OpenOneURL($"http://127.0.0.1:{FreePort()}/data.bin", Temp("closed.bin"), "", 2));
    }

    // Download1TaskOrGetLength reads the URL and the target file from [task] of an ini file.
    static string Ini(string file, string url = null)
    {
        string ini = Temp(file + ".ini");
        File.WriteAllText(ini, $"[task]\ndlurl={url ?? Url}\nfilename={Temp(file)}\n");
        return ini;
    }

    static IntPtr Buffer(string text)
    {
        IntPtr buffer = Marshal.AllocHGlobal(64 * sizeof(char));
        new Span<char>((char*)buffer, 64).Clear();
        text.CopyTo(new Span<char>((char*)buffer, 64));
        return buffer;
    }

    static string Text(IntPtr buffer) => new string((char*)buffer);

    static long RunTask(string ini, IntPtr transData, IntPtr exit) =>
        Calculator.Download1TaskOrGetLength(ini, "task", "thread", (char*)transData, (char*)exit, ini + ".log");

    [Fact]
    public void SizeModeLogsIniAndReturnsSize()
    {
        string ini = Ini("sized.bin");
        // An empty thread name with an empty transfer buffer asks only for the length, and the log
        // must record the marker followed by the URL.
        Assert.Equal(Data.Length, Calculator.Download1TaskOrGetLength(ini, "task", "", (char*)Buffer(""), (char*)Buffer("0"), ini + ".log"));
        Assert.Contains("c#003 - " + Url, File.ReadAllText(ini + ".log"));
    }

    [Fact]
    public void TwoTasksFillTheirRanges()
    {
        string ini = Ini("split.bin");
        File.WriteAllBytes(Temp("split.bin"), new byte[Data.Length]);
        int half = 40_000, rest = Data.Length - half;
        // The two ranges are 0 to 40000 and 40000 to 100000, each with 0 in the fourth field,
        // which the tasks raise to their own lengths as they finish.
        IntPtr[] transData = { Buffer($"{half},0,{half},0,{Data.Length}"), Buffer($"{rest},{half},{rest},0,{Data.Length}") };
        var results = new long[2];
        var threads = Enumerable.Range(0, 2).Select(i => new Thread(() => results[i] = RunTask(ini, transData[i], Buffer("0")))).ToList();
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());
        Assert.Equal(Data, File.ReadAllBytes(Temp("split.bin")));
        Assert.Equal($"{half},0,{half},{half},{Data.Length}", Text(transData[0]));
        Assert.Equal($"{rest},{half},{rest},{rest},{Data.Length}", Text(transData[1]));
        // The first task returns the whole size, 100000, and the second returns its own length,
        // 60000.
        Assert.Equal(new long[] { Data.Length, rest }, results);
    }

    [Fact]
    public void TaskResumesBeyondTwoGigabytes()
    {
        // 2^31 = 2147483648 is one past int.MaxValue, so this offset works only if it is carried
        // as a long throughout.
        long start = 1L << 31;
        using (var source = File.Create(Temp("big-source.bin"))) { source.Seek(start, SeekOrigin.Begin); source.Write(Data); }
        // Only the tail past the offset holds data, and the target is sized to 2147583648 bytes
        // before the task writes into it.
        using (var target = File.Create(Temp("big.bin"))) target.SetLength(start + Data.Length);
        RunTask(Ini("big.bin", Url.Replace("data.bin", "big-source.bin")), Buffer($"{Data.Length},{start},{Data.Length},0,{start + Data.Length}"), Buffer("0"));
        using var result = File.OpenRead(Temp("big.bin"));
        result.Seek(start, SeekOrigin.Begin);
        var tail = new byte[Data.Length];
        result.ReadExactly(tail);
        Assert.Equal(Data, tail);
    }

    [Fact]
    public void ExitStopsTaskAfterFirstChunk()
    {
        string ini = Ini("exit.bin");
        File.WriteAllBytes(Temp("exit.bin"), new byte[Data.Length]);
        IntPtr transData = Buffer($"{Data.Length},0,{Data.Length},0,{Data.Length}");
        RunTask(ini, transData, Buffer("1"));
        // With the exit flag already "1", the task stops after one chunk, so its progress is
        // between 1 and 4096 bytes.
        Assert.InRange(long.Parse(Text(transData).Split(',')[3]), 1, 4096);
    }

    [Fact]
    public void ZeroEndHoldsTaskUntilSet()
    {
        string ini = Ini("held.bin");
        File.WriteAllBytes(Temp("held.bin"), new byte[Data.Length]);
        string held = $"{Data.Length},0,0,0,{Data.Length}", go = $"{Data.Length},0,{Data.Length},0,{Data.Length}";
        IntPtr transData = Buffer(held);
        var thread = new Thread(() => RunTask(ini, transData, Buffer("0")));
        thread.Start();
        // While the third field is 0, the task must neither finish nor change the buffer.
        Assert.False(thread.Join(1000));
        Assert.Equal(held, Text(transData));
        // Writing go over the live buffer releases the task, and because go is longer than held,
        // no chars of the old text remain after it.
        go.CopyTo(new Span<char>((char*)transData, 64));
        Assert.True(thread.Join(10_000));
        Assert.Equal(Data, File.ReadAllBytes(Temp("held.bin")));
    }

    [Fact]
    public void FailuresThrowAndKeepTheLog()
    {
        // The ini names a target file that was never created.
        Assert.Throws<FileNotFoundException>(() => RunTask(Ini("absent.bin"), Buffer("10,0,10,0,10"), Buffer("0")));
        string ini = Ini("gone.bin", Url.Replace("data.bin", "gone.bin"));
        Assert.Throws<WebException>(() => RunTask(ini, Buffer("10,0,10,0,10"), Buffer("0")));
        // Even after the exception, the log must hold the marker followed by the target path.
        Assert.Contains("c#004 - " + Temp("gone.bin"), File.ReadAllText(ini + ".log"));
    }
}
