/*
 * Checks the bridge's HTTP side: the simulator page served at / and by name with the from-bridge
 * body class added, 404 for an unknown name, 403 for another Host or a method other than GET, and
 * WebSocket upgrades accepted only from the origins the bridge allows.
 */
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class PageTests {
    [Fact]
    public void ServesTheSimulatorPage() {
      using (var bridge = new Bridge()) {
        // An empty path is served as the home page, so both paths give the same page.
        foreach (string path in new[] { "/", "/protocol-simulator.html" }) {
          string answer = bridge.Get(path);
          Assert.StartsWith("HTTP/1.1 200 OK", answer);
          Assert.Contains("<body class=\"from-bridge\">", answer);
        }
      }
    }

    [Fact]
    public void RefusesUnknownNamesOtherHostsAndOtherMethods() {
      using (var bridge = new Bridge()) {
        Assert.StartsWith("HTTP/1.1 404 Not Found", bridge.Get("/missing.html"));
        Assert.StartsWith("HTTP/1.1 403 Forbidden", bridge.Http("GET / HTTP/1.1\r\nHost: bridge.test:" + bridge.Port + "\r\n"));
        Assert.StartsWith("HTTP/1.1 403 Forbidden", bridge.Http("POST / HTTP/1.1\r\nHost: 127.0.0.1:" + bridge.Port + "\r\n"));
      }
    }

    [Fact]
    public void AcceptsWebSocketsOnlyFromAllowedOrigins() {
      using (var bridge = new Bridge("--token " + Bridge.Code + " --origin https://tools.test/")) {
        foreach (string origin in new[] { "http://localhost:3000", "https://simulator.example", "https://tools.test" })
          using (Ws ws = bridge.Open(origin)) Assert.StartsWith("HTTP/1.1 101 Switching Protocols", ws.Head);
        using (Ws ws = bridge.Open("https://other.test")) Assert.StartsWith("HTTP/1.1 403 Forbidden", ws.Head);
        // A refused origin is logged with the --origin option that would allow it.
        bridge.WaitFor("To allow it, start with:  --origin https://other.test");
        // An upgrade from a loopback origin without Sec-WebSocket-Key is refused with 400.
        Assert.StartsWith("HTTP/1.1 400 Bad Request", bridge.Get("/", "Upgrade: websocket\r\nOrigin: http://127.0.0.1\r\n"));
      }
    }
  }
}
