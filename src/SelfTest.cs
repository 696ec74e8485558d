/*
 * Drives the real shell, pairing prompt, transfer window and feedback window in preview, catching
 * every command through Native.TestCommand and comparing the latest one with the text the UI
 * should send. Sample builds the fixed state that each step feeds to Shell.Update. Run clicks
 * buttons or executes commands in a set order, because later steps depend on earlier ones: the
 * pairing prompt must be open before Accept, and the transfer clock must advance between updates.
 * A failed check is logged and counted but never stops the run, and the result becomes the process
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelroVel.Wpf {
  /// <summary>
  /// The state that --preview shows, and the --wpf-self-test run, which drives the real windows in
  /// preview so that every command goes to Native.TestCommand instead of the engine.
  /// </summary>
  internal static class SelfTest {
    /// <summary>
    /// Returns a new envelope on every call, so a caller can set pairing on its copy without
    /// changing later samples.
    /// </summary>
    internal static Envelope Sample() {
      return new Envelope { state = new State {
        version = "preview", startupAvailable = true, notifications = true,
        devices = new[] {
          new Device { id = "desk", name = "Desk PC", connected = true, reachable = true, session = "s1" },
          new Device { id = "phone", name = "Phone", reachable = true, os = 2 },
          new Device { id = "laptop", name = "Laptop" } },
        paired = new[] { new Paired { id = "desk", name = "Desk PC" }, new Paired { id = "tablet", name = "Tablet" } } } };
    }

    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise.
    /// </summary>
    internal static int Run() {
      var sent = new List<string>();
      // Joins the verb, id and value with spaces and drops empty parts, so connect with no value
      // is recorded as "connect phone".
      Native.TestCommand = (verb, id, value) => sent.Add(string.Join(" ", new[] { verb, id, value }.Where(part => part != "")));
      var failed = 0;
      Action<bool, string> check = (ok, what) => { if (!ok) { failed++; Console.Error.WriteLine("Self-test failed: " + what); } };
      // Compares only the most recent command and returns false when nothing has been sent yet.
      Func<string, bool> last = command => sent.Count > 0 && sent[sent.Count - 1] == command;
      Action<ButtonBase> click = button => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
      // Finds the first visible window that holds an element with the given name, or null.
      Func<string, Window> opened = name => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && w.FindName(name) != null);

      var shell = new Shell();
      shell.Update(Sample());
      shell.Show();
      var window = shell.Window;
      check(shell.Devices.Count == 3 && shell.Devices[0].Status == "Connected · Paired" && shell.Devices[2].Status == "Not reachable · Not paired", "device rows");
      check(Views.Find<TextBlock>(window, "Summary").Text == "1 / 4 connected · 3 discovered", "summary");
      // Row 1 is the unconnected phone, so its command sends the device id. Row 0 is the connected
      // desk, so its command sends its session, s1.
      shell.Devices[1].ConnectCommand.Execute(null);
      check(last("connect phone"), "connect sends the device id");
      shell.Devices[0].ConnectCommand.Execute(null);
      check(last("disconnect s1"), "disconnect sends the session");
      click(Views.Find<Button>(window, "ManagePairings"));
      check(Views.Find<ItemsControl>(window, "PairedList").Visibility == Visibility.Visible, "manage pairings shows the paired list");

      foreach (var name in new[] { "Startup", "Notifications" }) {
        var box = Views.Find<CheckBox>(window, name);
        // Raising Click directly does not toggle a check box, so the state is set before each
        // click.
        box.IsChecked = true; click(box);
        check(last(name.ToLowerInvariant() + " 1"), name + " on");
        box.IsChecked = false; click(box);
        check(last(name.ToLowerInvariant() + " 0"), name + " off");
      }
      click(Views.Find<Button>(window, "Website"));
      check(last("website"), "website");
      click(Views.Find<Button>(window, "CheckUpdate"));
      check(last("update"), "check for updates");
      click(Views.Find<Button>(window, "BugReport"));
      check(last("bug"), "bug report");

      var request = Sample();
      request.pairing = new Pairing { id = "p1", peer = "Phone", code = "482 913" };
      shell.Update(request);
      var prompt = opened("Accept");
      check(prompt != null && Views.Find<TextBlock>(prompt, "Peer").Text == "Phone" && Views.Find<TextBlock>(prompt, "Code").Text == "482 913", "the pairing prompt shows peer and code");
      // The guard lets a missing prompt count as a failure instead of throwing.
      if (prompt != null) click(Views.Find<Button>(prompt, "Accept"));
      check(last("pair p1 accept"), "accept");
      request.pairing = new Pairing { id = "p2", peer = "Laptop", code = "105 377" };
      shell.Update(request);
      // The second request replaces the open prompt with p2. The following sample has no pairing,
      // which closes p2 without an accept, so the last command must be a reject for p2.
      shell.Update(Sample());
      check(last("pair p2 reject"), "a prompt closed without accept rejects");

      // The lambda captures this variable, so later assignments move the transfer window's clock.
      var clock = TimeSpan.Zero;
      var transfers = new TransferWindow(() => clock);
      var active = new[] { new Transfer { id = "t1", name = "photo.jpg", active = true, canCancel = true, known = true, percent = 40, phase = 1 } };
      transfers.Update(active, null);
      check(transfers.Rows.Count == 1 && transfers.Window.IsVisible, "an active transfer shows a row");
      var row = transfers.Rows.FirstOrDefault();
      if (row != null) row.CancelCommand.Execute(null);
      check(last("cancel t1") && row != null && row.CancelLabel == "Cancelling…", "cancel");
      transfers.Update(active, new Conflict { id = "c1", transferId = "t1", destination = @"C:\Users\Public\photo.jpg", canReplace = true });
      // With ApplyAll checked, the Replace choice is sent as "replace:all".
      Views.Find<CheckBox>(transfers.Window, "ApplyAll").IsChecked = true;
      click(Views.Find<Button>(transfers.Window, "Replace"));
      check(last("conflict c1 replace:all") && !Views.Find<Border>(transfers.Window, "ConflictPanel").IsEnabled, "replace for all");
      var finished = new[] { new Transfer { id = "t1", name = "photo.jpg", phase = 8 } };
      // This first finished update happens at time zero. At 499 ms the window must still be shown,
      // and at 500 ms it must be hidden.
      transfers.Update(finished, null);
      clock = TimeSpan.FromMilliseconds(499);
      transfers.Update(finished, null);
      check(transfers.Window.IsVisible, "finished transfers stay shown for 500 ms");
      clock = TimeSpan.FromMilliseconds(500);
      transfers.Update(finished, null);
      check(!transfers.Window.IsVisible, "finished transfers hide after 500 ms");
      transfers.Stop();

      click(Views.Find<Button>(window, "Feedback"));
      var feedback = opened("Send");
      check(feedback != null, "the feedback window opens");
      if (feedback != null) {
        Views.Find<TextBox>(feedback, "Body").Text = "Works well";
        click(Views.Find<Button>(feedback, "Send"));
        check(last("feedback Works well") && Views.Find<TextBox>(feedback, "Body").Text == "", "feedback goes through the preview hook");
      }
      shell.Stop();
      // Clears the hook so that commands after the run no longer go into this list.
      Native.TestCommand = null;
      return failed == 0 ? 0 : 1;
    }
  }
}
