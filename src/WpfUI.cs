/*
 * A WPF front end that polls Native.Read every 200 ms and rebuilds its windows from each
 * envelope's state, sending user actions back as Native.Send commands. Shell reconciles the device
 * and paired lists by id, drives the pairing dialog, and passes transfers and conflicts to
 * TransferWindow. Serial fields such as show, feedback and messageSerial are compared with the
 * last value acted on, so each change triggers exactly one action. Every window hides instead of
 * closing until its Stop sets stopping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelroVel.Wpf {
  /// <summary>
  /// Main window controller; the DispatcherTimer raises Tick on the dispatcher thread, so polled
  /// updates touch collections and controls from the UI thread.
  /// </summary>
  internal sealed class Shell {
    internal readonly Window Window = Views.Load("MainWindow");
    internal readonly ObservableCollection<DeviceRow> Devices = new ObservableCollection<DeviceRow>();
    private readonly ObservableCollection<DeviceRow> paired = new ObservableCollection<DeviceRow>();
    private readonly TransferWindow transfers = new TransferWindow();
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly FeedbackWindow feedback = new FeedbackWindow();
    private Window pairingWindow;
    private string pairingId;
    /// <summary>
    /// The last show, feedback and message serials acted upon; any different value, not only a
    /// larger one, fires the action once.
    /// </summary>
    private long shown;
    private long feedbackShown;
    private long messageShown;
    /// <summary>
    /// Separates a real shutdown from the user closing the window, which only hides it.
    /// </summary>
    private bool stopping;
    private bool manage;

    internal Shell() {
      Views.Find<ItemsControl>(Window, "DevicesList").ItemsSource = Devices;
      Views.Find<ItemsControl>(Window, "PairedList").ItemsSource = paired;
      // Section names must match both the "Nav"+name buttons and the name+"Page" elements that
      // Select toggles.
      foreach (var section in new[] { "Devices", "Settings", "About" }) {
        Views.Find<Button>(Window, "Nav" + section).Click += (s, e) => Select(section);
      }
      // With Native.Preview set the application shuts itself down; otherwise only a quit command
      // is sent.
      Views.Find<Button>(Window, "Quit").Click += (s, e) => { if (Native.Preview) Application.Current.Shutdown(); else Native.Send("quit"); };
      Views.Find<Button>(Window, "Website").Click += (s, e) => Native.Send("website");
      Views.Find<Button>(Window, "CheckUpdate").Click += (s, e) => Native.Send("update");
      Views.Find<Button>(Window, "BugReport").Click += (s, e) => Native.Send("bug");
      Views.Find<Button>(Window, "Feedback").Click += (s, e) => feedback.Show(Window);
      // The new checked state goes out as "1" or "0" with an empty id; the next Update overwrites
      // IsChecked from the engine's state.
      Views.Find<CheckBox>(Window, "Startup").Click += (s, e) => Native.Send("startup", "", Views.Find<CheckBox>(Window, "Startup").IsChecked == true ? "1" : "0");
      Views.Find<CheckBox>(Window, "Notifications").Click += (s, e) => Native.Send("notifications", "", Views.Find<CheckBox>(Window, "Notifications").IsChecked == true ? "1" : "0");
      // Each click flips manage, which only decides whether the paired list and its empty hint are
      // visible.
      Views.Find<Button>(Window, "ManagePairings").Click += (s, e) => { manage = !manage; ShowPairings(); };
      Window.Closing += (s, e) => { if (!stopping) { e.Cancel = true; Window.Hide(); } };
      timer.Tick += (s, e) => { var envelope = Native.Read(); if (envelope != null) Update(envelope); };
      Select("Devices");
    }

    internal void Start() { timer.Start(); }

    /// <summary>
    /// stopping must be set before any Close, or the Closing handlers would cancel and merely hide;
    /// the timer stops first so no update runs against closing windows.
    /// </summary>
    internal void Stop() {
      stopping = true; timer.Stop(); transfers.Stop(); feedback.Stop();
      if (pairingWindow != null) pairingWindow.Close();
      Window.Close();
    }

    internal void Show() {
      Window.Show();
      // Window.Show does not restore a minimized window, so the state is reset before activating.
      if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
      Window.Activate();
    }

    internal void Select(string section) {
      foreach (var name in new[] { "Devices", "Settings", "About" }) {
        Views.Find<FrameworkElement>(Window, name + "Page").Visibility = name == section ? Visibility.Visible : Visibility.Collapsed;
        Views.Find<Button>(Window, "Nav" + name).Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(name == section ? "#36445B" : "#191C22"));
      }
    }

    private void ShowPairings() {
      Views.Find<ItemsControl>(Window, "PairedList").Visibility = manage ? Visibility.Visible : Visibility.Collapsed;
      // The hint appears only while managing with no paired devices.
      Views.Find<TextBlock>(Window, "NoPairings").Visibility = manage && paired.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Forget(DeviceRow row) {
      // No is the default button; the forget command, carrying the device id, is sent only on Yes.
      if (MessageBox.Show(Window, "Forget “" + row.Name + "”?\n\nThis disconnects the device and requires pairing confirmation next time.", "Forget Device", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) Native.Send("forget", row.Id);
    }

    private DeviceRow MakeRow(string id) {
      var row = new DeviceRow { Id = id };
      // Connected is read when the command runs, not when it is built: a connected row disconnects
      // by its session, any other row connects by its id.
      row.ConnectCommand = new ActionCommand(() => Native.Send(row.Connected ? "disconnect" : "connect", row.Connected ? row.Session : row.Id));
      row.ForgetCommand = new ActionCommand(() => Forget(row));
      return row;
    }

    internal void Update(Envelope value) {
      var state = value.state;
      // An envelope without state or version is ignored entirely, pairing included.
      if (state == null || string.IsNullOrEmpty(state.version)) return;
      var found = state.devices ?? new Device[0];
      var trusted = state.paired ?? new Paired[0];
      var ids = new HashSet<string>(trusted.Select(p => p.id));
      var connectedCount = found.Count(d => d.connected);
      // Rows whose id left the device list are removed first; existing rows are updated in place
      // and new ones appended, so display order follows first appearance.
      foreach (var row in Devices.Where(r => !found.Any(d => d.id == r.Id)).ToArray()) Devices.Remove(row);
      foreach (var device in found) {
        var row = Devices.FirstOrDefault(r => r.Id == device.id);
        if (row == null) { row = MakeRow(device.id); Devices.Add(row); }
        row.Name = string.IsNullOrEmpty(device.name) ? "Unnamed device" : device.name;
        row.Paired = ids.Contains(device.id);
        row.Connected = device.connected;
        row.Session = device.session;
        // Example: not connected, reachable and paired gives "Available · Paired".
        row.Status = (device.connected ? "Connected" : device.reachable ? "Available" : "Not reachable") + (row.Paired ? " · Paired" : " · Not paired");
        row.Glyph = device.os == 2 ? "\uE8EA" : "\uE7F8";
        row.ActionLabel = device.connected ? "Disconnect" : "Connect";
        // Caps connections at 4: with 3 connected a reachable device can connect, with 4 it
        // cannot, while connected rows stay enabled so they can disconnect.
        row.CanConnect = device.connected || (connectedCount < 4 && device.reachable);
        row.Refresh();
      }
      // The paired list is reconciled the same way, but only Name is set on its rows.
      foreach (var row in paired.Where(r => !trusted.Any(d => d.id == r.Id)).ToArray()) paired.Remove(row);
      foreach (var item in trusted) {
        var row = paired.FirstOrDefault(r => r.Id == item.id);
        if (row == null) { row = MakeRow(item.id); paired.Add(row); }
        row.Name = item.name;
        row.Refresh();
      }
      ShowPairings();
      Views.Find<Border>(Window, "EmptyDevices").Visibility = Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      // Example: 2 connected, 5 found and status 2 give "2 / 4 connected · 5 discovered ·
      // Connecting…".
      Views.Find<TextBlock>(Window, "Summary").Text = connectedCount + " / 4 connected · " + found.Length + " discovered" + (state.status == 2 ? " · Connecting…" : "");
      Views.Find<CheckBox>(Window, "Startup").IsChecked = state.startup;
      Views.Find<CheckBox>(Window, "Startup").IsEnabled = state.startupAvailable;
      Views.Find<CheckBox>(Window, "Notifications").IsChecked = state.notifications;
      Views.Find<TextBlock>(Window, "Version").Text = "Version " + state.version + " · Windows x64";
      if (state.show != shown) { shown = state.show; Show(); }
      if (state.feedback != feedbackShown) { feedbackShown = state.feedback; feedback.Show(Window); }
      // The message box opens after this update ends: its modal loop keeps polling, and an update
      // resumed after it would apply a stale envelope.
      if (state.messageSerial != messageShown) { messageShown = state.messageSerial; Window.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(state.message ?? "Action failed.", "PelroVel Clipboard"))); }
      // A null transfer list becomes empty, which lets the transfer window hide itself.
      transfers.Update(state.transfers ?? new Transfer[0], state.conflict);
      UpdatePairing(value.pairing);
    }

    /// <summary>
    /// Keeps one dialog per request id: a repeated id leaves the open dialog alone, a new id
    /// replaces it, and a null request closes it.
    /// </summary>
    private void UpdatePairing(Pairing request) {
      if (request == null) {
        // Fields are cleared before Close; the Closed handler still runs and sends reject unless
        // Accept was clicked.
        if (pairingWindow != null) { var closing = pairingWindow; pairingWindow = null; pairingId = null; closing.Close(); }
        return;
      }
      if (request.id == pairingId) return;
      // Closing the old dialog makes its own Closed handler reject its earlier request id.
      if (pairingWindow != null) pairingWindow.Close();
      pairingId = request.id;
      pairingWindow = Views.Load("Pairing");
      var window = pairingWindow;
      // Owner is set only while the main window is visible; otherwise the dialog stands alone.
      if (Window.IsVisible) window.Owner = Window;
      Views.Find<TextBlock>(window, "Peer").Text = request.peer;
      Views.Find<TextBlock>(window, "Code").Text = request.code;
      Views.Find<TextBlock>(window, "Warning").Text = request.changed ? "This device's security identity has changed. Verify both screens carefully." : "";
      // decided ensures one answer per dialog: Accept sets it before closing, and Reject or the
      // title-bar close reach the Closed handler, which rejects.
      var decided = false;
      Views.Find<Button>(window, "Accept").Click += (s, e) => { decided = true; Native.Send("pair", request.id, "accept"); window.Close(); };
      Views.Find<Button>(window, "Reject").Click += (s, e) => window.Close();
      window.Closed += (s, e) => { if (!decided) Native.Send("pair", request.id, "reject"); };
      window.Show();
      window.Activate();
    }
  }
  /// <summary>
  /// Shows active or newly finished transfers and any file conflict, then hides itself 500 ms after
  /// all rows end.
  /// </summary>
  internal sealed class TransferWindow {
    internal readonly Window Window = Views.Load("Transfers");
    internal readonly ObservableCollection<TransferRow> Rows = new ObservableCollection<TransferRow>();
    /// <summary>
    /// Injectable clock, defaulting to a stopwatch started at construction; it only times the hide
    /// delay.
    /// </summary>
    private readonly Func<TimeSpan> now;
    /// <summary>
    /// Ids present in the previous update, used to tell new transfers from known ones.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>();
    /// <summary>
    /// Active ids the user cancelled, so later updates keep Cancel disabled.
    /// </summary>
    private readonly HashSet<string> cancelled = new HashSet<string>();
    private Conflict conflict;
    private string conflictShown;
    /// <summary>
    /// Time the rows were first found all done, or null while anything is still running.
    /// </summary>
    private TimeSpan? completed;
    private bool stopping;

    internal TransferWindow(Func<TimeSpan> clock = null) {
      var elapsed = Stopwatch.StartNew();
      now = clock ?? (() => elapsed.Elapsed);
      Views.Find<ItemsControl>(Window, "TransfersList").ItemsSource = Rows;
      Window.Closing += (s, e) => { if (!stopping) { e.Cancel = true; Window.Hide(); } };
      foreach (var name in new[] { "Replace", "Skip", "Rename", "CancelConflict" }) {
        // Example: "Replace" sends "replace" and "CancelConflict" sends "cancel".
        var action = name == "CancelConflict" ? "cancel" : name.ToLowerInvariant();
        Views.Find<Button>(Window, name).Click += (s, e) => {
          if (conflict == null) return;
          // ApplyAll appends ":all", as in "skip:all"; the panel is then disabled until a new
          // conflict id re-enables it.
          Native.Send("conflict", conflict.id, action + (Views.Find<CheckBox>(Window, "ApplyAll").IsChecked == true ? ":all" : ""));
          Views.Find<Border>(Window, "ConflictPanel").IsEnabled = false;
        };
      }
    }

    internal void Update(Transfer[] values, Conflict request) {
      var ids = new HashSet<string>(values.Select(t => t.id));
      // Trims both sets to ids still reported, and cancelled to active ones, so they cannot grow
      // without bound.
      seen.IntersectWith(ids); cancelled.IntersectWith(values.Where(t => t.active).Select(t => t.id));
      var live = values.Where(t => t.active).ToArray();
      var fresh = values.Where(t => !t.active && !seen.Contains(t.id)).ToArray();
      // Active transfers win; else finished ones not yet seen; else those already shown. Example:
      // active A and new finished B show only A, and B, now seen, never appears as fresh later.
      var current = live.Length > 0 ? live : (fresh.Length > 0 ? fresh : values.Where(t => Rows.Any(r => r.Id == t.id)).ToArray());
      // Computed before the union below, so it is true only for ids never seen before.
      var newTransfer = current.Any(t => !seen.Contains(t.id));
      seen.UnionWith(ids);
      foreach (var row in Rows.Where(r => !current.Any(t => t.id == r.Id)).ToArray()) Rows.Remove(row);
      foreach (var item in current) {
        var row = Rows.FirstOrDefault(r => r.Id == item.id);
        if (row == null) {
          row = new TransferRow { Id = item.id };
          row.CancelCommand = new ActionCommand(() => {
            if (!row.CanCancel) return;
            cancelled.Add(row.Id);
            row.CanCancel = false; row.CancelLabel = "Cancelling…"; row.Refresh();
            Native.Send("cancel", row.Id);
          });
          Rows.Add(row);
        }
        row.Name = item.name;
        row.Peer = "From " + (string.IsNullOrEmpty(item.peer) ? "another device" : item.peer);
        row.Detail = item.detail; row.PhaseText = item.phaseText; row.Amount = item.amount;
        row.Phase = item.phase; row.Active = item.active; row.Percent = item.percent;
        // Active transfers of unknown size get an indeterminate bar.
        row.Indeterminate = item.active && !item.known;
        row.CanCancel = item.canCancel && !cancelled.Contains(item.id);
        // Inactive rows read "Incomplete" for phase 10, "Cancelled" for phase 9 and "Done"
        // otherwise.
        row.CancelLabel = cancelled.Contains(item.id) && item.active ? "Cancelling…" : (item.active ? "Cancel" : (item.phase == 10 ? "Incomplete" : item.phase == 9 ? "Cancelled" : "Done"));
        row.Refresh();
      }
      conflict = request;
      Views.Find<Border>(Window, "ConflictPanel").Visibility = request == null ? Visibility.Collapsed : Visibility.Visible;
      // Repeats of the same conflict id keep the checkbox and disabled panel as they are.
      var nextConflict = request != null && request.id != conflictShown;
      if (request == null) conflictShown = null;
      if (nextConflict) {
        conflictShown = request.id;
        Views.Find<TextBlock>(Window, "ConflictPath").Text = request.destination;
        Views.Find<CheckBox>(Window, "ApplyAll").IsChecked = false;
        Views.Find<Button>(Window, "Replace").IsEnabled = request.canReplace;
        Views.Find<Border>(Window, "ConflictPanel").IsEnabled = true;
      }
      Window.Height = request == null ? 350 : 540;
      // A new transfer or conflict brings the window forward and restarts the hide countdown.
      if (newTransfer || nextConflict) {
        completed = null;
        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
        Window.Show(); Window.Activate();
      }
      if (Rows.Count == 0 && request == null) { completed = null; Window.Hide(); return; }
      // Only phases 8 and 9 count as done; a row in any other phase, 10 included, keeps the window
      // open.
      var done = Rows.Count == 0 || Rows.All(r => r.Phase == 8 || r.Phase == 9);
      if (done && request == null) {
        if (!completed.HasValue) completed = now();
        // Example: done first seen at 1.0 s; an update at 1.4 s waits, one at 1.6 s hides the
        // window and clears the rows.
        if ((now() - completed.Value).TotalMilliseconds >= 500) { Window.Hide(); Rows.Clear(); completed = null; }
      } else completed = null;
    }
    internal void Stop() { stopping = true; Window.Close(); }
  }
  internal sealed class FeedbackWindow {
    internal readonly Window Window = Views.Load("Feedback");
    private bool stopping;

    internal FeedbackWindow() {
      // Closing only hides the window until Stop sets stopping.
      Window.Closing += (s, e) => { if (!stopping) { e.Cancel = true; Window.Hide(); } };
      Views.Find<Button>(Window, "Send").Click += (s, e) => {
        var body = Views.Find<TextBox>(Window, "Body");
        string reply;
        // The engine's reply is shown either way; the text is cleared only after a success.
        if (Native.Feedback(body.Text, out reply)) body.Clear();
        Views.Find<TextBlock>(Window, "Reply").Text = reply;
      };
    }

    internal void Show(Window owner) {
      // Owned by the main window only while it is visible; otherwise the owner is cleared.
      Window.Owner = owner.IsVisible ? owner : null;
      Window.Show();
      Window.Activate();
    }
    internal void Stop() { stopping = true; Window.Close(); }
  }
}
