/*
 * Runs Program.dll as a child process, reads its printed lines with a timeout, and sends lines to
 * it through the named pipe "QuorumAttachPipe". The tests check three cases. Sending "ATTACHED"
 * ends the program with exit code 0. Any other line closes the pipe listener but the output keeps
 * going. A pipe failure is printed and the program keeps running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using Xunit;

// One class, so that the tests, which share the pipe name, never run in parallel.
public class SplashTests
{
    /// <summary>
    /// Sixteen upper-case hex digits in two 8-digit halves joined by a backtick.
    /// </summary>
    const string Ptr = @"0x[0-9A-F]{8}`[0-9A-F]{8}";
    const string Hex = @"0x[0-9A-F]{8}";
    const string Name = @"[a-z]+\.[a-z]+";
    /// <summary>
    /// The ^ and $ anchors make each whole line match one of three shapes: an INFO line, a [+]
    /// line, or an indented row of two Ptr values, one Hex value and one Name. The double spaces
    /// are part of each shape.
    /// </summary>
    static readonly Regex LogLine = new Regex(
        $@"^(\[INFO\] (scanning modules\.\.\.|hook candidate @ {Ptr}|sync OK  key={Hex}  salt={Hex})" +
        $@"|\[\+\] (locating target process\.\.\.|resolving imports: {Name}|mapped region {Ptr} -> {Ptr})" +
        $@"|  {Ptr}  {Ptr}  {Hex}  {Name})$");

    /// <summary>
    /// Setting TMPDIR changes the temp path the child uses on Unix, where .NET keeps named pipe
    /// sockets.
    /// </summary>
    static Process Start(string tmpDir = null)
    {
        var info = new ProcessStartInfo("dotnet", "Program.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        };
        if (tmpDir != null) info.Environment["TMPDIR"] = tmpDir;
        return Process.Start(info);
    }

    static string ReadLine(Process splash)
    {
        var line = splash.StandardOutput.ReadLineAsync();
        // A silent child fails the test instead of hanging it. The result is null once output has
        // ended.
        Assert.True(line.Wait(5000), "the splash stopped printing");
        return line.Result;
    }

    static void Send(string line, int timeout = 5000)
    {
        // Connect throws TimeoutException if no server is listening within the timeout. The writer
        // is disposed first, which flushes the line before the pipe closes.
        using var client = new NamedPipeClientStream(".", "QuorumAttachPipe", PipeDirection.Out);
        client.Connect(timeout);
        using var writer = new StreamWriter(client);
        writer.WriteLine(line);
    }

    [Fact]
    public void AttachedLineEndsTheSplash()
    {
        using var splash = Start();
        try
        {
            var lines = new List<string>();
            while (lines.Count < 30) lines.Add(ReadLine(splash));
            Send("ATTACHED");
            Assert.True(splash.WaitForExit(5000), "the splash did not exit");
            Assert.Equal(0, splash.ExitCode);
            // TrimEnd stops the final newline from adding an empty entry.
            lines.AddRange(splash.StandardOutput.ReadToEnd().TrimEnd('\n').Split('\n'));

            Assert.Equal("[INFO] initializing Quorum attach sequence...", lines[0]);
            // The main loop's first line may come before the listener's.
            int waiting = lines.IndexOf("[INFO] waiting for attach signal...");
            Assert.InRange(waiting, 1, 2);
            lines.RemoveAt(waiting);
            Assert.Equal(new[]
            {
                "[+] Quorum successfully attached!",
                "[+] attachment verified - Quorum is active.",
                "[+] startup complete.",
            }, lines.GetRange(lines.Count - 3, 3));
            Assert.Contains(lines, line => line.StartsWith("  0x"));
            // Skips the first line and the three closing lines.
            foreach (var line in lines.GetRange(1, lines.Count - 4)) Assert.Matches(LogLine, line);
        }
        finally { splash.Kill(); }
    }

    [Fact]
    public void OtherLineEndsOnlyTheListener()
    {
        using var splash = Start();
        try
        {
            ReadLine(splash);
            // The match is case-sensitive, so this lowercase line is not the attach signal.
            Send("attached");
            for (int i = 0; i < 10; i++) Assert.NotNull(ReadLine(splash));
            Assert.False(splash.HasExited);
            // No listener remains, so even the real signal cannot connect.
            Assert.Throws<TimeoutException>(() => Send("ATTACHED", 500));
        }
        finally { splash.Kill(); }
    }

    [Fact]
    public void PipeErrorIsPrintedAndTheSplashGoesOn()
    {
        using var splash = Start("/nonexistent-tmp");
        try
        {
            var lines = new List<string>();
            while (lines.Count < 10) lines.Add(ReadLine(splash));
            Assert.Contains(lines, line => line.StartsWith("[ERROR] pipe error: "));
            Assert.False(splash.HasExited);
        }
        finally { splash.Kill(); }
    }
}
