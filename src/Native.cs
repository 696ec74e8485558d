/*
 * Wraps the native engine's exports and chooses on each call between the engine and, in preview
 * mode, a test hook. Commands and feedback succeed only when the engine returns 1, and Read pulls
 * a JSON snapshot of engine state into an Envelope.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace PelroVel.Wpf {
internal static class Native {
    /// <summary>
    /// Checked on every Send and Feedback call, so it must be set before the first one. Read does
    /// not check it.
    /// </summary>
    internal static bool Preview;
    internal static Action<string, string, string> TestCommand;
    [DllImport("PelroVelNative.dll", CallingConvention=CallingConvention.StdCall)]
    internal static extern int PelroVelRun();
    [DllImport("PelroVelNative.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
    internal static extern int PelroVelSnapshot(StringBuilder text, int capacity);
    [DllImport("PelroVelNative.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
    internal static extern int PelroVelCommand(string verb, string id, string value);
    [DllImport("PelroVelNative.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
    internal static extern int PelroVelFeedback(string body, StringBuilder result, int capacity);

    /// <summary>
    /// Null id or value is passed to the engine as an empty string. In preview the call reports
    /// success even when no hook is set.
    /// </summary>
    internal static bool Send(string verb, string id="", string value="") {
        if (Preview) { if (TestCommand != null) TestCommand(verb, id, value); return true; }
        return PelroVelCommand(verb, id ?? "", value ?? "") == 1;
    }
    /// <summary>
    /// Carried like Send: in preview the text goes to the test hook as a feedback command and
    /// succeeds; otherwise only an engine return of exactly 1 counts. reply is the engine's answer.
    /// </summary>
    internal static bool Feedback(string body, out string reply) {
        if (Preview) { if (TestCommand != null) TestCommand("feedback", "", body); reply = "Preview: nothing was sent."; return true; }
        var result = new StringBuilder(4096);
        bool sent = PelroVelFeedback(body ?? "", result, result.Capacity) == 1;
        reply = result.ToString();
        return sent;
    }
    internal static Envelope Read() {
        var text = new StringBuilder(64*1024);
        int needed = PelroVelSnapshot(text, text.Capacity);
        // The first call reports the length it needs. If that is over 65,536 but no more than
        // 2,000,001, the buffer is regrown once to exactly that size and filled again. For
        // example, a need of 100,000 gets a 100,000 buffer. If the need grows between the calls,
        // the check below returns null.
        if (needed > text.Capacity && needed <= 2000001) { text = new StringBuilder(needed); needed = PelroVelSnapshot(text, text.Capacity); }
        if (needed <= 0 || needed > text.Capacity) return null;
        var parser = new JavaScriptSerializer { MaxJsonLength = 2000000 };
        return parser.Deserialize<Envelope>(text.ToString());
    }
}
}
