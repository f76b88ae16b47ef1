/*
 * Window that shows this machine's license or trial state and lets the user activate with a key,
 * deactivate, open the purchase page or close. On load it forces a fresh status fetch, and
 * UpdateBadge then paints one of three states from LicenseManager's shared static status: trial
 * while days remain, licensed when the allowed status reports no days, or expired when the status
 * does not allow use. Activation and deactivation run the blocking LicenseManager calls on a
 * thread-pool task and pass the result back through the captured dispatcher, where UpdateBadge
 * repaints from the refreshed status.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;

namespace JalvaNor
{
    public partial class ActivationDialog : Window
    {
        public ActivationDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var id = MachineIdentity.MachineId;
            // Ids longer than 24 characters are cut to their first 24 plus an ellipsis; a
            // 36-character id shows 24 characters and "…", while a 20-character id shows in full.
            RunMid.Text = id.Length > 24 ? id[..24] + "…" : id;
            // The LicenseManager getters fetch only when no status is held, so this call forces a
            // new server check (or cache fallback) instead of reusing a status loaded earlier in
            // the process.
            LicenseManager.RefreshStatus();
            UpdateBadge();
        }

        // ─────────── Badge & UI state ───────────

        private void UpdateBadge()
        {
            // Resets every control to its default before branching, so it can be rerun after
            // activation or deactivation without leaving state from a previous paint; this read
            // also triggers a fetch if no status is held yet.
            int days = LicenseManager.DaysLeftInTrial();

            // Default state
            BtnActivate.IsEnabled   = true;
            TxtKey.IsEnabled        = true;
            BtnBuy.Visibility       = Visibility.Visible;
            BtnDeactivate.Visibility = Visibility.Collapsed;
            LblExpiry.Visibility    = Visibility.Collapsed;

            if (LicenseManager.EstaActivado())
            {
                string exp = null;
                // The trial layout is chosen whenever days remain, so the licensed layout appears
                // only when the allowed status reports zero or fewer days.
                if (days > 0)
                {
                    // Trial
                    var expiryIso = LicenseManager.LicenseExpiresAt();
                    if (expiryIso != null)
                    {
                        exp = DateTime.Parse(expiryIso).ToString("MMM d, yyyy");
                    }
                    else
                    {
                        // Without a server expiry the date is estimated as today plus the days
                        // left; 12 days left shows the date twelve days from now.
                        exp = DateTime.Now.AddDays(days).ToString("MMM d, yyyy");
                    }

                    LblExpiry.Text       = "Trial expires: " + exp;
                    LblExpiry.Visibility = Visibility.Visible;

                    LblSubtitle.Text   = "Your free trial is running. Activate to unlock permanently.";
                    // Five days or fewer switches to the warning icon and to the other background
                    // colour below; 6 days keeps the hourglass.
                    LblBadgeIcon.Text  = days <= 5 ? "⚠️" : "⏳";
                    LblBadgeTitle.Text = $"Trial — {days} day{(days == 1 ? "" : "s")} remaining";
                    LblBadgeDetail.Text = "Expires " + exp + ". All tools available.";
                    BadgePanel.Background = new SolidColorBrush(
                        days <= 5
                            ? Color.FromRgb(68, 32, 6)
                            : Color.FromRgb(15, 36, 62));
                }
                else
                {
                    // Licensed
                    var expiryIso = LicenseManager.LicenseExpiresAt();
                    // The detail falls back to the status text unless both an expiry and remaining
                    // days are known.
                    string detail = expiryIso != null && days > 0
                        ? $"Expires {DateTime.Parse(expiryIso):MMM d, yyyy} — {days} day{(days == 1 ? "" : "s")} remaining."
                        : LicenseManager.StatusText();

                    if (expiryIso != null)
                    {
                        LblExpiry.Text =
                            $"License expires: {DateTime.Parse(expiryIso):MMM d, yyyy}";
                        LblExpiry.Visibility = Visibility.Visible;
                    }

                    LblSubtitle.Text    = "Your license is active. Thank you for supporting WeldeLix!";
                    LblBadgeIcon.Text   = "✅";
                    LblBadgeTitle.Text  = "Licensed — Full Access";
                    LblBadgeDetail.Text = detail;
                    BadgePanel.Background = new SolidColorBrush(Color.FromRgb(5, 46, 22));

                    // Disable activate UI — already licensed
                    BtnActivate.IsEnabled    = false;
                    TxtKey.IsEnabled         = false;
                    BtnBuy.Visibility        = Visibility.Collapsed;
                    BtnDeactivate.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Expired
                LblSubtitle.Text      = "Your trial has ended. Enter your license key to continue.";
                LblBadgeIcon.Text     = "🔒";
                LblBadgeTitle.Text    = "Trial expired";
                LblBadgeDetail.Text   = "Purchase a license at tools.example/license";
                BadgePanel.Background = new SolidColorBrush(Color.FromRgb(59, 10, 10));
            }
        }

        // ─────────── Handlers ───────────

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Keys are trimmed and upper-cased so surrounding spaces and letter case do not
            // matter; a null text value becomes empty and is rejected below.
            string key = TxtKey.Text?.Trim().ToUpperInvariant() ?? "";
            if (string.IsNullOrEmpty(key))
            {
                SetStatus("⚠️ Please enter your license key.", Colors.Orange);
                return;
            }

            // Disabling the button prevents a second request while the first is in flight; only
            // the failure path turns it back on.
            BtnActivate.IsEnabled = false;
            BtnActivate.Content   = "Checking…";
            SetStatus("Contacting license server…", Colors.LightBlue);

            // Captured because the task body runs on a pool thread and cannot touch controls
            // directly.
            var dispatcher = Dispatcher;
            Task.Run(() =>
            {
                // Activar blocks this pool thread on the network call and, on success, refreshes
                // the static status, so UpdateBadge below sees the licensed state.
                var (ok, message) = LicenseManager.Activar(key);
                dispatcher.Invoke(() =>
                {
                    BtnActivate.Content = "✓  Activate";
                    if (ok)
                    {
                        SetStatus("✅ License activated! Thank you.", Colors.LightGreen);
                        UpdateBadge();
                        // On success the window closes two seconds later so the confirmation stays
                        // readable; the DispatcherTimer ticks on the UI thread and stops itself,
                        // so Close runs once.
                        var timer = new System.Windows.Threading.DispatcherTimer
                            { Interval = TimeSpan.FromSeconds(2) };
                        timer.Tick += (_, __) => { timer.Stop(); Close(); };
                        timer.Start();
                    }
                    else
                    {
                        BtnActivate.IsEnabled = true;
                        SetStatus("❌ " + message, Colors.Tomato);
                    }
                });
            });
        }

        private void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Deactivate the license on this machine?\n\n" +
                "You will be able to activate it on another machine afterwards.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            BtnDeactivate.IsEnabled = false;
            BtnDeactivate.Content   = "Deactivating…";
            SetStatus("Contacting license server…", Colors.LightBlue);

            var dispatcher = Dispatcher;
            Task.Run(() =>
            {
                // On success Desactivar also deletes the local cache and fetches again, so the
                // repaint cannot come from the old licensed state.
                var (ok, message) = LicenseManager.Desactivar();
                dispatcher.Invoke(() =>
                {
                    BtnDeactivate.Content   = "⏏  Deactivate";
                    BtnDeactivate.IsEnabled = true;
                    if (ok)
                    {
                        SetStatus("✅ License deactivated.", Colors.LightGreen);
                        UpdateBadge();
                    }
                    else
                    {
                        SetStatus("❌ " + message, Colors.Tomato);
                    }
                });
            });
        }

        private void BtnBuy_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser
            // instead of trying to start it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = "https://tools.example/arcprotools/",
                    UseShellExecute = true,
                });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void SetStatus(string text, Color color)
        {
            LblStatus.Text       = text;
            LblStatus.Foreground = new SolidColorBrush(color);
        }
    }
}
