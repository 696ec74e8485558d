/*
 * Starts the application: it installs the shared look, then picks self-test, preview or normal
 * mode from the command-line flags. In normal mode it first checks that the native library loads.
 * It then runs the engine on its own foreground thread while the Shell drives the window on the UI
 * thread. When the engine returns, its result is marshalled back through the dispatcher to stop
 * the shell and end the process with that code. The file also holds small command and
 * change-notification helpers, plus the plain classes the engine's JSON snapshot deserializes
 * into.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace PelroVel.Wpf {
static class Program {
    [STAThread] public static int Main(string[] args) {
        // Closing the last window does not end the process. It ends when Shutdown is called, as
        // the engine's completion callback does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // These application-wide brushes, converter and control styles are merged into every
        // window that Views.Load creates, so views can refer to keys such as Surface, Card, Line,
        // Muted and BoolVisibility.
        app.Resources = (ResourceDictionary)XamlReader.Parse(
            "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n"
            + "<SolidColorBrush x:Key='Surface' Color='#121419'/><SolidColorBrush x:Key='Card' Color='#202329'/><SolidColorBrush x:Key='Line' Color='#353943'/><SolidColorBrush x:Key='Muted' Color='#A7AFBC'/>\n"
            + "<BooleanToVisibilityConverter x:Key='BoolVisibility'/>\n"
            + "<Style TargetType='Window'><Setter Property='Background' Value='{StaticResource Surface}'/><Setter Property='Foreground' Value='#F4F5F7'/><Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='13'/><Setter Property='UseLayoutRounding' Value='True'/></Style>\n"
            + "<Style TargetType='TextBlock'><Setter Property='TextWrapping' Value='Wrap'/></Style>\n"
            + "<Style TargetType='Button'><Setter Property='Padding' Value='16,9'/><Setter Property='MinHeight' Value='34'/><Setter Property='Foreground' Value='#F4F5F7'/><Setter Property='Background' Value='#2C313A'/><Setter Property='BorderBrush' Value='#424958'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='Frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='7' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='Background' Value='#3B4350'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#9CBFFF'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='Frame' Property='Background' Value='#47566D'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.4'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\n"
            + "<Style TargetType='CheckBox'><Setter Property='Foreground' Value='#F4F5F7'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='Margin' Value='0,8,0,8'/></Style>\n"
            + "<Style TargetType='TextBox'><Setter Property='Background' Value='#191C22'/><Setter Property='Foreground' Value='#F4F5F7'/><Setter Property='BorderBrush' Value='#424958'/><Setter Property='CaretBrush' Value='White'/><Setter Property='Padding' Value='10'/><Setter Property='FontSize' Value='13'/></Style>\n"
            + "</ResourceDictionary>");
        bool selfTest = Array.IndexOf(args, "--wpf-self-test") >= 0;
        // The self-test flag also turns preview on, so the self-test never reaches the engine
        // through Send or Feedback.
        Native.Preview = selfTest || Array.IndexOf(args, "--preview") >= 0;
        if (selfTest) return SelfTest.Run();
        var shell = new Shell();
        app.MainWindow = shell.Window;
        // Preview feeds the shell sample data and starts no engine thread.
        if (Native.Preview) { shell.Update(SelfTest.Sample()); shell.Show(); }
        else {
            // A zero-capacity snapshot call serves only to load the native library early. If
            // loading fails, a message is shown and the process exits with 1 before any engine
            // thread exists.
            try { Native.PelroVelSnapshot(null, 0); }
            catch (Exception error) { MessageBox.Show("The native components could not be loaded. Keep PelroVelNative.dll and WinSparkle.dll beside this application.\n\n"+error.Message, "Unable to start PelroVel Clipboard"); shell.Stop(); return 1; }
            ThreadStart engineStart = delegate {
                // Stays 1 if PelroVelRun throws, so a crash is also reported below as a failed
                // start, after the exception's own message box.
                int result = 1;
                try { result = Native.PelroVelRun(); }
                catch (Exception error) { app.Dispatcher.BeginInvoke(new Action(delegate { MessageBox.Show(error.Message, "Unable to start PelroVel Clipboard"); })); }
                // Runs on the UI thread. Shell.Stop and Shutdown must not be called from the
                // engine thread.
                app.Dispatcher.BeginInvoke(new Action(delegate { if (result != 0) MessageBox.Show("PelroVel Clipboard could not start its services. Please check the application log.", "Unable to start PelroVel Clipboard"); shell.Stop(); app.Shutdown(result); }));
            };
            // A foreground thread keeps the process alive until the engine returns, even if the UI
            // loop ends first.
            var engine = new Thread(engineStart) { IsBackground = false };
            engine.SetApartmentState(ApartmentState.STA); engine.Start();
            shell.Start();
        }
        // Asks the engine to quit when Windows ends the session. In preview this goes only to the
        // test hook.
        app.SessionEnding += delegate { Native.Send("quit"); };
        // UI exceptions are reported to the engine as "uiError" with the exception's type name and
        // message. They are then marked handled so the interface keeps running after the notice.
        app.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e) {
            Native.Send("uiError", "", e.Exception.GetType().Name + ": " + e.Exception.Message);
            e.Handled=true; MessageBox.Show("The interface could not complete this action. Please try again.", "PelroVel Clipboard");
        };
        return app.Run();
    }
}

public class ActionCommand : ICommand {
    readonly Action action;
    public ActionCommand(Action execute) { action = execute; }
    public bool CanExecute(object parameter) { return true; }
    public void Execute(object parameter) { action(); }
    #pragma warning disable 67
    public event EventHandler CanExecuteChanged;
    #pragma warning restore 67
}
public class Observable : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// A null property name tells WPF bindings that every property of the object may have changed.
    /// </summary>
    protected void Changed() { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(null)); }
}
public class DeviceRow : Observable {
    /// <summary>
    /// These auto-properties raise no notifications. Callers set the values they need and then call
    /// Refresh so bindings reread all of them at once.
    /// </summary>
    public string Id { get; set; } public string Name { get; set; } public string Status { get; set; } public string Glyph { get; set; }
    public string ActionLabel { get; set; } public bool CanConnect { get; set; } public bool Paired { get; set; } public string Session { get; set; } public bool Connected { get; set; }
    public ICommand ConnectCommand { get; set; } public ICommand ForgetCommand { get; set; } public void Refresh() { Changed(); }
}
public class TransferRow : Observable {
    public string Id { get; set; } public string Name { get; set; } public string Peer { get; set; } public string Detail { get; set; } public string PhaseText { get; set; } public string Amount { get; set; }
    public double Percent { get; set; } public bool Indeterminate { get; set; } public bool CanCancel { get; set; } public bool Active { get; set; }
    public int Phase { get; set; } public string CancelLabel { get; set; } public ICommand CancelCommand { get; set; } public void Refresh() { Changed(); }
}
/// <summary>
/// The lower-case property names are the keys of the engine's JSON snapshot, which Native.Read
/// deserializes into these classes.
/// </summary>
public class Envelope { public State state { get; set; } public Pairing pairing { get; set; } }
public class State { public string version { get; set; } public long show { get; set; } public long feedback { get; set; } public int status { get; set; } public bool startup { get; set; } public bool startupAvailable { get; set; } public bool notifications { get; set; } public string message { get; set; } public long messageSerial { get; set; } public Device[] devices { get; set; } public Paired[] paired { get; set; } public Transfer[] transfers { get; set; } public Conflict conflict { get; set; } }
public class Device { public string id { get; set; } public string name { get; set; } public bool connected { get; set; } public bool reachable { get; set; } public string session { get; set; } public uint os { get; set; } }
public class Paired { public string id { get; set; } public string name { get; set; } }
public class Transfer { public string id { get; set; } public string name { get; set; } public string peer { get; set; } public string detail { get; set; } public string phaseText { get; set; } public string amount { get; set; } public int phase { get; set; } public double percent { get; set; } public bool known { get; set; } public bool active { get; set; } public bool canCancel { get; set; } }
public class Conflict { public string id { get; set; } public string transferId { get; set; } public string destination { get; set; } public bool canReplace { get; set; } }
public class Pairing { public string id { get; set; } public string peer { get; set; } public string code { get; set; } public bool changed { get; set; } }
}
