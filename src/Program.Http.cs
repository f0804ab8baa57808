/*
 * Implements just enough HTTP/1.1 for the bridge. Handshake reads one request head from a new
 * connection and either upgrades it to a WebSocket or passes it to ServeFile, which answers from
 * files embedded in the program. Every plain response goes through Reply with Connection: close,
 * because Serve closes the socket once Handshake returns false. Handshake returns true only after
 * writing the 101 reply, which lets Serve start a Session on the same stream.
 */
namespace ObdeVel.Bridge {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net.Sockets;
  using System.Reflection;
  using System.Security.Cryptography;
  using System.Text;
  using System.Threading.Tasks;

  static partial class Program {
    static async Task<bool> Handshake(NetworkStream stream) {
      var head = new StringBuilder();
      var one = new byte[1];
      // Reads one byte at a time so that nothing past the blank line is taken from the stream,
      // leaving the first WebSocket frame for the session. Gives up after 16 KB or at the end of
      // the stream.
      while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n") {
        if (head.Length > 16 * 1024 || await stream.ReadAsync(one, 0, 1) == 0)
          return false;
        // Each byte becomes one char, so non-ASCII header bytes are not decoded as UTF-8.
        head.Append((char)one[0]);
      }
      string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
      var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string l in lines) {
        int colon = l.IndexOf(':');
        // Lines whose first colon is not past position 0 are skipped, and a repeated header keeps
        // its last value.
        if (colon > 0) headers[l.Substring(0, colon).Trim()] = l.Substring(colon + 1).Trim();
      }

      string upgrade;
      // Anything that is not a WebSocket upgrade is treated as a file request, and the connection
      // ends after the answer.
      if (!headers.TryGetValue("Upgrade", out upgrade) || upgrade.ToLowerInvariant() != "websocket") {
        await ServeFile(stream, lines[0], headers);
        return false;
      }
      string origin;
      if (!headers.TryGetValue("Origin", out origin)) origin = "";
      // The origin must be in Allowed or match the loopback pattern, and the log line shows the
      // option that would allow a rejected one.
      if (!Allowed.Contains(origin) && !LocalOrigin.IsMatch(origin)) {
        Log.Line("Rejected a page from origin '" + origin + "'. To allow it, start with:  --origin " + origin);
        await Reply(stream, "403 Forbidden", "text/plain", new byte[0]);
        return false;
      }
      string key;
      if (!headers.TryGetValue("Sec-WebSocket-Key", out key)) {
        await Reply(stream, "400 Bad Request", "text/plain", new byte[0]);
        return false;
      }
      string accept;
      // The accept value is Base64 of the SHA-1 hash of the client's key joined with the fixed
      // GUID, as the WebSocket handshake requires.
      using (SHA1 sha = SHA1.Create())
        accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + WsGuid)));
      byte[] reply = Encoding.ASCII.GetBytes(
        "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
        "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
      await stream.WriteAsync(reply, 0, reply.Length);
      return true;
    }

    const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /* The page served for an empty path. Files are served from the resources
       embedded in the program, only for GET requests addressed to this port. */
    const string HomePage = "protocol-simulator.html";

    static async Task ServeFile(NetworkStream stream, string requestLine, Dictionary<string, string> headers) {
      string host;
      string[] parts = requestLine.Split(' ');
      if (!headers.TryGetValue("Host", out host)
          || (host != "127.0.0.1:" + port && host != "localhost:" + port)
          || parts.Length < 2 || parts[0] != "GET") {
        await Reply(stream, "403 Forbidden", "text/plain", new byte[0]);
        return;
      }
      // Drops the query string and any leading slashes, so GET /app.js?v=3 looks up the resource
      // web/app.js, and GET / gets the home page.
      string name = parts[1].Split('?')[0].TrimStart('/');
      if (name.Length == 0) name = HomePage;

      // Only names that exist as embedded resources can be returned; any other name gets a 404.
      Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream("web/" + name);
      if (data == null) {
        await Reply(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
        return;
      }
      var copy = new MemoryStream();
      using (data) data.CopyTo(copy);
      byte[] body = copy.ToArray();
      string type = name.EndsWith(".html") ? "text/html; charset=utf-8"
        : name.EndsWith(".js")   ? "text/javascript; charset=utf-8"
        : name.EndsWith(".css")  ? "text/css; charset=utf-8"
        : name.EndsWith(".png")  ? "image/png"
        : "application/octet-stream";
      if (name.EndsWith(".html")) {
        // Adds a class to each literal <body> tag, while a body tag that already has attributes is
        // left unchanged.
        string page = Encoding.UTF8.GetString(body).Replace("<body>", "<body class=\"from-bridge\">");
        body = Encoding.UTF8.GetBytes(page);
      }
      await Reply(stream, "200 OK", type, body);
    }

    static async Task Reply(NetworkStream stream, string status, string type, byte[] body) {
      // Content-Length lets the browser tell that the body is complete before the connection is
      // closed.
      byte[] head = Encoding.ASCII.GetBytes(
        "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length +
        "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
      await stream.WriteAsync(head, 0, head.Length);
      await stream.WriteAsync(body, 0, body.Length);
    }
  }
}
