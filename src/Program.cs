/*
 * Keeps a single UI instance per user account. Main tries to take a named mutex; a later launch
 * instead sends "show" or "open <full path>" over a named pipe and exits. The first instance
 * starts a background pipe listener, then runs MainForm on the STA thread, and the listener hands
 * each received line to the form on its UI thread.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace MailVet;

internal static class Program
{
    internal const string Name = "MailVet", TestSuffix = "";
    internal static readonly string Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// On Windows this is the account SID, otherwise the user name; both the mutex and the pipe
    /// name include it so different accounts never see each other's instance.
    /// </summary>
    private static readonly string Me = Environment.OSVersion.Platform == PlatformID.Win32NT
        ? WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName : Environment.UserName;
    private static readonly string PipeName = "MailVet-ui-" + Me;

    [STAThread]
    private static int Main(string[] args)
    {
        // Every inherited variable starting with WEBVIEW2_ is cleared from this process before any
        // form exists; processes it starts later inherit the cleared environment.
        foreach (System.Collections.DictionaryEntry kv in Environment.GetEnvironmentVariables())
            if (kv.Key is string k && k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase))
                Environment.SetEnvironmentVariable(k, null);

        // An existing file passed in opens; otherwise a running instance just raises its window.
        var open = args.FirstOrDefault(static a => !a.StartsWith('-') && File.Exists(a));

        // "Local\" places the mutex in the current session's namespace.
        var guard = new Mutex(true, "Local\\" + Name + "-" + Me, out var first);
        try
        {
            // The path is made absolute here because the first instance may have a different
            // working directory.
            if (!first) { Hand(open is null ? "show" : "open " + Path.GetFullPath(open)); return 0; }

            ApplicationConfiguration.Initialize();
            var form = new MainForm(open);
            // Lines arriving before the form's handle exists are dropped.
            Listen(msg => { if (form.IsHandleCreated) form.BeginInvoke(() => form.FromOtherInstance(msg)); });
            Application.Run(form);
            return 0;
        }
        finally { guard?.Dispose(); }
    }

    private static void Hand(string msg)
    {
        try
        {
            using var p = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // If nothing listens within 1.5 s the message is silently lost and this launch still
            // exits with 0.
            p.Connect(1500);
            using var w = new StreamWriter(p) { AutoFlush = true }; w.WriteLine(msg);
        }
        catch { }
    }

    private static void Listen(Action<string> got)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // One connection at a time, one line each; blank lines and lines of 1000
                    // characters or more are ignored, and after any error the loop waits 0.5 s and
                    // builds a new pipe.
                    using var p = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    p.WaitForConnection();
                    using var r = new StreamReader(p);
                    if (r.ReadLine() is { } line && !string.IsNullOrWhiteSpace(line) && line.Length < 1000) got(line.Trim());
                }
                catch { Thread.Sleep(500); }
            }
        })
        { IsBackground = true, Name = "single-instance" }.Start();
    }

}

/// <summary>What the newer WinForms project template generates for Program; written by hand for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class PipeOptionsCompat
{
    // net48 lacks CurrentUserOnly and its pipe constructors refuse unknown flags; the pipe's name already carries the user.
    extension(PipeOptions)
    {
        // Where PipeOptions has no such member, the uses in Hand and Listen bind here and pass no
        // option flag.
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }
}
