/*
 * Holds the audio settings window: it reads two on/off flags from a per-user registry key into the
 * toggles on load and writes them back on Save. It also offers optional downloads of a sound pack
 * and a music pack, whose URLs come from Config. The open and close are animated, and every close
 * path goes through FadeOutThenClose, so the window closes only after its fade ends. A pack
 * download goes from WebClient to a temporary zip, then is extracted on a background task into a
 * Data subfolder under ClientRoot(). Each pack passes in its own button, label and effect
 * controls, so one routine serves both.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Launcher
{
    public partial class AudioSettings : Window
    {
        // Solid ease-out (fast start, smooth end) / ease-in (slow start, accelerate out),
        // shared so only one curve instance is ever allocated.
        private static readonly IEasingFunction OpenEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        private static readonly IEasingFunction CloseEase = new CubicEase { EasingMode = EasingMode.EaseIn };
        /// <summary>
        /// Used only by AnimateProgressWidth for the progress bar's width steps; the curve matches
        /// OpenEase but is a separate instance.
        /// </summary>
        private static readonly IEasingFunction ProgressEase = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// Relative to ClientRoot(). Path.GetFileName of these gives "Sound" or "Music", which the
        /// extraction step matches against the archive's top folder.
        /// </summary>
        private const string SoundFolder = "Data\\Sound";
        private const string MusicFolder = "Data\\Music";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER. Both LoadToggles and SaveToggles open it with
        /// CreateSubKey, so it is created if it is absent.
        /// </summary>
        private const string RegistryPath = "Software\\Galrarex\\Client\\Config";
        /// <summary>
        /// True only between a left-button preview press and the next release. DragMove requires
        /// the left button to be down, so a right or middle press must not start a drag.
        /// </summary>
        private bool _isPressed;

        public AudioSettings()
        {
            InitializeComponent();
            this.MouseDown += Window_MouseDown;
            this.PreviewMouseDown += Window_PreviewMouseDown;
            this.PreviewMouseUp += Window_PreviewMouseUp;
            // Starts fully transparent so the first rendered frame isn't shown at full opacity
            // before the open animation begins.
            this.Opacity = 0;
            this.Loaded += (s, e) => PlayOpenAnimation();
        }

        // ─────────────────────────────────────────────────────────────
        // Animated open/close — CubicEase fade plus ScaleTransform on the root grid.
        // ─────────────────────────────────────────────────────────────
        private void PlayOpenAnimation()
        {
            // One animation object drives both ScaleX and ScaleY, so the grid grows evenly from
            // 92% to 100% while the window fades in over the same 280 ms.
            var duration = new Duration(TimeSpan.FromMilliseconds(280));
            var fade = new DoubleAnimation(0.0, 1.0, duration) { EasingFunction = OpenEase };
            BeginAnimation(OpacityProperty, fade);

            var scale = new DoubleAnimation(0.92, 1.0, duration) { EasingFunction = OpenEase };
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The tunnelling preview event reaches the window before any child control does, so
            // the flag is set for every press; a non-left press sets it false.
            _isPressed = e.ChangedButton == MouseButton.Left;
        }

        private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Cleared on any release, so a later MouseDown without a fresh left press cannot drag.
            _isPressed = false;
        }

        private void Window_MouseDown(object sender, MouseEventArgs e)
        {
            // This plain handler does not run when a child control has already marked the bubbling
            // event handled. Drags therefore start only from areas that leave the press unhandled.
            if (_isPressed) { DragMove(); }
        }

        private void CloseBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FadeOutThenClose();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            FadeOutThenClose();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The registry write happens before the fade. If it fails, a message is shown, but the
            // window still closes.
            SaveToggles();
            FadeOutThenClose();
        }

        private void FadeOutThenClose()
        {
            // Both animations start from the current Opacity and ScaleX, so closing during the
            // open animation continues without a jump.
            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            var fade = new DoubleAnimation(this.Opacity, 0.0, duration) { EasingFunction = CloseEase };
            // Close runs only when the 180 ms fade completes, so the window stays up until then
            // while the scale shrinks to 94%.
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);

            var scale = new DoubleAnimation(RootScale.ScaleX, 0.94, duration) { EasingFunction = CloseEase };
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadToggles();
            // Toggles are restored first; the pack buttons then read Config and inspect the disk.
            InitializePackButtons();
        }

        // The CheckBox control template itself applies EffectsToggle.IsChecked to
        // off.png/on.png — so this only has to persist the state, never swap art.
        private void LoadToggles()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // A missing value defaults to 1, so a fresh profile shows both toggles on. Any
                    // stored number other than 1, such as 0 or 2, reads as off, and an
                    // unconvertible value lands in the catch.
                    EffectsToggle.IsChecked = Convert.ToInt32(key.GetValue("SoundOnOFF", 1)) == 1;
                    MusicToggle.IsChecked = Convert.ToInt32(key.GetValue("MusicOnOFF", 1)) == 1;
                }
            }
            catch { /* Keep the toggles as they are. */ }
        }

        private void SaveToggles()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // IsChecked is nullable: only true writes 1, while false and null both write
                    // 0. Values are stored as DWORD, which LoadToggles converts back.
                    key.SetValue("SoundOnOFF", EffectsToggle.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("MusicOnOFF", MusicToggle.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo guardar la configuración de audio:\n\n{ex.Message}",
                    "GALRAREX", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows each independent button (sound pack / music pack) only when its
        /// server has one configured; an already-installed pack leaves its button
        /// disabled with a "downloaded" label.
        /// </summary>
        private void InitializePackButtons()
        {
            // The two blocks are independent; a blank URL leaves that button as the XAML defines
            // it. An installed pack gets a disabled button with no icon or pulse, while a missing
            // pack gets an enabled button with a pulsing call-to-action glow.
            var cfg = Config.GetConfigs();
            if (!string.IsNullOrWhiteSpace(cfg.SoundPackURL))
            {
                SoundPackBtn.Visibility = Visibility.Visible;
                bool installed = PackInstalled(SoundFolder);
                SoundPackLabel.Text = installed ? "Sonido descargado ✓" : "Descargar pack de sonido";
                SoundPackBtn.IsEnabled = !installed;
                SoundDownloadIcon.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
                if (!installed)
                {
                    StartCtaPulse(SoundCtaGlow);
                }
            }
            if (!string.IsNullOrWhiteSpace(cfg.MusicPackURL))
            {
                MusicPackBtn.Visibility = Visibility.Visible;
                bool installed = PackInstalled(MusicFolder);
                MusicPackLabel.Text = installed ? "Música descargada ✓" : "Descargar pack de música";
                MusicPackBtn.IsEnabled = !installed;
                MusicDownloadIcon.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
                if (!installed)
                {
                    StartCtaPulse(MusicCtaGlow);
                }
            }
        }

        // The client binary may sit beside the launcher or one folder above it;
        // the folder that holds the start file is the client root.
        private static string ClientRoot()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A null StartFile falls back to "Main.exe". BaseDirectory is checked first, then the
            // directory returned by Directory.GetParent; if neither holds the file, or an
            // exception occurs, baseDir is returned.
            string startExe = Config.GetConfigs().StartFile ?? "Main.exe";
            try
            {
                if (File.Exists(Path.Combine(baseDir, startExe))) { return baseDir; }
                DirectoryInfo parent = Directory.GetParent(baseDir);
                if (parent != null && File.Exists(Path.Combine(parent.FullName, startExe))) { return parent.FullName; }
            }
            catch { /* Fall back to baseDir if the folder can't be inspected. */ }
            return baseDir;
        }

        private static bool PackInstalled(string subfolder)
        {
            try
            {
                string dir = Path.Combine(ClientRoot(), subfolder);
                // Any file or subfolder counts as installed, while an empty or absent folder does
                // not. An I/O error also reads as not installed, so the button is offered.
                return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any();
            }
            catch { return false; }
        }

        private void SoundPackBtn_Click(object sender, RoutedEventArgs e)
        {
            // The URL is read from Config again at click time rather than kept from
            // InitializePackButtons.
            DownloadAndInstallPack(Config.GetConfigs().SoundPackURL, SoundFolder, "Sonido",
                SoundPackBtn, SoundPackLabel, SoundProgressFill, SoundGlow, SoundDownloadIcon, SoundCtaGlow, SoundShimmerX);
        }

        private void MusicPackBtn_Click(object sender, RoutedEventArgs e)
        {
            DownloadAndInstallPack(Config.GetConfigs().MusicPackURL, MusicFolder, "Música",
                MusicPackBtn, MusicPackLabel, MusicProgressFill, MusicGlow, MusicDownloadIcon, MusicCtaGlow, MusicShimmerX);
        }

        // Make sure TLS 1.2 is allowed for pack downloads.
        private static bool _tlsConfigured;
        private static void EnsureTls()
        {
            if (_tlsConfigured) { return; }
            // The OR adds TLS 1.2 while keeping the protocols already enabled; the static flag
            // limits this to once per process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _tlsConfigured = true;
        }

        /// <summary>
        /// Drives one pack's whole lifecycle. It locks the button, starts the glow and shimmer,
        /// downloads to a unique temp zip and updates the label and fill on progress. On completion
        /// it either restores the retry state or replaces targetDir with the archive's contents.
        /// </summary>
        private void DownloadAndInstallPack(string url, string targetSubfolder, string niceName,
            Button btn, TextBlock label, Border progressFill, DropShadowEffect glow, System.Windows.Shapes.Path downloadIcon, DropShadowEffect ctaGlow, TranslateTransform shimmer)
        {
            // A blank URL returns before any UI change.
            if (string.IsNullOrWhiteSpace(url)) { return; }

            EnsureTls();

            StopCtaPulse(ctaGlow);
            downloadIcon.Visibility = Visibility.Collapsed;

            btn.IsEnabled = false;
            label.Text = $"{niceName}: iniciando...";
            StartGlowPulse(glow);
            StartShimmer(shimmer);
            string targetDir = Path.Combine(ClientRoot(), targetSubfolder); // Data\Sound / Data\Music
            // The GUID in "N" format keeps simultaneous sound and music downloads from sharing a
            // temp file.
            string tempZip = Path.Combine(Path.GetTempPath(), $"galrarex_{niceName}_{Guid.NewGuid():N}.zip");

            var wc = new WebClient();
            wc.Headers.Add("User-Agent", "GalrarexLauncher/1.0");
            // WebClient raises its events on the context that started the download, here the UI
            // thread, so these handlers can touch controls directly.
            wc.DownloadProgressChanged += (s, ev) =>
            {
                double pct = ev.ProgressPercentage;
                // When the server sends no length, TotalBytesToReceive is -1, totalMB is negative
                // and only the received MB is shown. Example: 5,242,880 of 20,971,520 bytes at 25%
                // shows "25% — 5.0 / 20.0 MB".
                double totalMB = ev.TotalBytesToReceive / 1024.0 / 1024.0;
                double recvMB = ev.BytesReceived / 1024.0 / 1024.0;
                label.Text = totalMB > 0
                    ? $"{niceName}: {pct:F0}% — {recvMB:F1} / {totalMB:F1} MB"
                    : $"{niceName}: {recvMB:F1} MB descargados";

                // The fill covers the pack button's slot.
                double barWidth = btn.ActualWidth;
                // Example: at 50% with a 240-pixel button, the fill animates to 120. Each event
                // starts a new animation from the current animated width, so rapid events chase
                // the target smoothly.
                AnimateProgressWidth(progressFill, Math.Max(0.0, barWidth * pct / 100.0));
            };
            wc.DownloadFileCompleted += async (s, ev) =>
            {
                // No further events are needed after completion, so the client is disposed on both
                // the failure and the success path.
                wc.Dispose();

                // Cancellation and error both restore the retry state (enabled button, icon,
                // call-to-action pulse); only an error also shows a message.
                if (ev.Cancelled || ev.Error != null)
                {
                    SafeDelete(tempZip);
                    label.Text = "Error — clic para reintentar";
                    btn.IsEnabled = true;
                    StopGlowPulse(glow);
                    StopShimmer(shimmer);
                    ResetProgress(progressFill);
                    downloadIcon.Visibility = Visibility.Visible;
                    StartCtaPulse(ctaGlow);
                    if (ev.Error != null)
                    {
                        MessageBox.Show($"No se pudo descargar el pack de {niceName}:\n\n{ev.Error.Message}",
                            "GALRAREX", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    return;
                }

                label.Text = $"{niceName}: extrayendo...";
                try
                {
                    // If the archive already starts with a folder named like the target
                    // ("Sound", "Music"), extract one level up so it isn't nested twice.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // The old folder is removed recursively first, so files from a previous
                        // pack never mix with the new one.
                        if (Directory.Exists(targetDir)) { Directory.Delete(targetDir, true); }
                        Directory.CreateDirectory(targetDir);

                        using (var archive = System.IO.Compression.ZipFile.OpenRead(tempZip))
                        {
                            // Only the first non-empty entry is checked. Example: for
                            // "Data\Sound", an entry "sound/a.wav" matches case-insensitively, so
                            // extraction goes into Data and a.wav lands in Data\Sound. An entry
                            // "a.wav" is extracted straight into Data\Sound.
                            var first = archive.Entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.FullName));
                            bool hasTopFolder = first != null &&
                                first.FullName.Replace('\\', '/').StartsWith(Path.GetFileName(targetSubfolder) + "/", StringComparison.OrdinalIgnoreCase);
                            string extractRoot = hasTopFolder ? Path.GetDirectoryName(targetDir) : targetDir;
                            System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, extractRoot);
                        }
                    });

                    // After the await, code resumes on the UI thread. The final state matches what
                    // InitializePackButtons shows for an installed pack: disabled button, hidden
                    // icon and no pulse.
                    SafeDelete(tempZip);
                    label.Text = $"{niceName} descargado ✓";
                    btn.IsEnabled = false;
                    StopGlowPulse(glow);
                    StopShimmer(shimmer);
                    ResetProgress(progressFill);
                }
                catch (Exception ex)
                {
                    // Any exception from the background task, such as an unreadable archive or an
                    // I/O error, is rethrown by the await and handled here.
                    SafeDelete(tempZip);
                    label.Text = "Error al extraer — clic para reintentar";
                    btn.IsEnabled = true;
                    StopGlowPulse(glow);
                    StopShimmer(shimmer);
                    ResetProgress(progressFill);
                    downloadIcon.Visibility = Visibility.Visible;
                    StartCtaPulse(ctaGlow);
                    MessageBox.Show($"No se pudo extraer el pack de {niceName}:\n\n{ex.Message}",
                        "GALRAREX", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            try
            {
                // Errors from building the Uri or starting the download surface here
                // synchronously. The completion handler never runs in that case, so the client is
                // disposed here.
                wc.DownloadFileAsync(new Uri(url), tempZip);
            }
            catch (Exception ex)
            {
                wc.Dispose();
                label.Text = "Error — clic para reintentar";
                btn.IsEnabled = true;
                MessageBox.Show($"URL inválida para el pack de {niceName}:\n\n{ex.Message}", "GALRAREX",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void SafeDelete(string path)
        {
            // A missing file is a no-op, and delete failures are swallowed so cleanup never
            // replaces the reported outcome.
            try { if (File.Exists(path)) { File.Delete(path); } }
            catch { /* nothing further to do if cleanup fails */ }
        }

        /// <summary>
        /// Animated width transition toward a download percentage (CubicEase ease-out).
        /// </summary>
        private static void AnimateProgressWidth(Border fill, double targetWidth)
        {
            // Only To is set, so each step starts from whatever width the previous animation had
            // reached.
            var anim = new DoubleAnimation(targetWidth, new Duration(TimeSpan.FromMilliseconds(220)))
            {
                EasingFunction = ProgressEase
            };
            fill.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        private static void ResetProgress(Border fill)
        {
            // The active animation must be removed first, because it would otherwise override the
            // local Width value of 0.
            fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            fill.Width = 0;
        }

        // ─────────────────────────────────────────────────────────────
        // Button atmosphere — glow pulses and a repeating sweep while active.
        // ─────────────────────────────────────────────────────────────
        private static void StartGlowPulse(DropShadowEffect glow)
        {
            if (glow == null) { return; }
            // Opacity goes from 0.55 to 1.0 in 1.1 s and back, a 2.2 s cycle until StopGlowPulse
            // resets it to 0.
            var anim = new DoubleAnimation
            {
                From = 0.55,
                To = 1.00,
                Duration = new Duration(TimeSpan.FromMilliseconds(1100)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, anim);
        }

        private static void StopGlowPulse(DropShadowEffect glow)
        {
            if (glow == null) { return; }
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            glow.Opacity = 0;
        }

        private static void StartCtaPulse(DropShadowEffect ctaGlow)
        {
            if (ctaGlow == null) { return; }
            // Slower and wider than the download glow: 0.20 to 0.85 over 1.6 s each way, a 3.2 s
            // cycle. Every Start/Stop pair here ignores a null effect.
            var anim = new DoubleAnimation
            {
                From = 0.20,
                To = 0.85,
                Duration = new Duration(TimeSpan.FromMilliseconds(1600)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            ctaGlow.BeginAnimation(DropShadowEffect.OpacityProperty, anim);
        }

        private static void StopCtaPulse(DropShadowEffect ctaGlow)
        {
            if (ctaGlow == null) { return; }
            ctaGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            ctaGlow.Opacity = 0;
        }

        private static void StartShimmer(TranslateTransform shimmer)
        {
            if (shimmer == null) { return; }
            // There is no AutoReverse, so the sweep runs from -90 to 500 in 1.6 s and then jumps
            // back to -90, always moving in one direction.
            var anim = new DoubleAnimation
            {
                From = -90,
                To = 500,
                Duration = new Duration(TimeSpan.FromMilliseconds(1600)),
                RepeatBehavior = RepeatBehavior.Forever
            };
            shimmer.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        private static void StopShimmer(TranslateTransform shimmer)
        {
            if (shimmer == null) { return; }
            shimmer.BeginAnimation(TranslateTransform.XProperty, null);
            // Parks the transform at the sweep's starting point, so the next StartShimmer begins
            // without a jump.
            shimmer.X = -90;
        }
    }
}
