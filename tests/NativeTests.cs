using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PelroVel.Wpf;
using Xunit;

namespace PelroVel.Tests {
  /// <summary>
  /// Native as the program joins it to the engine stand-in (stubs/PelroVelNative.c), which the test
  /// project builds beside the assembly. The stand-in reads its data file on its first call, so the
  /// file is written before any test runs: enough devices for a snapshot of more than 64 K
  /// characters.
  /// </summary>
  public class NativeTests {
    const int DeviceCount = 600;

    static NativeTests() {
      var data = Path.Combine(Path.GetTempPath(), "pelrovel-test-" + Guid.NewGuid().ToString("N") + ".txt");
      File.WriteAllLines(data, Enumerable.Range(0, DeviceCount).Select(i => "device dev" + i + " 1 1 Device " + i + " with a name long enough to grow the snapshot quickly"));
      Environment.SetEnvironmentVariable("PELROVEL_STUB_DATA", data);
    }

    static Device Find(string id) { return Native.Read().state.devices.Single(d => d.id == id); }

    [Fact]
    public void A_command_reaches_the_engine_and_the_next_read_shows_it() {
      Assert.True(Native.Send("connect", "dev1"));
      var device = Find("dev1");
      Assert.True(device.connected);
      Assert.True(Native.Send("disconnect", device.session));
      Assert.False(Find("dev1").connected);
    }

    [Fact]
    public void In_preview_commands_and_feedback_go_to_the_test_hook_and_never_reach_the_engine() {
      var calls = new List<string>();
      Native.Preview = true;
      Native.TestCommand = (verb, id, value) => calls.Add(verb + "|" + id + "|" + value);
      string reply;
      try {
        Assert.True(Native.Send("connect", "dev2"));
        Assert.True(Native.Feedback("", out reply));
      } finally { Native.Preview = false; Native.TestCommand = null; }
      Assert.Equal(new[] { "connect|dev2|", "feedback||" }, calls);
      Assert.False(Find("dev2").connected);
    }

    [Fact]
    public void Only_an_engine_return_of_1_counts_as_success() {
      Assert.False(Native.Send("no-such-verb", "dev3", "1"));
      string reply;
      Assert.False(Native.Feedback("", out reply));
      Assert.Contains("no feedback", reply);
      Assert.True(Native.Feedback("Works well", out reply));
      Assert.Contains("10 characters", reply);
    }

    [Fact]
    public void A_snapshot_larger_than_the_first_buffer_is_read_whole() {
      Assert.True(Native.PelroVelSnapshot(null, 0) > 64 * 1024);
      var envelope = Native.Read();
      Assert.Equal(DeviceCount, envelope.state.devices.Length);
      Assert.Equal("stand-in", envelope.state.version);
    }
  }
}
