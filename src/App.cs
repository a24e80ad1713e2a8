using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DorlaVel.Core;

namespace DorlaVel
{
    public partial class App : System.Windows.Application
    {
        // Single instance; a second copy signals the running one to show itself and exits.
        private static System.Threading.Mutex single;
        private const string ShowEventName = @"Local\DorlaVel.Show";
        public static System.Threading.EventWaitHandle ShowEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Last-chance handler: logs the full exception, shows its message and keeps the launcher running.
            DispatcherUnhandledException += (s, a) =>
            {
                Log.Write("UNHANDLED " + a.Exception);
                MessageBox.Show(a.Exception.Message, "DALTAVEX", MessageBoxButton.OK, MessageBoxImage.Error);
                // Setting Handled keeps the dispatcher running after the error is shown.
                a.Handled = true;
            };

            // --shots with DORLAVEL_DATA set is the window-capture helper. It uses its own mutex name
            // and does not take ownership, so it can run beside another launcher.
            var shotsMode = System.Array.IndexOf(e.Args, "--shots") >= 0 && !string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("DORLAVEL_DATA"));
            // Holding the mutex in a static field keeps it alive for the whole process; the name
            // stays claimed until exit.
            single = new System.Threading.Mutex(initiallyOwned: !shotsMode, shotsMode ? @"Local\DorlaVel.Shots" : @"Local\DorlaVel.Single", out var createdNew);
            // In shots mode createdNew is ignored, so several capture helpers may start together.
            if (!createdNew && !shotsMode)
            {
                try
                {
                    // TryOpenExisting returns false when the first copy has not yet created the
                    // event, so the signal is lost and this copy still exits.
                    if (System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out var evt)) evt.Set();
                }
                catch { }
                Shutdown();
                return;
            }
            // Only the primary instance creates the show event; a later copy opens it by name and
            // sets it, and AutoReset releases one wait per signal.
            if (!shotsMode) ShowEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);

            // The language is resolved before the location check so the refusal message is shown
            // translated.
            Strings.Language = Strings.Resolve(UserSettings.Load().Language);

            if (!IsValidLocation(out var reason))
            {
                MessageBox.Show(reason, "DALTAVEX", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // The path after --shots is optional; a trailing --shots leaves ShotsDirectory
            // unchanged.
            var shotsAt = System.Array.IndexOf(e.Args, "--shots");
            if (shotsAt >= 0 && shotsAt + 1 < e.Args.Length) DorlaVel.MainWindow.ShotsDirectory = e.Args[shotsAt + 1];
            DorlaVel.MainWindow.StartMinimized = System.Array.IndexOf(e.Args, "--minimized") >= 0;

            base.OnStartup(e);
            new MainWindow().Show();
        }

        // The launcher refuses to run when its own folder is a drive root or a well-known folder
        // (Program Files, the Desktop, Documents, Downloads and the rest). Only the folder itself is
        // refused; a subfolder of it is fine.
        private static bool IsValidLocation(out string reason)
        {
            reason = "";
            // The trailing separator is trimmed here and on every candidate, so "C:\" and "C:"
            // compare equal.
            var exe = System.IO.Path.GetFullPath(System.AppContext.BaseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);

            // Every special folder, the user's Downloads folder and every drive root.
            var folders = System.Enum.GetValues(typeof(System.Environment.SpecialFolder)).Cast<System.Environment.SpecialFolder>()
                .Select(f => { try { return System.Environment.GetFolderPath(f); } catch { return ""; } })
                .Where(p => !string.IsNullOrEmpty(p))
                .Append(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"))
                .Concat(System.IO.DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName))
                .Select(p => p.TrimEnd(System.IO.Path.DirectorySeparatorChar));

            foreach (var folder in folders)
            {
                // The comparison ignores case to match Windows paths; a subfolder never matches
                // since only whole strings are compared.
                if (string.Equals(exe, folder, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The message suggests a DALTAVEX subfolder of the refused folder.
                    reason = Strings.T("app.badLocation", System.IO.Path.Combine(folder, "DALTAVEX"));
                    return false;
                }
            }
            return true;
        }
    }

    /// A news post as shown in the list.
    public sealed class NewsVm : INotifyPropertyChanged
    {
        public string Title { get; set; }
        public string Excerpt { get; set; }
        public string Meta { get; set; }
        public string Url { get; set; }
        public string More { get; set; }
        public string ImageUrl { get; set; }

        // Raises a change notification so the card updates when the image is set later.
        private ImageSource image;
        /// <summary>
        /// The setter always raises the event, even when the value is unchanged.
        /// </summary>
        public ImageSource Image { get => image; set { image = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image))); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// A grant shown as a left and a right text.
    public sealed class GrantVm
    {
        public string Left { get; set; }
        public string Right { get; set; }
    }

    /// A download speed option carrying both the value written to settings and the text shown.
    public sealed class SpeedOption
    {
        public int MBps { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// ToString returns Label so a control without a template shows the text.
        /// </summary>
        public override string ToString() => Label;
    }
}
