/*
 * Builds windows from XAML embedded in the assembly and gives each one the application resources,
 * a DWM attribute set once its handle exists, and the embedded icon when present. Find<T> then
 * looks up named elements in a loaded window.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace PelroVel.Wpf {
internal static class Views {
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    internal static Window Load(string name) {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelroVel.Wpf."+name+".xaml"))
        {
            // Resources are named "PelroVel.Wpf.<name>.xaml"; a missing one is an error rather
            // than an empty window.
            if (stream == null) throw new InvalidOperationException("Missing WPF resource: "+name);
            var window = (Window)XamlReader.Load(stream);
            // Merged after loading, so lookups in this window can also reach the styles installed
            // in Program.Main.
            window.Resources.MergedDictionaries.Add(Application.Current.Resources);
            window.SourceInitialized += delegate {
                int enabled=1;
                // Attribute 20 is set once the native handle exists, which is why this waits for
                // SourceInitialized.
                DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref enabled, sizeof(int));
            };
            using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelroVel.Wpf.App.ico"))
            {
                if (icon != null)
                {
                    // OnLoad reads the whole image at once, so the stream can be disposed at the
                    // end of the using block. Freezing makes the frame immutable.
                    var frame = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    window.Icon = frame;
                }
            }
            return window;
        }
    }
    /// <summary>
    /// Returns null when no element has that name, but throws InvalidCastException when the element
    /// is not a T.
    /// </summary>
    internal static T Find<T>(Window window, string name) where T:class { return (T)window.FindName(name); }
}
}
