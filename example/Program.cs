// Takes the native downloader's part: creates ManagedClass and calls it as that program does,
// printing each call's result on its own line.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LorleRel;

unsafe
{
    ICalculator calculator = new ManagedClass();
    if (args.Length >= 3 && args[0] == "copy")
    {
        using var input = File.OpenRead(args[1]);
        using var output = File.Create(args[2]);
        calculator.CopyStream(input, output);
        Console.WriteLine(output.Length);
    }
    else if (args.Length >= 5 && args[0] == "url")
    {
        foreach (string operation in args[4..])
            Console.WriteLine(calculator.OpenOneURL(args[1], args[2], args[3], int.Parse(operation)));
    }
    else if (args.Length >= 4 && args[0] == "task")
    {
        string file = Path.GetFullPath(args[2]), ini = file + ".ini", log = file + ".log";
        int count = int.Parse(args[3]);
        File.WriteAllText(ini, $"[task]\ndlurl={args[1]}\nfilename={file}\n");
        // An empty thread name and a blank transfer buffer ask only for the remote length, which
        // then sizes the target so each thread can write at its own offset.
        long size = calculator.Download1TaskOrGetLength(ini, "task", "", (char*)Buffer(""), (char*)Buffer("0"), log);
        Console.WriteLine(size);
        using (var target = File.Create(file)) target.SetLength(size);

        var transData = new IntPtr[count];
        var exits = new IntPtr[count];
        var results = new long[count];
        for (int i = 0; i < count; i++)
        {
            // Each thread gets size/count bytes and the last takes the remainder: 100000 bytes
            // over 3 threads start at 0, 33333 and 66666, and the last is 33334 long.
            long start = size / count * i, length = i == count - 1 ? size - start : size / count;
            transData[i] = Buffer($"{length},{start},{length},0,{size}");
            exits[i] = Buffer("0");
        }
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            // Cancelling the event keeps the process alive, and "1" overwrites the leading "0" of
            // each exit buffer to stop the tasks, with the zeroed rest keeping the text
            // terminated.
            foreach (IntPtr exit in exits) "1".CopyTo(new Span<char>((char*)exit, 64));
        };
        var threads = Enumerable.Range(0, count).Select(i => new Thread(() =>
            results[i] = calculator.Download1TaskOrGetLength(ini, "task", "thread" + i, (char*)transData[i], (char*)exits[i], log))).ToList();
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());
        // Each line pairs the transfer text as the task left it with that task's return value.
        for (int i = 0; i < count; i++)
            Console.WriteLine($"{new string((char*)transData[i])} {results[i]}");
    }
    else
        Console.WriteLine("usage: copy IN OUT | url URL DESFILE POSTDATA OP [OP...] | task URL FILE THREADS");
}

// A zeroed buffer of 64 chars that holds text, as the downloader shares with each task.
static IntPtr Buffer(string text)
{
    IntPtr buffer = Marshal.AllocHGlobal(64 * sizeof(char));
    unsafe
    {
        // AllocHGlobal memory is not zeroed and the text is read back up to its first null char,
        // so the buffer is cleared before the copy.
        new Span<char>((char*)buffer, 64).Clear();
        text.CopyTo(new Span<char>((char*)buffer, 64));
    }
    return buffer;
}
