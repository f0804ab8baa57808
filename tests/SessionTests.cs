/*
 * Checks the session rules: the pairing code matches despite spaces and letter case, a wrong code
 * ends the connection, an idle unpaired connection is ended, bad commands get an error while the
 * session goes on, pings are answered, fragments are joined, and an unmasked frame, a close frame
 * or a message over 64 KiB ends the session.
 */
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class SessionTests {
    [Fact]
    public void PairsOnlyWithTheRightCode() {
      using (var bridge = new Bridge()) {
        using (Ws ws = bridge.Open())
          Assert.Equal("{\"type\":\"ready\",\"version\":\"2.0\"}", ws.Ask("{\"type\":\"hello\",\"token\":\" AB12CD34 \"}"));
        // One changed character and one extra character are both refused.
        foreach (string code in new[] { "ab12cd35", "ab12cd345" })
          using (Ws ws = bridge.Open()) {
            Assert.Equal("{\"type\":\"error\",\"message\":\"Wrong pairing code\"}", ws.Ask("{\"type\":\"hello\",\"token\":\"" + code + "\"}"));
            Assert.True(ws.Ended());
          }
        // Nothing is sent after the upgrade; the bridge must end the connection within 20 seconds.
        using (Ws ws = bridge.Open()) Assert.True(ws.Ended(20));
      }
    }

    [Fact]
    public void BadCommandsGetAnErrorAndTheSessionGoesOn() {
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired()) {
        Assert.Equal("{\"type\":\"error\",\"message\":\"Bad message\"}", ws.Ask("[1]"));
        Assert.StartsWith("{\"type\":\"error\"", ws.Ask("{\"type\":\"send\",\"hex\":\"zz\"}"));
        Assert.Equal("{\"type\":\"error\",\"message\":\"port must be a whole number\"}", ws.Ask("{\"type\":\"listen\",\"port\":80.5}"));
        Assert.StartsWith("{\"type\":\"ports\",\"ports\":[", ws.Ask("{\"type\":\"ports\"}"));
      }
    }

    [Fact]
    public void AnswersPingsJoinsFragmentsAndEndsOnAnUnmaskedFrame() {
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired()) {
        // 0x89 is a ping; the answer is opcode 10, a pong with the same payload.
        ws.Send(0x89, "beat");
        Assert.Equal(System.Tuple.Create(10, "beat"), ws.Receive());
        // A first text fragment 0x01 and a final continuation 0x80 are joined into one message.
        ws.Send(0x01, "{\"type\":");
        ws.Send(0x80, "\"ports\"}");
        Assert.StartsWith("{\"type\":\"ports\"", ws.Next());
        ws.Send(0x81, "{\"type\":\"ports\"}", masked: false);
        Assert.True(ws.Ended());
      }
    }

    [Fact]
    public void EndsOnACloseFrameOrAMessageOver64KiB() {
      using (var bridge = new Bridge()) {
        using (Ws ws = bridge.Paired()) {
          ws.Send(0x88, "");
          Assert.True(ws.Ended());
        }
        using (Ws ws = bridge.Paired()) {
          // Each fragment is under the limit, but together they make 40000 + 30000 = 70000 bytes,
          // over 65536.
          ws.Send(0x01, new string(' ', 40000));
          ws.Send(0x80, new string(' ', 30000));
          Assert.True(ws.Ended());
        }
      }
    }
  }
}
