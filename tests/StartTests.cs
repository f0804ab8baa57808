/*
 * Checks the banner's address and code, given or generated, and that bad options or a port already
 * in use make the program print usage or an error and exit with 1.
 */
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class StartTests {
    [Fact]
    public void BannerShowsTheAddressAndTheCode() {
      using (var bridge = new Bridge()) {
        Assert.Contains("Simulator    : http://127.0.0.1:" + bridge.Port + "/protocol-simulator.html", bridge.Banner);
        Assert.Contains("Pairing code : " + Bridge.Code + "\n", bridge.Banner.Replace("\r", ""));
      }
      // Without --token a code of 8 lowercase hex digits is generated and shown.
      using (var bridge = new Bridge(""))
        Assert.Matches("Pairing code : [0-9a-f]{8}\r?\n", bridge.Banner);
    }

    [Fact]
    public void BadOptionsAndABusyPortExitWithOne() {
      // An unknown option, --token without a value, and a port that is not a number.
      foreach (string options in new[] { "--colour", "--token", "--port eighty" }) {
        var run = Bridge.Exit(options);
        Assert.Equal(1, run.Item1);
        Assert.Contains("Use: CalsaZa.exe [--port 8502]", run.Item2);
      }
      using (var bridge = new Bridge()) {
        // The running bridge holds this port, so the second start cannot bind it.
        var run = Bridge.Exit("--port " + bridge.Port);
        Assert.Equal(1, run.Item1);
        Assert.Contains("Could not start the bridge on port " + bridge.Port, run.Item2);
      }
    }
  }
}
