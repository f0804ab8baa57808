/*
 * Starts the built bridge under Mono on a free loopback port with a known pairing code, queues its
 * standard output line by line, and gives the tests raw HTTP, WebSocket upgrade and paired-session
 * helpers. Bridge owns the process and the output queue; WaitFor takes lines out of that queue, so
 * each line is seen by only one call. Ws is the client side of a WebSocket on one TCP connection:
 * Request must run first to consume the handshake reply, and only then do Send and Receive
 * exchange frames.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ObdeVel.Bridge.Tests {
  /// <summary>The built CalsaZa.exe started under Mono as a user starts it, on a port of its own.</summary>
  sealed class Bridge : IDisposable {
    /// <summary>
    /// The pairing code passed by the default options, which Paired sends in its hello message.
    /// </summary>
    public const string Code = "ab12cd34";
    /// <summary>
    /// Chosen before the process starts and passed with --port, so each Bridge listens on its own
    /// port.
    /// </summary>
    public readonly int Port = FreePort();
    public readonly string Banner;
    readonly Process process;
    readonly BlockingCollection<string> output = new BlockingCollection<string>();

    public Bridge(string options = "--token " + Code, string preload = null) {
      process = Run("--no-browser --port " + Port + " " + options, preload);
      // Lines arrive on another thread; the null Data that marks the end of the output is dropped,
      // and every other line is queued for WaitFor.
      process.OutputDataReceived += (sender, line) => { if (line.Data != null) output.Add(line.Data); };
      process.BeginOutputReadLine();
      // Tests start only after this banner line has been printed, and the banner text is kept for
      // StartTests; a missing banner throws TimeoutException here.
      Banner = WaitFor("Keep this window open");
    }

    static Process Run(string options, string preload = null) {
      var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "CalsaZa.exe") + " " + options) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
      // When preload is given, the library path is set in LD_PRELOAD for the started process only.
      if (preload != null) start.EnvironmentVariables["LD_PRELOAD"] = preload;
      return Process.Start(start);
    }

    /// <summary>Runs the bridge to its end and gives its exit code and output.</summary>
    public static Tuple<int, string> Exit(string options) {
      using (Process process = Run(options)) {
        // Reads until the process closes its output, and only then waits up to 10 seconds for the
        // exit code.
        string text = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(10000));
        return Tuple.Create(process.ExitCode, text);
      }
    }

    /// <summary>All output up to and including the first line that holds the text.</summary>
    public string WaitFor(string text) {
      var seen = new StringBuilder();
      string line;
      // Each wait for a line lasts up to 10 seconds; a longer gap ends the loop and throws with
      // everything seen so far. Lines taken here are gone for later calls.
      while (output.TryTake(out line, 10000)) {
        seen.AppendLine(line);
        if (line.Contains(text)) return seen.ToString();
      }
      throw new TimeoutException("No line with '" + text + "' in:\n" + seen);
    }

    public static int FreePort() {
      // Port 0 lets the system pick a free port, which is read back and then released so the
      // bridge or a test can bind it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Sends a raw HTTP request and gives the whole answer.</summary>
    public string Http(string request) {
      using (var tcp = new TcpClient("127.0.0.1", Port)) {
        byte[] data = Encoding.ASCII.GetBytes(request + "\r\n");
        tcp.GetStream().Write(data, 0, data.Length);
        // The bridge closes the socket after a plain reply, so ReadToEnd returns the whole
        // response.
        return new StreamReader(tcp.GetStream()).ReadToEnd();
      }
    }

    public string Get(string path, string more = "") {
      return Http("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\n" + more);
    }

    /// <summary>A WebSocket upgrade from a page of the origin; Head holds the status line.</summary>
    public Ws Open(string origin = "http://127.0.0.1:8000") {
      var ws = new Ws(Port);
      // Head receives the status line whether the upgrade is accepted or refused.
      ws.Request("GET / HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                 "Origin: " + origin + "\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
      return ws;
    }

    public Ws Paired() {
      Ws ws = Open();
      // A hello with the right code must be answered with ready before any other command is sent.
      Assert.Equal("{\"type\":\"ready\",\"version\":\"2.0\"}", ws.Ask("{\"type\":\"hello\",\"token\":\"" + Code + "\"}"));
      return ws;
    }

    public void Dispose() {
      // Kill throws InvalidOperationException when the process has already ended, which is ignored
      // here.
      try { process.Kill(); } catch (InvalidOperationException) { }
      process.WaitForExit(5000);
      process.Dispose();
    }
  }

  /// <summary>The page's side of a WebSocket, with frames written by hand.</summary>
  sealed class Ws : IDisposable {
    readonly TcpClient tcp;
    readonly Stream stream;
    public string Head;

    public Ws(int port) {
      // A 10 second receive timeout makes a missing reply fail the test instead of hanging it.
      tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
      stream = tcp.GetStream();
    }

    public void Request(string head) {
      byte[] data = Encoding.ASCII.GetBytes(head);
      stream.Write(data, 0, data.Length);
      var text = new StringBuilder();
      // Reads one byte at a time up to the blank line so no frame bytes after the head are
      // consumed; stops early if the bridge closes.
      while (!text.ToString().EndsWith("\r\n\r\n")) {
        int b = stream.ReadByte();
        if (b < 0) break;
        text.Append((char)b);
      }
      Head = text.ToString();
    }

    /// <summary>
    /// first is the whole first frame byte, FIN bit and opcode: 0x81 is a final text frame, 0x01 a
    /// first fragment, 0x80 a final continuation.
    /// </summary>
    public void Send(int first, string text, bool masked = true) {
      byte[] body = Encoding.UTF8.GetBytes(text);
      byte[] mask = { 1, 2, 3, 4 };
      var frame = new MemoryStream();
      frame.WriteByte((byte)first);
      // Bodies under 126 bytes put their length in this byte; longer ones use the 16-bit form, so
      // a body must stay under 65536 bytes. A masked 40000-byte body gives 0xFE, then 0x9C and
      // 0x40.
      frame.WriteByte((byte)((masked ? 128 : 0) | Math.Min(body.Length, 126)));
      if (body.Length >= 126) { frame.WriteByte((byte)(body.Length >> 8)); frame.WriteByte((byte)body.Length); }
      if (masked) frame.Write(mask, 0, 4);
      for (int i = 0; i < body.Length; i++) frame.WriteByte((byte)(masked ? body[i] ^ mask[i % 4] : body[i]));
      stream.Write(frame.ToArray(), 0, (int)frame.Length);
    }

    public Tuple<int, string> Receive() {
      byte[] head = Exactly(stream, 2);
      // Uses the second byte as the length, which holds only for unmasked frames; 126 means a
      // 16-bit length follows.
      int length = head[1];
      if (length == 126) { byte[] extended = Exactly(stream, 2); length = extended[0] << 8 | extended[1]; }
      // Gives the opcode from the low four bits, such as 10 for a pong, and the payload decoded as
      // UTF-8.
      return Tuple.Create(head[0] & 15, Encoding.UTF8.GetString(Exactly(stream, length)));
    }

    public string Next() { return Receive().Item2; }

    public string Ask(string json) {
      Send(0x81, json);
      return Next();
    }

    /// <summary>True when the bridge ends the connection.</summary>
    public bool Ended(int seconds = 10) {
      // A read of -1 means the bridge closed; a timeout IOException means it is still open; any
      // other IOException counts as ended. A data byte read instead returns false.
      tcp.ReceiveTimeout = seconds * 1000;
      try { return stream.ReadByte() < 0; }
      catch (IOException e) {
        var error = e.InnerException as SocketException;
        return error == null || error.SocketErrorCode != SocketError.TimedOut && error.SocketErrorCode != SocketError.WouldBlock;
      }
    }

    public static int Id(string message) {
      // Reads the number after "client": and throws FormatException when the message has none.
      return int.Parse(Regex.Match(message, "\"client\":(\\d+)").Groups[1].Value);
    }

    public static byte[] Exactly(Stream stream, int count) {
      byte[] data = new byte[count];
      // Loops because one read can return fewer bytes than asked; a read of 0 before count is
      // reached throws EndOfStreamException.
      for (int done = 0, n; done < count; done += n)
        if ((n = stream.Read(data, done, count - done)) == 0) throw new EndOfStreamException();
      return data;
    }

    public void Dispose() { tcp.Close(); }
  }
}
