using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Launcher
{
    /// <summary>
    /// Sidebar flotante vertical mostrando todas las instancias abiertas del MU.
    /// Aparece al lado del botón "Jugar" y desaparece automáticamente cuando termina
    /// la última instancia del juego. Click en una entrada = bringtofront forzado.
    /// </summary>
    public partial class InstancesSidebar : Window
    {
        private const int BottomMargin = 20;
        private const int AddClickThrottleMs = 100;
        private const int RefreshIntervalMs = 500;
        private const int EmptyTicksBeforeClose = 3;
        private const int CollapseAnimMs = 240;
        private const int CollapseFadeMs = 160;

        private readonly string _processName;
        private readonly string _fullPath;
        /// <summary>
        /// Order matters: Alt+1..Alt+5 address entries by their index in this collection.
        /// </summary>
        private readonly ObservableCollection<MuInstanceItem> _instances = new ObservableCollection<MuInstanceItem>();
        private readonly DispatcherTimer _refreshTimer;
        private bool _isCollapsed = false;
        private bool _hadInstancesBefore = false;
        private int _emptyTickCount = 0;

        // Una vez que la instancia tiene icono real, lo volvemos a extraer cada
        // cierto tiempo por si la ventana lo cambia más tarde.
        private static readonly TimeSpan IconRecheckInterval = TimeSpan.FromSeconds(5);

        // Read-through cache del filtro por ruta (que siempre da lo mismo mientras el
        // mismo Process viva): evita leer MainModule de cada proceso en cada tick.
        // Al pasar de 64 entries descartamos las de procesos que ya no existen.
        private readonly Dictionary<int, bool> _processFilterCache = new Dictionary<int, bool>();
        /// <summary>
        /// Only failed lookups go uncached, so they are retried on every tick.
        /// </summary>
        private const int ProcessFilterCacheMaxSize = 64;

        // Throttle del Add: clicks hijos de un mismo gesto físico (doble click,
        // trackpad con tap creciente) caen en <100ms y deben ser ignorados.
        private static readonly TimeSpan AddClickThrottle = TimeSpan.FromMilliseconds(AddClickThrottleMs);
        /// <summary>
        /// MinValue makes the very first click always pass the throttle.
        /// </summary>
        private DateTime _lastAddClickAt = DateTime.MinValue;

        // Ráfaga de refrescos tras abrir el sidebar o lanzar un Main: polling rápido
        // al principio y más lento después, para detectar la instancia nueva cuanto antes.
        private readonly DispatcherTimer _burstTimer;
        private int _burstTicksRemaining = 0;
        private const int BurstTotalTicks = 20;   // 5 ticks @ 100ms + 15 ticks @ 250ms
        private const int BurstFastTicks = 5;     // primeros 500ms @ 100ms (respuesta inmediata al Add)
        private const int BurstFastIntervalMs = 100;
        private const int BurstSlowIntervalMs = 250;

        // Paleta del Popup contextual (derecho del sidebar). Cada color acentúa
        // el significado semántico del item para que el usuario la lea rápido.
        private static readonly System.Windows.Media.Color AccentRed = System.Windows.Media.Color.FromRgb(0xE6, 0x39, 0x46);
        private static readonly System.Windows.Media.Color AccentCyan = System.Windows.Media.Color.FromRgb(0x18, 0xD0, 0xFF);
        private static readonly System.Windows.Media.Color CloseRed = System.Windows.Media.Color.FromRgb(0xFF, 0x7B, 0x7B);
        private static readonly System.Windows.Media.Color MenuGray = System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA);

        // Brushes y templates estáticos: el popup se re-crea en cada right-click,
        // alocar SolidColorBrush + ControlTemplate cada vez es presión sobre el GC
        // durante ráfagas de click derecho.
        private static readonly System.Windows.Media.SolidColorBrush PopupBackgroundBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(240, 18, 20, 26));
        private static readonly System.Windows.Media.SolidColorBrush SeparatorBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        private static readonly System.Windows.Media.ImageSource FallbackIcon =
            new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Launcher.ico"));
        private static readonly System.Windows.Controls.ControlTemplate FlatButtonTemplate = CreateFlatButtonTemplate();

        /// <summary>Popup contextual abierto (menú derecho). Se cierra al elegir
        /// otra opción o cuando el sidebar pierde foco (StaysOpen="False").</summary>
        private Popup _contextPopup;

        // Hotkeys globales con IDs propios a partir de HotkeyBaseId.
        // El delegate se guarda como campo: si el GC lo recolecta mientras
        // SetWinEventHook sigue instalado, el puntero queda colgado y la
        // próxima callback de foreground dispara una violación de acceso que
        // mata el proceso sin catch.
        private NativeWindow.WinEventDelegate _foregroundHookProc;
        private const int HotkeyBaseId = 9000;
        private const int HotkeyTileId = 9099;  // Alt+Enter shortcut reservado
        private const int MaxHotkeyInstances = 5;
        // Ancho que el tiling deja libre a la derecha del área de trabajo,
        // donde se asienta el sidebar.
        private const int TileSidebarReservedWidth = 100;

        // Handle del hook de cambio de ventana en foreground; con él resaltamos
        // la entrada correspondiente del sidebar.
        private IntPtr _foregroundHook = IntPtr.Zero;

        public InstancesSidebar(string processFile)
        {
            InitializeComponent();
            // GetProcessesByName expects the name without extension. Only ".exe" and ".EXE" are
            // stripped, and they are removed wherever they appear in the name.
            _processName = processFile.Replace(".exe", "").Replace(".EXE", "");
            // Processes are matched against this exact module path, so a same-named executable in
            // another folder is ignored.
            _fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, processFile);

            InstancesList.ItemsSource = _instances;

            // Docked to the right edge of the work area. The vertical position follows every size
            // change so the sidebar grows upward from the bottom.
            Left = SystemParameters.WorkArea.Right - Width;
            SizeChanged += (s, e) => RepositionToBottom();

            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs) };
            _refreshTimer.Tick += (s, e) => RefreshInstances();
            _refreshTimer.Start();

            _burstTimer = new DispatcherTimer();
            _burstTimer.Tick += BurstTimer_Tick;

            // Refresh once right away. Otherwise nothing would show until the first 500 ms tick.
            RefreshInstances();
            StartBurstRefresh();

            ((Storyboard)FindResource("SlideInAnimation")).Begin();
        }

        private void RepositionToBottom()
        {
            // ActualHeight, not Height, so the window stays BottomMargin above the taskbar edge
            // whatever the content height is.
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - BottomMargin;
        }

        #region Hotkeys & Foreground hook

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            HwndSource src = HwndSource.FromHwnd(hwnd);
            src?.AddHook(HotkeyWndProc);

            // Registrar hotkeys Alt+1..5 para las primeras MaxHotkeyInstances instancias.
            for (int i = 0; i < MaxHotkeyInstances; i++)
            {
                // 0x31 is the virtual-key code for '1', so i = 0..4 gives Alt+1..Alt+5, matching
                // ids 9000..9004.
                NativeWindow.RegisterHotKey(hwnd, HotkeyBaseId + i, NativeWindow.MOD_ALT, (uint)(0x31 + i));
            }
            // Alt+Enter = shortcut para organizar todos los Mains en pantalla.
            NativeWindow.RegisterHotKey(hwnd, HotkeyTileId, NativeWindow.MOD_ALT, NativeWindow.VK_RETURN);

            // The delegate has to be stored in the field before it is passed to SetWinEventHook
            // (see the note above the field).
            _foregroundHookProc = OnForegroundChanged;
            _foregroundHook = NativeWindow.SetWinEventHook(
                NativeWindow.EVENT_SYSTEM_FOREGROUND, NativeWindow.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _foregroundHookProc,
                0, 0, NativeWindow.WINEVENT_OUTOFCONTEXT);

            // The hook only reports later changes, so the current foreground window is highlighted
            // by hand once.
            UpdateActiveInstance(NativeWindow.GetForegroundWindow());
        }

        protected override void OnClosed(EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            for (int i = 0; i < MaxHotkeyInstances; i++)
                NativeWindow.UnregisterHotKey(hwnd, HotkeyBaseId + i);
            // Every id registered in OnSourceInitialized is released here, while the window handle
            // is still valid.
            NativeWindow.UnregisterHotKey(hwnd, HotkeyTileId);
            if (_foregroundHook != IntPtr.Zero)
            {
                NativeWindow.UnhookWinEvent(_foregroundHook);
                _foregroundHook = IntPtr.Zero;
            }
            base.OnClosed(e);
        }

        private void OnForegroundChanged(IntPtr hHook, uint type, IntPtr hwnd,
            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // Marshal al UI thread: la callback no es UI thread por sí sola.
            Dispatcher.BeginInvoke(new Action(() => UpdateActiveInstance(hwnd)));
        }

        private void UpdateActiveInstance(IntPtr activeHwnd)
        {
            uint activePid = 0;
            // With no foreground window activePid stays 0, and the loop below then clears every
            // highlight.
            if (activeHwnd != IntPtr.Zero) NativeWindow.GetWindowThreadProcessId(activeHwnd, out activePid);
            foreach (var item in _instances)
            {
                item.IsActive = activePid != 0 && item.ProcessId == (int)activePid;
            }
        }

        private IntPtr HotkeyWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != NativeWindow.WM_HOTKEY) return IntPtr.Zero;
            int id = wParam.ToInt32();
            // For example, Alt+3 gives id 9002 and index 2. With only two entries nothing happens,
            // but the key is still marked handled.
            if (id >= HotkeyBaseId && id < HotkeyBaseId + MaxHotkeyInstances)
            {
                int idx = id - HotkeyBaseId;
                if (idx < _instances.Count) BringToFront(_instances[idx]);
                handled = true;
            }
            else if (id == HotkeyTileId)
            {
                TileAllMains();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Acomoda todos los Mains en filas de izquierda a derecha dentro del área de trabajo,
        /// conservando el tamaño de cada ventana y pasando a la fila siguiente cuando no cabe.
        /// </summary>
        private void TileAllMains()
        {
            // Sólo los que ya tienen una ventana conocida.
            var mains = _instances.Where(i => i.LastKnownHandle != IntPtr.Zero).ToList();
            if (mains.Count == 0) return;

            var workArea = SystemParameters.WorkArea;
            // WorkArea viene en unidades WPF; GetWindowRect/SetWindowPos usan píxeles físicos.
            var dpi = VisualTreeHelper.GetDpi(this);
            // Mantenemos un hueco de 100 unidades a la derecha del workarea para el sidebar.
            int workLeft = (int)(workArea.Left * dpi.DpiScaleX);
            int workTop = (int)(workArea.Top * dpi.DpiScaleY);
            // For example, a work area 1280 units wide at a 1.5 scale gives (1280 − 100) × 1.5 =
            // 1770 pixels for tiling.
            int workWidth = (int)((workArea.Width - TileSidebarReservedWidth) * dpi.DpiScaleX);
            int workHeight = (int)(workArea.Height * dpi.DpiScaleY);

            // Snapshot de tamaños REALES de cada Main
            var list = new List<(IntPtr Hwnd, int W, int H)>();
            foreach (var item in mains)
            {
                // Restauramos las que estaban minimizadas al hacer tile (sino se quedan
                // minimizadas y el usuario cree que el tiling no funcionó). Antes de medir:
                // minimizada, GetWindowRect da el rectángulo del icono, no el de la ventana.
                NativeWindow.ShowWindow(item.LastKnownHandle, NativeWindow.SW_RESTORE);
                NativeWindow.RECT r;
                // A window that closed since the last refresh fails GetWindowRect and is simply
                // left out of the layout.
                if (!NativeWindow.GetWindowRect(item.LastKnownHandle, out r)) continue;
                list.Add((item.LastKnownHandle, r.Right - r.Left, r.Bottom - r.Top));
            }
            if (list.Count == 0) return;

            // Cursors are relative to the work-area origin. Windows are placed left to right and
            // wrap when the next one would pass workWidth.
            int cx = 0;        // cursor horizontal actual
            int cy = 0;        // cursor vertical actual
            int rowMaxH = 0;   // alto de la fila actual (para posicionar la siguiente)

            foreach (var (hwnd, w, h) in list)
            {
                // Si no cabe en la fila actual, salta a la siguiente fila. Pero solo
                // si ya pusimos al menos 1 ventana — evita wrap en 0 cuando un Main
                // solo supera el ancho del workarea.
                if (cx > 0 && cx + w > workWidth)
                {
                    cy += rowMaxH;
                    cx = 0;
                    rowMaxH = 0;
                }

                int x = workLeft + cx;
                int y = workTop + cy;

                // Y-clamp: si un Main es más alto que el espacio restante, lo subimos
                // para que su base no salga de la pantalla.
                if (y + h > workTop + workHeight) y = Math.Max(workTop, workTop + workHeight - h);

                NativeWindow.SetWindowPos(hwnd, IntPtr.Zero,
                    x, y, 0, 0,
                    NativeWindow.SWP_NOSIZE | NativeWindow.SWP_NOZORDER | NativeWindow.SWP_SHOWWINDOW);

                cx += w;
                rowMaxH = Math.Max(rowMaxH, h);
            }
        }

        #endregion

        private bool IsOurProcess(Process p)
        {
            bool cached;
            // The cache is keyed by process id only.
            if (_processFilterCache.TryGetValue(p.Id, out cached)) return cached;
            try
            {
                // MainModule throws for processes this launcher can't open. Those are treated as
                // not ours and, being uncached, asked again on the next tick.
                bool match = string.Equals(p.MainModule.FileName, _fullPath, StringComparison.OrdinalIgnoreCase);
                _processFilterCache[p.Id] = match;
                return match;
            }
            catch
            {
                // Access denied a procesos ya terminados o ajenos — los dejamos fuera.
                return false;
            }
        }

        private void StartBurstRefresh()
        {
            // Calling this again during a burst restarts it from the full count at the fast
            // interval.
            _burstTicksRemaining = BurstTotalTicks;
            _burstTimer.Interval = TimeSpan.FromMilliseconds(BurstFastIntervalMs);
            if (!_burstTimer.IsEnabled) _burstTimer.Start();
        }

        private void BurstTimer_Tick(object sender, EventArgs e)
        {
            RefreshInstances();
            _burstTicksRemaining--;
            if (_burstTicksRemaining <= 0)
            {
                _burstTimer.Stop();
                return;
            }
            // Bajamos la frecuencia después del pico inicial: primeros BurstFastTicks ticks
            // a 100ms (respuesta inmediata al Add), el resto a 250ms.
            if (_burstTicksRemaining == BurstTotalTicks - BurstFastTicks)
                _burstTimer.Interval = TimeSpan.FromMilliseconds(BurstSlowIntervalMs);
        }

        private void RefreshInstances()
        {
            try
            {
                var allByName = Process.GetProcessesByName(_processName);
                var matching = allByName.Where(IsOurProcess).ToList();
                var aliveIds = new HashSet<int>(matching.Select(p => p.Id));

                // Backwards iteration. Removal itself is delayed by the fade timer, and
                // RemoveInstanceWithFade ignores items already closing.
                for (int i = _instances.Count - 1; i >= 0; i--)
                {
                    if (!aliveIds.Contains(_instances[i].ProcessId))
                        RemoveInstanceWithFade(_instances[i]);
                }

                // Pruned only past 64 entries, using every same-named process alive in this tick.
                if (_processFilterCache.Count > ProcessFilterCacheMaxSize)
                    PruneProcessFilterCache(allByName);

                var now = DateTime.UtcNow;
                foreach (var p in matching)
                    UpsertInstance(p, now);

                // Runs after the removals above, so CheckAutoClose sees the count after this
                // tick's changes.
                CheckAutoClose();
            }
            catch (Exception) { }
        }

        // Reconstruye el cache de Process(Id) -> es-nuestro únicamente con los
        // procesos vivos en este tick. Evita crecimiento sin límite cuando se
        // abren y cierran muchos Mains durante una sesión larga.
        private void PruneProcessFilterCache(Process[] allByName)
        {
            var alive = new HashSet<int>(allByName.Select(p => p.Id));
            foreach (var key in _processFilterCache.Keys.Where(id => !alive.Contains(id)).ToList())
                _processFilterCache.Remove(key);
        }

        /// <summary>Inserta o actualiza una entrada del sidebar según el estado actual del Process.
        /// Si el proceso aún no tiene ventana (MainWindowHandle == 0), la entrada nueva se crea
        /// igual con el nombre del proceso y el icono por defecto; una existente no se toca.</summary>
        private void UpsertInstance(Process p, DateTime now)
        {
            // Process caches MainWindowHandle and MainWindowTitle, so Refresh is needed to see a
            // window that appeared later.
            p.Refresh();
            var handle = p.MainWindowHandle;
            bool hasWindow = handle != IntPtr.Zero;

            var existing = _instances.FirstOrDefault(x => x.ProcessId == p.Id);
            if (existing == null)
            {
                // Entrada placeholder apenas el proceso arranca: título de la ventana
                // (o nombre del proceso si aún no tiene) e icono por defecto.
                var placeholder = new MuInstanceItem
                {
                    ProcessId = p.Id,
                    Process = p,
                    LastKnownHandle = handle,
                    HasWindow = hasWindow,
                    Title = hasWindow ? p.MainWindowTitle : _processName,
                    Icon = FallbackIcon,
                    LastIconCheck = now,
                };
                _instances.Add(placeholder);
                AttachExitHandler(placeholder);
                return;
            }

            // The Process object is swapped for this tick's fresh one, which CloseInstance then
            // uses.
            existing.Process = p;

            // A tick without a window keeps the last known handle and title instead of clearing
            // them.
            if (!hasWindow) return;

            existing.HasWindow = true;
            existing.LastKnownHandle = handle;

            var cur = p.MainWindowTitle;
            // An empty title is ignored and doesn't count as a change.
            bool titleDiffers = !string.IsNullOrEmpty(cur) && cur != existing.Title;
            if (titleDiffers)
            {
                existing.Title = cur;
                existing.TitleChangeCount++;
            }

            // Extraemos el icono de la ventana:
            //  - la primera vez, cuando el título ya cambió al menos dos veces;
            //  - después, en cada cambio de título;
            //  - y periódicamente cada IconRecheckInterval.
            bool firstRealIcon = titleDiffers && existing.TitleChangeCount >= 2 && !existing.HasRealIcon;
            bool titleChangeReload = titleDiffers && existing.HasRealIcon;
            bool iconRecheck = existing.HasRealIcon &&
                               now - existing.LastIconCheck > IconRecheckInterval;

            if (firstRealIcon || titleChangeReload || iconRecheck)
            {
                // Stamped even when extraction returns null, so failed rechecks are still spaced
                // IconRecheckInterval apart.
                existing.LastIconCheck = now;
                var icon = NativeWindow.ExtractIcon(handle);
                if (icon != null)
                {
                    existing.Icon = icon;
                    existing.IconMargin = new System.Windows.Thickness(0);
                    existing.HasRealIcon = true;
                }
            }
        }

        private void CheckAutoClose()
        {
            if (_instances.Count > 0)
            {
                _hadInstancesBefore = true;
                _emptyTickCount = 0;
                return;
            }

            // The sidebar never closes before it has seen an instance, so opening it with no game
            // running keeps it open.
            if (!_hadInstancesBefore) return;

            _emptyTickCount++;
            // Both timers call this, so the three empty ticks may come from the burst timer as
            // well. Removal waits the 180 ms fade, so the count reaches 0 only after those timers
            // fire.
            if (_emptyTickCount < EmptyTicksBeforeClose) return;

            // Ya no quedan instancias del juego — cerrar todo lo relacionado
            _refreshTimer.Stop();
            _burstTimer.Stop();

            var anim = (Storyboard)FindResource("SlideOutAnimation");
            anim.Completed += (s, e) =>
            {
                Close();
                // Shutdown ends the whole launcher, not just this window.
                Application.Current.Shutdown();
            };
            anim.Begin();
        }

        #region Eventos de UI

        /// <summary>Left click en una entrada → bringtofront.</summary>
        private void Instance_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var item = btn?.Tag as MuInstanceItem;
            if (item != null) BringToFront(item);
        }

        /// <summary>
        /// Right click en una entrada → popup flotante con 3 acciones:
        /// Abrir (blanco), Minimizar (gris) y Cerrar (rojo). Se abre hacia la
        /// izquierda del botón para que no salga del borde derecho de la pantalla.
        /// </summary>
        private void Instance_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right-click doesn't keep bubbling to handlers that open the
            // global menu.
            e.Handled = true;
            var btn = sender as Button;
            var item = btn?.Tag as MuInstanceItem;
            if (item == null) return;

            var menuStack = new StackPanel();
            menuStack.Children.Add(BuildMenuItem("Abrir", System.Windows.Media.Colors.White,
                () => BringToFront(item)));
            menuStack.Children.Add(BuildMenuItem("Minimizar", MenuGray, () =>
            {
                try { NativeWindow.ShowWindow(item.LastKnownHandle, NativeWindow.SW_MINIMIZE); }
                catch { /* ventana ya cerrada */ }
            }));
            menuStack.Children.Add(BuildSeparator());
            // CloseMainWindow only asks the window to close. The game may prompt or refuse.
            menuStack.Children.Add(BuildMenuItem("Cerrar", CloseRed, () => CloseInstance(item.Process)));

            ShowPopupNextTo(btn, AccentCyan, menuStack);
        }

        /// <summary>Forza una instancia a la foreground usando ShowWindow + SetForegroundWindow.</summary>
        private void BringToFront(MuInstanceItem item)
        {
            try
            {
                IntPtr hwnd = item.LastKnownHandle;
                if (hwnd == IntPtr.Zero)
                {
                    // Refresh del process pa conseguir handle válido por si la cache está vieja.
                    item.Process.Refresh();
                    hwnd = item.Process.MainWindowHandle;
                }
                if (hwnd == IntPtr.Zero) return;

                // Restore comes first because SetForegroundWindow alone doesn't un-minimize. The
                // system may still refuse the foreground change and just flash the taskbar button.
                NativeWindow.ShowWindow(hwnd, NativeWindow.SW_RESTORE);
                NativeWindow.SetForegroundWindow(hwnd);
            }
            catch (Exception) { }
        }

        private void CloseInstance(Process p)
        {
            try { p.CloseMainWindow(); }
            catch (Exception) { }
        }

        #endregion

        #region Exit handler + fade out

        private void AttachExitHandler(MuInstanceItem item)
        {
            if (item?.Process == null) return;
            try
            {
                // Exited is only raised after EnableRaisingEvents is set. It arrives off the UI
                // thread, hence the Dispatcher. Processes that can't be opened throw here, and
                // their entry is then removed by the refresh tick instead.
                item.Process.EnableRaisingEvents = true;
                item.Process.Exited += (s, e) =>
                {
                    Dispatcher.BeginInvoke(new Action(() => RemoveInstanceWithFade(item)));
                };
            }
            catch (Exception) { }
        }

        private void RemoveInstanceWithFade(MuInstanceItem item)
        {
            // Both the Exited handler and the refresh tick can ask to remove the same item.
            // IsClosing lets only the first one through.
            if (item == null || item.IsClosing || !_instances.Contains(item)) return;

            item.IsClosing = true;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                _instances.Remove(item);
                // Layout is forced before repositioning so ActualHeight already reflects the
                // removed entry.
                UpdateLayout();
                RepositionToBottom();
            };
            timer.Start();
        }

        #endregion

        #region Botones de control del sidebar

        /// <summary>Abre un nuevo Main del MU. El sidebar lo detecta automáticamente.</summary>
        private async void AddInstance_Click(object sender, RoutedEventArgs e)
        {
            // Throttle 100ms: doble click pesado / trackpad con gesto extra-largo
            // emiten click-hijos en <100ms, no son clicks intencionales.
            DateTime now = DateTime.UtcNow;
            // UtcNow keeps the throttle unaffected by local clock or time-zone changes.
            if (now - _lastAddClickAt < AddClickThrottle) return;
            _lastAddClickAt = now;

            // If the exe isn't beside the launcher, the bare file name is passed on for
            // Process.Start to resolve.
            string path = File.Exists(_fullPath) ? _fullPath : (_processName + ".exe");
            Process proc;
            try
            {
                // Started off the UI thread so the sidebar keeps responding while the process
                // launches.
                proc = await System.Threading.Tasks.Task.Run(() => Process.Start(path, "Updater"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al iniciar el juego: " + ex.Message);
                return;
            }

            // Sembramos la entrada con el proceso recién lanzado para que aparezca
            // de inmediato, sin esperar al siguiente refresco.
            if (proc != null)
            {
                // A refresh tick may have run during the await and already added this process.
                if (!_instances.Any(x => x.ProcessId == proc.Id))
                {
                    var placeholder = new MuInstanceItem
                    {
                        ProcessId = proc.Id,
                        Process = proc,
                        Title = _processName,
                        Icon = FallbackIcon,
                        LastIconCheck = DateTime.UtcNow,
                    };
                    _instances.Add(placeholder);
                    AttachExitHandler(placeholder);
                }
                // Counts as having had instances, so auto-close still applies if this process
                // exits before any refresh sees it.
                _hadInstancesBefore = true;
                _emptyTickCount = 0;
            }

            StartBurstRefresh();
        }

        /// <summary>Click izquierdo del botón toggle → collapse/expand del cuerpo.
        /// El botón toggle sigue visible siempre. Animamos Height del body
        /// desde ActualHeight original a 0 (o al revés) y fade paralelo del MainBorder
        /// para que se sienta como un despliegue suave.</summary>
        private void ToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            _isCollapsed = !_isCollapsed;

            // Actualiza el flechita ▲/▼ del botón (está en el template, accesible via FindName)
            var arrow = ToggleBtn.Template?.FindName("ArrowIcon", ToggleBtn) as TextBlock;
            if (arrow != null) arrow.Text = _isCollapsed ? "▲" : "▼";

            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            TimeSpan duration = TimeSpan.FromMilliseconds(CollapseAnimMs);
            TimeSpan fadeDuration = TimeSpan.FromMilliseconds(CollapseFadeMs);

            if (_isCollapsed)
            {
                // Animar desde el ActualHeight real a 0. Le damos
                // explícitamente el alto actual para que WPF lo tenga como valor inicial.
                BodyContainer.Height = BodyContainer.ActualHeight;
                BodyContainer.BeginAnimation(FrameworkElement.HeightProperty,
                    new DoubleAnimation { To = 0, Duration = duration, EasingFunction = ease });
                // The fade (160 ms) finishes before the height collapse (240 ms), so the content
                // vanishes before the body is fully shut. The collapsed animation keeps holding
                // Height at 0 until expand replaces it.
                MainBorder.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation { To = 0, Duration = fadeDuration, EasingFunction = ease });
            }
            else
            {
                // Para expandir, medimos el desired contra un espacio infinito — nos da
                // la altura natural del body.
                MainBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double targetHeight = MainBorder.DesiredSize.Height;
                BodyContainer.Height = 0;
                var heightAnim = new DoubleAnimation { From = 0, To = targetHeight, Duration = duration, EasingFunction = ease };
                heightAnim.Completed += (s, ev) =>
                {
                    // Al terminar soltamos la animación para permitir que el Height se ajuste
                    // dinámicamente según cuántas instancias haya después.
                    BodyContainer.BeginAnimation(FrameworkElement.HeightProperty, null);
                    // Both the animation and the local value are cleared so Height returns to
                    // automatic sizing.
                    BodyContainer.ClearValue(FrameworkElement.HeightProperty);
                };
                BodyContainer.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
                MainBorder.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation { From = 0, To = 1, Duration = duration, EasingFunction = ease });
            }
        }

        /// <summary>Right-click sobre el botón toggle → popup con acciones globales
        /// (minimizar / mostrar / ordenar / cerrar todos los Mains).</summary>
        private void ToggleBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowSidebarMenuPopup(ToggleBtn);
        }

        /// <summary>Right-click sobre el área vacía del sidebar (la caja negra) → mismo menú global.</summary>
        private void MainBorder_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowSidebarMenuPopup(MainBorder);
        }

        /// <summary>Right-click sobre el botón "+" → mismo menú global.</summary>
        private void AddInstanceBtn_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowSidebarMenuPopup(AddInstanceBtn);
        }

        /// <summary>
        /// Popup contextual sobre el sidebar con acciones globales, abierto hacia la
        /// izquierda del elemento clickeado (PlacementMode.Left); se cierra cuando
        /// el usuario elige una opción o clickea afuera.
        /// </summary>
        private void ShowSidebarMenuPopup(UIElement target)
        {
            var stack = new StackPanel();
            stack.Children.Add(BuildMenuItem("Minimizar todos los Mains", System.Windows.Media.Colors.White,
                MinimizeAllMains));
            stack.Children.Add(BuildMenuItem("Mostrar todos los Mains", System.Windows.Media.Colors.White,
                RestoreAllMains));
            stack.Children.Add(BuildMenuItem("Organizar en pantalla  (Alt+Enter)", System.Windows.Media.Colors.White,
                TileAllMains));
            stack.Children.Add(BuildSeparator());
            stack.Children.Add(BuildMenuItem("Cerrar todos los Mains", CloseRed,
                CloseAllMainsWithConfirm));
            stack.Children.Add(BuildMenuItem("Cerrar launcher", CloseRed, () =>
            {
                try { Application.Current.Shutdown(); } catch { /* ya cerrándose */ }
            }));

            ShowPopupNextTo(target, AccentRed, stack);
        }

        private void MinimizeAllMains()
        {
            foreach (var item in _instances)
            {
                if (item.LastKnownHandle == IntPtr.Zero) continue;
                try { NativeWindow.ShowWindow(item.LastKnownHandle, NativeWindow.SW_MINIMIZE); }
                catch { /* ventana ida */ }
            }
        }

        private void RestoreAllMains()
        {
            IntPtr lastRestored = IntPtr.Zero;
            foreach (var item in _instances)
            {
                if (item.LastKnownHandle == IntPtr.Zero) continue;
                try
                {
                    NativeWindow.ShowWindow(item.LastKnownHandle, NativeWindow.SW_RESTORE);
                    lastRestored = item.LastKnownHandle;
                }
                catch { /* ventana ida */ }
            }
            // The last restored entry in list order is the one that gets focus.
            if (lastRestored != IntPtr.Zero) NativeWindow.SetForegroundWindow(lastRestored);
        }

        /// <summary>Pregunta confirmación antes de cerrar todos los Mains.</summary>
        private void CloseAllMainsWithConfirm()
        {
            if (_instances.Count == 0) return;
            // No is the default button, so pressing Enter doesn't close everything.
            var result = MessageBox.Show(
                $"¿Cerrar los {_instances.Count} Mains abiertos?",
                "Confirmar",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes) return;

            // Iterates over a snapshot so the loop doesn't depend on the collection staying
            // unchanged.
            foreach (var item in _instances.ToList())
            {
                try { item.Process?.CloseMainWindow(); }
                catch { /* ya cerrado */ }
            }
        }

        private void CloseContextPopup()
        {
            if (_contextPopup == null) return;
            _contextPopup.IsOpen = false;
            _contextPopup = null;
        }

        private void ShowPopupNextTo(UIElement target, System.Windows.Media.Color accent, StackPanel content)
        {
            // Only one context popup exists at a time. Opening a new one closes the previous one.
            CloseContextPopup();
            // Usamos los brushes/templates estáticos compartidos entre popups.
            var border = new Border
            {
                Background = PopupBackgroundBrush,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x44, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 6, 4, 6),
                Child = content,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6
                }
            };

            _contextPopup = new Popup
            {
                Child = border,
                PlacementTarget = target,
                Placement = PlacementMode.Left,
                HorizontalOffset = -5,
                // StaysOpen=False cierra el popup cuando el user clickea afuera
                // del popup o cuando el sidebar pierde foco.
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                IsOpen = true
            };
        }

        private Button BuildMenuItem(string text, System.Windows.Media.Color color, Action onClick)
        {
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = text,
                    Foreground = new System.Windows.Media.SolidColorBrush(color),
                    FontSize = 12
                },
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 5, 24, 5),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Template = FlatButtonTemplate
            };
            // El popup se cierra al elegir una opción (símil nativo Win32): si el
            // user eligió "Cerrar" no tiene sentido seguir viendo el menú.
            btn.Click += (s, e) =>
            {
                // The popup closes before the action runs, so the action starts with the menu
                // already gone.
                CloseContextPopup();
                onClick();
            };
            return btn;
        }

        // El brush del separador es estático y se reusa entre cada popup.
        private static Border BuildSeparator() => new Border
        {
            Background = SeparatorBrush,
            Height = 1,
            Margin = new Thickness(8, 3, 8, 3)
        };

        /// <summary>
        /// Built once and shared by every menu button.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate CreateFlatButtonTemplate()
        {
            var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
            var bd = new System.Windows.FrameworkElementFactory(typeof(Border));
            bd.Name = "Bg";
            bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // The template sets its own fixed padding and doesn't bind to Button.Padding, so the
            // spacing has to be changed here.
            bd.SetValue(Border.PaddingProperty, new Thickness(14, 5, 24, 5));
            var content = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            bd.AppendChild(content);
            template.VisualTree = bd;
            // The hover trigger targets the Border named "Bg" above. Renaming one requires
            // renaming the other.
            var trigger = new System.Windows.Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x33, 0x18, 0xD0, 0xFF)), "Bg"));
            template.Triggers.Add(trigger);
            return template;
        }

        #endregion
    }
}
