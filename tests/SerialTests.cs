/*
 * Runs a bash script that makes a serial device appear under the given /dev name with a file as
 * its other end, then starts the bridge with a preloaded library. Checks that the device is
 * listed, that an unlisted name is refused, that bytes pass both ways once it is opened, and that
 * it opens again after close.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class SerialTests {
    [Fact]
    public void BridgesTheStandInSerialDevice() {
      // The free port number is used only to build the device and file names.
      int number = Bridge.FreePort();
      string name = "/dev/ttyUSB" + number, end = Path.Combine(Path.GetTempPath(), "ttyUSB" + number + ".device");
      var start = new ProcessStartInfo("bash", "serial-device.sh " + name + " " + end) {
        UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = System.AppContext.BaseDirectory };
      using (Process stub = Process.Start(start)) {
        try {
          // Waits up to about 10 seconds, 100 tries of 100 ms, for the script to create the end
          // file, and goes on either way.
          for (int i = 0; i < 100 && !File.Exists(end); i++) Thread.Sleep(100);
          using (var bridge = new Bridge(preload: Path.Combine(Path.GetTempPath(), "modemlines.so")))
          using (Ws ws = bridge.Paired())
          using (var device = new FileStream(end, FileMode.Open, FileAccess.ReadWrite)) {
            Assert.Contains("\"" + name + "\"", ws.Ask("{\"type\":\"ports\"}"));
            Assert.Equal("{\"type\":\"error\",\"message\":\"Choose a COM port from the list\"}", ws.Ask("{\"type\":\"serial\",\"name\":\"/dev/ttyNONE\"}"));
            string open = "{\"type\":\"serial\",\"name\":\"" + name + "\",\"baud\":115200,\"parity\":\"none\",\"dataBits\":8,\"stopBits\":1}";
            Assert.Equal("{\"type\":\"opened\",\"name\":\"" + name + "\"}", ws.Ask(open));
            device.Write(Encoding.ASCII.GetBytes("hi"), 0, 2);
            device.Flush();
            Assert.Equal("{\"type\":\"data\",\"client\":0,\"hex\":\"6869\"}", ws.Next());
            var answer = new byte[2];
            // The read starts before the send and is then given up to 10 seconds to finish.
            Task<int> read = device.ReadAsync(answer, 0, 2);
            ws.Send(0x81, "{\"type\":\"send\",\"hex\":\"6f6b\"}");
            Assert.True(read.Wait(10000));
            Assert.Equal("ok", Encoding.ASCII.GetString(answer, 0, read.Result));
            ws.Send(0x81, "{\"type\":\"close\"}");
            // Opening the same device again succeeds after close, so close released it.
            Assert.Equal("{\"type\":\"opened\",\"name\":\"" + name + "\"}", ws.Ask(open));
          }
        } finally {
          // Stops the script and removes both names even when an assertion fails.
          stub.Kill();
          File.Delete(name);
          File.Delete(end);
        }
      }
    }
  }
}
