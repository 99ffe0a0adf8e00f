/*
 * Runs the real Relay.exe under mono in a fresh temporary folder and plays the pipe host against
 * it. Each test writes a DPAPI-protected credential, listens on a named pipe, checks the
 * 64-character token the relay sends first, then writes frames and checks the results. Results
 * come back two ways: length-prefixed JSON messages on the relay's stdout, and stderr notes
 * starting with "zenvevik-relay: ". The notes list is shared between the stderr handler thread and
 * WaitForNote, under a lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test runs the real Relay.exe under mono, as the pipe host starts it, and plays the pipe host.
public class RelayTests : IDisposable
{
    /// <summary>
    /// Bounds every wait: pipe connection, each read, each note and process exit.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A new GUID for each test instance keeps folders and pipe names from clashing between tests.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "relay-test-" + Guid.NewGuid().ToString("N"));
    readonly string pipeName = "relay-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Sixty-four lowercase hex characters, the count Accept reads; the "token length" case drops
    /// one to give 63.
    /// </summary>
    readonly string token = new string('a', 32) + new string('7', 32);
    readonly List<string> notes = new List<string>();
    Process relay;

    public RelayTests()
    {
        Directory.CreateDirectory(dir);
        // Relay.exe is copied into dir so that credential.bin, written to dir, lies beside it.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Relay.exe"), Path.Combine(dir, "Relay.exe"));
    }

    public void Dispose()
    {
        // Waits for the killed process to end before the folder holding its Relay.exe is deleted.
        if (relay != null && !relay.HasExited) { relay.Kill(); relay.WaitForExit(); }
        Directory.Delete(dir, true);
    }

    // ---- helpers -----------------------------------------------------------------

    void WriteCredential(string credentialToken, string pipePath)
    {
        // The JSON is built by hand, so backslashes are doubled to keep a path such as
        // \\.\pipe\name intact inside the JSON string.
        var inner = "{\"v\":1,\"token\":\"" + credentialToken + "\",\"pipe\":\"" + pipePath.Replace("\\", "\\\\") + "\"}";
        // Same entropy string and CurrentUser scope the relay must use to unprotect the blob,
        // which is then stored base64 inside an outer {"v":1,"blob":...} object.
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(inner),
            Encoding.UTF8.GetBytes("zenvevik-relay-credential-v1"), DataProtectionScope.CurrentUser);
        File.WriteAllText(Path.Combine(dir, "credential.bin"), "{\"v\":1,\"blob\":\"" + Convert.ToBase64String(blob) + "\"}");
    }

    void StartRelay()
    {
        // The path is quoted so that a temp folder containing spaces stays one argument.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Relay.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        relay = Process.Start(info);
        // Every stderr line is kept and PulseAll wakes WaitForNote; stdout is not read by line
        // because ReadMessage needs its raw bytes.
        relay.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (notes) { notes.Add(e.Data); Monitor.PulseAll(notes); } } };
        relay.BeginErrorReadLine();
    }

    void WaitForNote(string start)
    {
        var deadline = DateTime.UtcNow + Timeout;
        lock (notes)
        {
            // Notes that arrived before the call also match, since the list keeps every line.
            while (!notes.Any(n => n.StartsWith("zenvevik-relay: " + start)))
            {
                var left = deadline - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero, "no note \"" + start + "\" in: " + string.Join(" | ", notes));
                // Wait releases the lock until a pulse or the remaining time passes; the loop then
                // rechecks, and the assert fails once the deadline has gone, listing all notes.
                Monitor.Wait(notes, left);
            }
        }
    }

    NamedPipeServerStream Accept()
    {
        // The server is asynchronous so that the connection wait can be bounded by Timeout.
        var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Assert.True(server.WaitForConnectionAsync().Wait(Timeout), "the relay did not connect");
        Assert.Equal(token, Encoding.ASCII.GetString(ReadExactly(server, 64)));
        return server;
    }

    NamedPipeServerStream Connected()
    {
        WriteCredential(token, @"\\.\pipe\" + pipeName);
        StartRelay();
        return Accept();
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        var buf = new byte[count];
        for (int got = 0; got < count;)
        {
            // Each read is bounded by Timeout, and a zero-byte result means the relay closed its
            // end.
            var read = stream.ReadAsync(buf, got, count - got);
            Assert.True(read.Wait(Timeout), "timed out reading");
            Assert.True(read.Result > 0, "stream ended");
            got += read.Result;
        }
        return buf;
    }

    string ReadMessage()
    {
        // The 4-byte prefix is decoded in the machine's byte order; on little-endian hardware,
        // {"t":"start"} (13 bytes) comes after the prefix 0D 00 00 00.
        var length = BitConverter.ToInt32(ReadExactly(relay.StandardOutput.BaseStream, 4), 0);
        return Encoding.UTF8.GetString(ReadExactly(relay.StandardOutput.BaseStream, length));
    }

    /// <summary>
    /// Builds a 12-byte header: magic big-endian, version 1, type, a zero byte, the reserved byte,
    /// and a big-endian length. The length argument lets the header claim a size other than the
    /// payload's; for example, Frame(1, {0}) is 13 bytes ending 00 00 00 01 00.
    /// </summary>
    static byte[] Frame(byte type, byte[] payload, uint magic = 0x44505631, byte reserved = 0, uint? length = null)
    {
        uint n = length ?? (uint)payload.Length;
        var head = new byte[] { (byte)(magic >> 24), (byte)(magic >> 16), (byte)(magic >> 8), (byte)magic, 1, type, 0, reserved,
            (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        return head.Concat(payload).ToArray();
    }

    // ---- jobs ------------------------------------------------------------------------

    [Fact]
    public void RelaysPcmStartAndStopAndSkipsHeartbeats()
    {
        using (var host = Connected())
        {
            var pcm = new byte[] { 1, 2, 3, 250, 251 };
            // The frames are PCM, heartbeat (control 0), start (1) and stop (2); the heartbeat
            // must yield no message, so only three are read.
            var frames = Frame(0, pcm).Concat(Frame(1, new byte[] { 0 })).Concat(Frame(1, new byte[] { 1 }))
                .Concat(Frame(1, new byte[] { 2 })).ToArray();
            host.Write(frames, 0, frames.Length);
            Assert.Equal("{\"t\":\"pcm\",\"d\":\"" + Convert.ToBase64String(pcm) + "\"}", ReadMessage());
            Assert.Equal("{\"t\":\"start\"}", ReadMessage());
            Assert.Equal("{\"t\":\"stop\"}", ReadMessage());
        }
    }

    [Fact]
    public void ReassemblesAFullSizeFrameSentInPieces()
    {
        using (var host = Connected())
        {
            // A 65536-byte payload makes a 65548-byte frame, written as 13 chunks of 5000 bytes
            // and one of 548. Each chunk is flushed so that the relay receives partial headers and
            // payloads.
            var pcm = new byte[65536];
            new Random(7).NextBytes(pcm);
            var frame = Frame(0, pcm);
            for (int off = 0; off < frame.Length; off += 5000)
            {
                host.Write(frame, off, Math.Min(5000, frame.Length - off));
                host.Flush();
            }
            Assert.Equal("{\"t\":\"pcm\",\"d\":\"" + Convert.ToBase64String(pcm) + "\"}", ReadMessage());
        }
    }

    [Theory]
    [InlineData("magic")]
    [InlineData("reserved")]
    [InlineData("length")]
    [InlineData("control length")]
    public void DropsTheSessionOnADesyncAndConnectsAgain(string fault)
    {
        // Faults: a magic with its low byte changed, reserved byte 1, a header claiming 65537
        // bytes, and a control frame with a 2-byte payload.
        var frame = fault == "magic" ? Frame(0, new byte[4], magic: 0x44505632)
            : fault == "reserved" ? Frame(0, new byte[4], reserved: 1)
            : fault == "length" ? Frame(0, new byte[0], length: 65537)
            : Frame(1, new byte[] { 1, 2 });
        using (var host = Connected())
        {
            host.Write(frame, 0, frame.Length);
            WaitForNote("frame desync");
        }
        // Disposing the first pipe ends the session, and the relay must then connect again and
        // resend the token.
        using (Accept()) { }
    }

    [Theory]
    [InlineData("missing", "credential unavailable")]
    [InlineData("pipe path", "credential is not in a shape this relay understands")]
    [InlineData("token length", "credential is not in a shape this relay understands")]
    public void NotesAnUnusableCredential(string fault, string note)
    {
        // The "missing" case writes no credential; "pipe path" uses \pipes\ instead of \pipe\.
        if (fault == "pipe path") { WriteCredential(token, @"\\.\pipes\" + pipeName); }
        if (fault == "token length") { WriteCredential(token.Substring(1), @"\\.\pipe\" + pipeName); }
        using (var host = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            // The server listens so that the failure comes from the credential, not from a missing
            // host; the connection task is left unawaited.
            host.WaitForConnectionAsync();
            StartRelay();
            WaitForNote(note);
        }
    }

    [Fact]
    public void WaitsForTheHostAndConnectsOnceItListens()
    {
        WriteCredential(token, @"\\.\pipe\" + pipeName);
        StartRelay();
        // No server exists yet, so the relay must report waiting before Accept starts listening.
        WaitForNote("waiting for");
        using (Accept())
        {
            WaitForNote("connected");
        }
    }

    [Fact]
    public void SendsAHeartbeatAboutFiveSecondsAfterTheToken()
    {
        using (var host = Connected())
        {
            var clock = Stopwatch.StartNew();
            // Thirteen bytes is one heartbeat frame. Timing starts after Connected has read the
            // token, and the frame must arrive between 4 and 8 seconds.
            var beat = ReadExactly(host, 13);
            Assert.InRange(clock.ElapsedMilliseconds, 4000, 8000);
            Assert.Equal(Frame(1, new byte[] { 0 }), beat);
        }
    }

    [Fact]
    public void ExitsWithZeroWhenStdinClosesWhileConnected()
    {
        using (Connected())
        {
            WaitForNote("connected");
            // Closing stdin while the pipe is connected must make the relay exit with code 0.
            relay.StandardInput.Close();
            Assert.True(relay.WaitForExit((int)Timeout.TotalMilliseconds), "the relay did not exit");
            Assert.Equal(0, relay.ExitCode);
        }
    }
}
