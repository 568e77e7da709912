/*
 * Drives a four-step wizard window: terms, code entry, a running scan with a progress bar, and a
 * result screen. Entering a valid code starts a session with the remote API, runs the scanner on a
 * background thread and then submits its report, with retries. A two-second timer shows whether
 * the app has administrator rights and whether the target game process is open, until a scan
 * begins. The flags _formatting and _scanning hold state across event handlers, and _code, _token
 * and _result carry the session from the start handler to the report sender and the retry button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PcChecker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks up a brush by resource key, so colours come from the window's XAML resources.
        /// </summary>
        private Brush B(string key) => (Brush)FindResource(key);

        private const string ApiBase = "https://scan-service.example";
        private readonly ApiClient _api = new(ApiBase);
        private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        private UIElement[] _panels = Array.Empty<UIElement>();
        private bool _formatting;
        private bool _scanning;

        private string _code = "";
        private string _token = "";
        private ScanResult? _result;

        public MainWindow()
        {
            InitializeComponent();

            // Re-clips the content to a rounded rectangle with 23-pixel corners on each resize, so
            // the corners stay rounded as the size changes.
            RoundedContent.SizeChanged += (_, e) =>
                RoundedContent.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 23, 23);

            TosText.Text = Tos.Text;

            // Must be filled before the first ShowPanel call, because ShowPanel only walks this
            // array.
            _panels = new UIElement[] { TosPanel, CodePanel, ScanPanel, DonePanel };
            ShowPanel(TosPanel);
            // Deferred to Loaded so that ActualWidth and ActualHeight have been measured.
            Loaded += (_, _) => SpawnParticles();
            _statusTimer.Tick += (_, _) => RefreshStatus();
            _statusTimer.Start();
            RefreshStatus();
        }

        private void ShowPanel(UIElement panel)
        {
            // Uses reference equality, so exactly the passed panel is shown and every other listed
            // panel collapses.
            foreach (var p in _panels) p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SpawnParticles()
        {
            var rnd = new Random();
            // Falls back to at least 800 by 560 if layout reports a smaller area.
            double w = Math.Max(RoundedContent.ActualWidth, 800), h = Math.Max(RoundedContent.ActualHeight, 560);
            for (int i = 0; i < 18; i++)
            {
                double size = rnd.Next(2, 6);
                // Sizes run from 2 to 5 because the upper bound of Next is exclusive; indexes 0,
                // 4, 8, 12 and 16 give five accent-coloured dots out of 18, and opacity lands
                // between 0.15 and 0.5.
                var dot = new Ellipse { Width = size, Height = size,
                    Fill = i % 4 == 0 ? B("AccentSoft") : Brushes.White,
                    Opacity = 0.15 + rnd.NextDouble() * 0.35 };
                Canvas.SetLeft(dot, rnd.NextDouble() * w);
                Canvas.SetTop(dot, rnd.NextDouble() * h);
                var t = new TranslateTransform();
                dot.RenderTransform = t;
                Particles.Children.Add(dot);
                // Each dot drifts up to about 50 pixels on each axis over 5 to 9 seconds, then
                // reverses, forever.
                t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, rnd.Next(-50, 50), TimeSpan.FromSeconds(5 + rnd.NextDouble() * 4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, rnd.Next(-50, 50), TimeSpan.FromSeconds(5 + rnd.NextDouble() * 4)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            }
        }

        private static bool GameRunning()
        {
            bool running = false;
            // The loop keeps going after a match instead of breaking, so every Process object
            // returned is still disposed.
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                    if (p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)) running = true;
            }
            return running;
        }

        private void RefreshStatus()
        {
            // Called once at startup and then every two seconds by the timer.
            bool admin = EnvironmentProbe.IsAdministrator();
            bool game = GameRunning();

            AdminDot.Fill = admin ? B("Accent") : B("Bad");
            AdminText.Text = admin ? "Running as administrator" : "Not running as administrator";
            GameDot.Fill = game ? B("Accent") : B("Warn");
            GameText.Text = game ? "FiveM is running" : "FiveM is not running (start it for a complete scan)";
        }

        private void SetProgress(int percent, string stage)
        {
            percent = Math.Clamp(percent, 0, 100);
            PercentText.Text = $"{percent}%";
            StageText.Text = stage;
            var container = BarFill.Parent as FrameworkElement;
            // The target width is a share of the parent's width, for example a 400-pixel track at
            // 35% gives 140; the animation has no From value, so it eases from the current width.
            double target = (container?.ActualWidth ?? 0) * percent / 100.0;
            var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(350)) { EasingFunction = new QuadraticEase() };
            BarFill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        private void Tos_Changed(object sender, RoutedEventArgs e)
        {
            TosContinue.IsEnabled = TosCheck.IsChecked == true;
        }

        private void TosContinue_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(CodePanel);
            CodeBox.Focus();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(TosPanel);
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting CodeBox.Text below raises this event again, and this flag makes that nested
            // call return at once.
            if (_formatting) return;
            _formatting = true;

            // Keeps only letters and digits, uppercased, up to 8 of them; for example "ab1-2cd3x9"
            // becomes "AB12CD3X" and then "AB12-CD3X".
            var clean = new string(CodeBox.Text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(8).ToArray());
            var formatted = clean.Length <= 4 ? clean : clean[..4] + "-" + clean[4..];
            if (formatted != CodeBox.Text)
            {
                CodeBox.Text = formatted;
                // Rewriting the text resets the caret, so it is moved to the end for continued
                // typing.
                CodeBox.CaretIndex = formatted.Length;
            }
            CodeError.Text = "";
            _formatting = false;
        }

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Checking IsEnabled stops Enter from starting a second session while one is already
            // connecting.
            if (e.Key == Key.Enter && StartBtn.IsEnabled) Start_Click(sender, e);
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (!EnvironmentProbe.IsAdministrator())
            {
                CodeError.Text = "Verity needs administrator rights. Close it, then right-click the exe → Run as administrator.";
                return;
            }

            // Removes the display hyphen, so a formatted "AB12-CD3X" is checked and sent as
            // "AB12CD3X".
            string code = CodeBox.Text.Trim().ToUpperInvariant().Replace("-", "");
            if (code.Length != 8) { CodeError.Text = "The code is 8 characters long."; return; }
            CodeError.Text = "";
            StartBtn.IsEnabled = false;
            StartBtn.Content = "Connecting...";

            var (info, error) = await _api.StartAsync(code, Environment.MachineName);
            if (info == null)
            {
                // On failure the button is restored so the user can correct the code and try
                // again.
                CodeError.Text = error ?? "Unknown error.";
                StartBtn.IsEnabled = true;
                StartBtn.Content = "Start scan";
                return;
            }

            // Stored in fields so that SendAsync, and a later Retry click, can report without this
            // method's locals.
            _code = code;
            _token = info.SessionToken;

            // start scan
            _statusTimer.Stop();
            _scanning = true;
            ShowPanel(ScanPanel);
            var spin = (Storyboard)FindResource("Spin");
            spin.Begin(this, true);
            SetProgress(0, "Preparing...");

            bool deep = string.Equals(info.Mode, "deep", StringComparison.OrdinalIgnoreCase);
            // Progress is created on the UI thread, so reports from the background scan run
            // SetProgress back on that thread.
            var progress = new Progress<ScanProgress>(p => SetProgress(p.Percent, p.Stage));
            var scanner = new Scanner(info.Blocklist, deep, info.ClockOffsetSec);
            // The scanner runs on the thread pool so the window stays responsive and the spinner
            // keeps moving.
            _result = await Task.Run(() => scanner.Run(progress));

            SetProgress(100, "Submitting report...");
            bool sent = await SendAsync();

            spin.Stop(this);
            _scanning = false;
            ShowDone(sent);
        }

        private async Task<bool> SendAsync()
        {
            if (_result == null) return false;
            // A few retries in case the network hiccups at the end of the scan.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (await _api.ReportAsync(_code, _token, _result)) return true;
                // Waits 2, 5 and then 8 seconds after failed attempts 0, 1 and 2, so up to three
                // report calls are made.
                await Task.Delay(TimeSpan.FromSeconds(2 + attempt * 3));
            }
            return false;
        }

        private void ShowDone(bool sent)
        {
            ShowPanel(DonePanel);
            Brush b = sent ? B("Accent") : B("Bad");
            DoneHalo.Fill = b;
            DoneDisc.Fill = b;
            DoneIcon.Data = Geometry.Parse(sent ? "M 34,49 L 43,58 L 63,38" : "M 38,38 L 58,58 M 58,38 L 38,58");
            DoneTitle.Text = sent ? "Scan complete" : "Report not sent";
            DoneSub.Text = sent
                ? "The scan finished and your report was submitted. You can close Verity now."
                : "The scan finished, but the report could not be submitted. Check your connection and retry.";
            // Retry is only offered when submission failed.
            RetryBtn.Visibility = sent ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            RetryBtn.IsEnabled = false;
            RetryBtn.Content = "Sending...";
            bool sent = await SendAsync();
            RetryBtn.IsEnabled = true;
            RetryBtn.Content = "Retry";
            // Reuses the stored _code, _token and _result from the finished scan, so no rescan is
            // done.
            ShowDone(sent);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only while a scan is in progress; otherwise the window closes
            // at once.
            if (_scanning)
            {
                var res = MessageBox.Show("A scan is in progress. Closing now cancels it and nothing will be submitted. Close anyway?",
                    "Verity", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res != MessageBoxResult.Yes) return;
            }
            Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left mouse button held down, so it is only called when the button
            // is pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
