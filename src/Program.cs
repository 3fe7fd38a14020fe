/*
 * Prints randomly generated, coloured status lines until another process connects to a named pipe
 * and sends the line ATTACHED, then prints three closing lines. A background thread owns the pipe
 * and sets a local flag that the main loop's closure shares. On each tick the main loop prints one
 * message chosen from weighted ranges, adds a block of random hex rows every seventh tick, and
 * then sleeps briefly. All output goes through Tag or WriteLineColored, which both take the same
 * lock.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

class Program
{
    private static readonly Random rng = new Random();
    /// <summary>
    /// A client must open a pipe with this same name, for writing, to end the loop.
    /// </summary>
    private static readonly string pipeName = "QuorumAttachPipe";
    // The pipe thread and the main loop both print; each coloured line is written whole.
    private static readonly object consoleLock = new object();

    static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.CursorVisible = false;

        Info("initializing Quorum attach sequence...");
        Thread.Sleep(500);

        int tick = 0;
        bool attached = false;

        // Listen for attach signal
        Thread pipeThread = new Thread(() =>
        {
            try
            {
                // The server accepts one connection and reads one line; any other message, or a
                // null from a closed stream, leaves the flag false and ends the thread while the
                // loop keeps running.
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
                {
                    Info("waiting for attach signal...");
                    server.WaitForConnection();
                    var reader = new StreamReader(server);
                    string msg = reader.ReadLine();
                    if (msg == "ATTACHED")
                    {
                        attached = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is printed here and ends the thread, so the flag stays false.
                Tag("[ERROR]", ConsoleColor.Red, "pipe error: " + ex.Message, ConsoleColor.Gray);
            }
        });
        // As a background thread it does not keep the process alive after Main returns.
        pipeThread.IsBackground = true;
        pipeThread.Start();

        // Main loop: fake logs until receive signal
        while (!attached)
        {
            tick++;
            // r falls in 0..99, so the six branches take 25, 20, 15, 15, 15 and 10 percent of
            // ticks.
            int r = rng.Next(0, 100);

            if (r < 25) Plus("locating target process...");
            else if (r < 45) Info("scanning modules...");
            else if (r < 60) Plus("resolving imports: " + RandName());
            else if (r < 75) Info("hook candidate @ " + RandHexPtr());
            else if (r < 90) Plus("mapped region " + RandHexPtr() + " -> " + RandHexPtr());
            else Info("sync OK  key=" + RandHex32() + "  salt=" + RandHex32());

            // Ticks 7, 14 and 21, for example, add the extra rows.
            if (tick % 7 == 0)
            {
                for (int i = 0; i < rng.Next(3, 7); i++)
                {
                    WriteLineColored("  ", ConsoleColor.DarkGray,
                        $"{RandHexPtr()}  {RandHexPtr()}  {RandHex32()}  {RandName()}", ConsoleColor.DarkGray);
                }
            }

            // Each tick pauses 25 to 54 ms, and the flag is checked only between ticks.
            Thread.Sleep(rng.Next(25, 55));
        }

        // Attached successfully
        Thread.Sleep(200);
        Plus("Quorum successfully attached!");
        Plus("attachment verified - Quorum is active.");
        Plus("startup complete.");

        // Restores the cursor that was hidden at startup.
        Console.CursorVisible = true;
        Console.ResetColor();
    }

    // ---------- helpers ----------

    static void Plus(string msg) => Tag("[+]", ConsoleColor.Green, msg, ConsoleColor.Gray);
    static void Info(string msg) => Tag("[INFO]", ConsoleColor.Magenta, msg, ConsoleColor.Gray);

    static void Tag(string tag, ConsoleColor tagColor, string msg, ConsoleColor msgColor)
    {
        lock (consoleLock)
        {
            Console.ForegroundColor = tagColor;
            Console.Write(tag);
            // Resetting after the tag keeps the separating space in the default colour.
            Console.ResetColor();
            Console.Write(" ");
            Console.ForegroundColor = msgColor;
            Console.WriteLine(msg);
            Console.ResetColor();
        }
    }

    static void WriteLineColored(string left, ConsoleColor leftColor, string right, ConsoleColor rightColor)
    {
        lock (consoleLock)
        {
            Console.ForegroundColor = leftColor;
            Console.Write(left);
            Console.ResetColor();
            Console.ForegroundColor = rightColor;
            Console.WriteLine(right);
            Console.ResetColor();
        }
    }

    static string RandHexPtr()
    {
        // hi lies in 0x10000..0x7FFEFFFF and is printed as eight hex digits before the backtick,
        // so every pointer string has the same width.
        ulong hi = (ulong)rng.Next(0x10000, 0x7FFF0000);
        // The cast maps negative ints onto the upper half of uint, which spreads the low part
        // across 32 bits.
        uint lo = (uint)rng.Next(int.MinValue, int.MaxValue);
        return $"0x{hi:X8}`{lo:X8}";
    }

    static string RandHex32()
    {
        uint v = (uint)rng.Next(int.MinValue, int.MaxValue);
        return $"0x{v:X8}";
    }

    static string RandName()
    {
        string[] parts = { "core", "net", "ui", "vm", "gfx", "auth", "cache", "ipc", "loader", "bridge" };
        string[] verbs = { "init", "scan", "hook", "sync", "map", "patch", "probe", "resolve", "stage", "link" };
        // Joins one of ten parts and one of ten verbs, for example "net.hook", which gives 100
        // possible names.
        return parts[rng.Next(parts.Length)] + "." + verbs[rng.Next(verbs.Length)];
    }
}
