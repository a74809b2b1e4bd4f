/*
 * Runs the tray-resident application shell. On startup it holds a named mutex so only one instance
 * runs; a later instance sends a message over a named pipe, and the first instance's listener uses
 * it to bring its window forward. The first instance then writes a startup log, registers itself
 * to run at login, builds the tray icon, and chooses between the main window and the login window
 * based on the saved auto-login file. Closing the main window only hides it to the tray. Only the
 * tray's Exit item sets `_isShuttingDown` and tears everything down in order.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;

namespace HikvisionDVRViewer
{
    public partial class App : Application
    {
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private Window _mainWindow;
        private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValueName = "MelriFen";
        /// <summary>
        /// Set only by ShutdownAppAsync. While false, closing the main window is cancelled and the
        /// window is hidden instead. Once true, the show, hide and menu handlers do nothing.
        /// </summary>
        private bool _isShuttingDown = false;
        /// <summary>
        /// Owned by the first instance for its whole lifetime. It is released and disposed during
        /// shutdown, and disposed again in OnExit.
        /// </summary>
        private static System.Threading.Mutex _singleInstanceMutex = null;
        private const string MutexName = "MelriFen_SingleInstance_Mutex";
        private const string PipeName = "MelriFen_BringToFront_Pipe";
        /// <summary>
        /// Cancels the pipe listener loop. It is created in StartPipeListener and cancelled both in
        /// ShutdownAppAsync and in OnExit.
        /// </summary>
        private System.Threading.CancellationTokenSource _pipeCts = null;

        // AppData (%APPDATA%/SafeAlarmAI, DvrSettingsManager ile aynı klasör)
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SafeAlarmAI");

        /// <summary>
        /// Both file paths sit in the shared AppData folder. EnsureAppDataFolder must run before
        /// anything writes to them.
        /// </summary>
        private static readonly string AutoLoginFilePath = Path.Combine(AppDataFolder, "autologin.json");
        private static readonly string StartupLogPath = Path.Combine(AppDataFolder, "startup_log.txt");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ════════════════════════════════════════════════════════════
            // TEK BASLATMA — ikinci instance acilmasini engelle
            // ════════════════════════════════════════════════════════════
            bool createdNew;
            // Passing true asks for initial ownership. createdNew is false when another process
            // already created this name, which marks this process as a second instance.
            _singleInstanceMutex = new System.Threading.Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                // Zaten calisiyor — calisan instance'a sinyal gonder
                SendBringToFrontSignal();
                // The second instance exits here before any log, registry entry, tray icon or
                // window is created.
                Application.Current.Shutdown();
                return;
            }

            // Ilk instance — sinyal dinleme thread'ini baslat
            StartPipeListener();

            // The folder is created before the first log line, because File.AppendAllText does not
            // create missing directories.
            EnsureAppDataFolder();
            WriteStartupLog("=== UYGULAMA BAŞLATILIYOR ===");
            WriteStartupLog($"Zaman: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteStartupLog($"EXE Yolu: {System.Reflection.Assembly.GetExecutingAssembly().Location}");
            WriteStartupLog($"Çalışma Dizini: {Environment.CurrentDirectory}");
            WriteStartupLog($"AppData Klasörü: {AppDataFolder}");
            WriteStartupLog($"AutoLogin Dosyası: {AutoLoginFilePath}");
            WriteStartupLog($"DVR Settings Dosyası: {DvrSettingsManager.DVR_SETTINGS_FILE}");
            WriteStartupLog($"AutoLogin Dosyası Var mı: {File.Exists(AutoLoginFilePath)}");
            WriteStartupLog($"DVR Settings Dosyası Var mı: {File.Exists(DvrSettingsManager.DVR_SETTINGS_FILE)}");

            // Registration, tray icon and login check run in this order, so the tray icon already
            // exists when a window is first shown or hidden.
            RegisterStartup();
            CreateNotifyIcon();
            CheckAutoLogin();
        }

        // ════════════════════════════════════════════════════════════
        // TEK BASLATMA — Named Pipe iletisim mekanizmasi
        // ════════════════════════════════════════════════════════════

        private void SendBringToFrontSignal()
        {
            try
            {
                // The "." server name means the local machine, and the pipe is opened write-only
                // to match the listener's read-only server.
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 2000 ms for the first instance's listener. If it times out or
                    // fails, the exception is swallowed and the caller still shuts down.
                    client.Connect(2000);
                    using (var writer = new StreamWriter(client))
                    {
                        // The listener compares the whole text it receives to this exact string,
                        // so both sides must stay identical.
                        writer.Write("BRING_TO_FRONT");
                        writer.Flush();
                    }
                }
            }
            catch (Exception) { }
        }

        private void StartPipeListener()
        {
            _pipeCts = new System.Threading.CancellationTokenSource();
            var token = _pipeCts.Token;

            // The loop runs on a thread-pool thread. Each pass serves exactly one client and then
            // creates a fresh server stream for the next one.
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // maxNumberOfServerInstances is 1. PipeOptions.Asynchronous lets
                        // WaitForConnectionAsync be cancelled through the token.
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                            1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            await server.WaitForConnectionAsync(token);

                            using (var reader = new StreamReader(server))
                            {
                                // ReadToEndAsync finishes only when the client disposes its end,
                                // so the whole message arrives in one read.
                                string msg = await reader.ReadToEndAsync();
                                if (msg == "BRING_TO_FRONT")
                                {
                                    // The window belongs to the UI thread, so ShowMainWindow is
                                    // marshalled through the dispatcher rather than called from
                                    // the pool thread.
                                    await Dispatcher.InvokeAsync(() => ShowMainWindow());
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception)
                    {
                        // After any other error, it waits 500 ms before building a new server so a
                        // repeating failure cannot spin the loop. Cancellation during the wait
                        // also ends the loop.
                        try { await System.Threading.Tasks.Task.Delay(500, token); }
                        catch { break; }
                    }
                }
            }, token);
        }

        /// <summary>
        /// AppData klasörünü oluştur
        /// </summary>
        private static void EnsureAppDataFolder()
        {
            // Failures are swallowed. Later writes then fail on their own and are swallowed in
            // turn.
            try
            {
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Startup log'a satır ekle
        /// </summary>
        private static void WriteStartupLog(string message)
        {
            try
            {
                // Every call appends, so the log grows across runs and is never trimmed here.
                File.AppendAllText(StartupLogPath, message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private void RegisterStartup()
        {
            try
            {
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // When Location reports the managed .dll beside the launcher, the path is
                // rewritten to the .exe. For example, C:\App\Viewer.dll becomes C:\App\Viewer.exe.
                if (exePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    exePath = exePath.Substring(0, exePath.Length - 4) + ".exe";
                }

                // Windows startup'a kaydet - Registry
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true))
                {
                    if (key != null)
                    {
                        string currentValue = key.GetValue(StartupValueName) as string;
                        // The path is quoted so a path containing spaces still launches correctly
                        // from the Run key.
                        string newValue = $"\"{exePath}\"";

                        // Writes only when the stored command differs, so a moved executable
                        // updates the entry and an unchanged one is left alone.
                        if (currentValue != newValue)
                        {
                            key.SetValue(StartupValueName, newValue);
                            WriteStartupLog($"✅ Windows başlangıcına eklendi: {newValue}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteStartupLog($"⚠️ Başlangıç kaydı hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// AutoLogin otomatik check - AppData'dan oku
        /// </summary>
        private void CheckAutoLogin()
        {
            try
            {
                WriteStartupLog("CheckAutoLogin başladı...");

                // LoadWithStatus separates a failed integrity check from a parse failure. The two
                // branches below react to each one differently.
                var result = SecureJsonHelper.LoadWithStatus<AutoLoginData>(AutoLoginFilePath);

                if (result.Status == SecureJsonHelper.LoadStatus.HashMismatch)
                {
                    WriteStartupLog("🚨 AutoLogin hash uyuşmazlığı — dosya değiştirilmiş");
                    // The tampered file is removed before the warning, so the next start sees no
                    // file and goes straight to the login window.
                    File.Delete(AutoLoginFilePath);
                    
                    // This runs on the UI thread during startup, so Invoke executes the message
                    // box synchronously and blocks until it is dismissed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(
                            "⚠️ Güvenlik İhlali Tespit Edildi!\n\n'autologin.json' dosyası yetkisiz olarak değiştirilmiş.\n\n" +
                            "Güvenliğiniz için otomatik giriş bilgileri sıfırlandı.\n" +
                            "Lütfen tekrar giriş yapın.\n\n" +
                            "Sorun devam ederse yetkili satıcınızla iletişime geçin.",
                            "Güvenlik Uyarısı",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    });
                }
                else if (result.Status == SecureJsonHelper.LoadStatus.ParseError)
                {
                    WriteStartupLog("⚠️ AutoLogin dosyası bozuk — siliniyor");
                    // Unlike the hash-mismatch branch, this checks that the file exists before
                    // deleting it.
                    if (File.Exists(AutoLoginFilePath)) File.Delete(AutoLoginFilePath);
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(
                            "⚠️ Otomatik giriş dosyası bozuk veya geçersiz.\n\n" +
                            "Dosya sıfırlandı. Lütfen tekrar giriş yapın.",
                            "Dosya Hatası",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                    });
                }
                else if (result.IsSuccess && result.Data != null && result.Data.IsAutoLogin)
                {
                    WriteStartupLog("✅ AutoLogin aktif → MainWindow açılıyor");
                    // The early return skips the login window. Every other branch, and any
                    // exception, falls through to open it.
                    OpenMainWindow();
                    return;
                }
                else
                {
                    WriteStartupLog("ℹ️ AutoLogin dosyası bulunamadı veya IsAutoLogin=false");
                }
            }
            catch (Exception ex)
            {
                WriteStartupLog($"❌ AutoLogin hatası: {ex.Message}");
            }

            WriteStartupLog("→ LoginWindow açılıyor");
            // This is reached after a tamper warning, a parse error, a missing file, IsAutoLogin
            // being false, or an exception.
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();
        }

        public void OpenMainWindow()
        {
            bool isSpecialAdmin = false;
            try {
                // The auto-login file is read again here, independently of CheckAutoLogin, so this
                // also works when called from elsewhere. Any read failure leaves isSpecialAdmin
                // false.
                var data = SecureJsonHelper.Load<AutoLoginData>(AutoLoginFilePath);
                if (data != null && data.IsAutoLogin) {
                    // This is true only when the saved credentials equal this fixed username and
                    // password pair. The result is passed to the MainWindow constructor.
                    isSpecialAdmin = (data.Username == "admin" && data.Password == "<SPECIAL_ADMIN_PASSWORD>");
                }
            } catch { }

            var mainWindow = new MainWindow(isSpecialAdmin);
            _mainWindow = mainWindow;
            // These handlers make closing hide the window to the tray. SetMainWindow attaches the
            // same handlers to windows created elsewhere.
            mainWindow.Closing += MainWindow_Closing;
            mainWindow.StateChanged += MainWindow_StateChanged;
            mainWindow.Show();
        }

        /// <summary>
        /// ActivationWindow tamamlandıktan sonra normal akışa devam et
        /// </summary>
        public void OpenAfterActivation()
        {
            WriteStartupLog("✅ Aktivasyon tamamlandı → normal akış başlıyor");
            // This re-enters the same decision flow used at startup, so it can open either the
            // main window or the login window.
            CheckAutoLogin();
        }

        // Aktivasyon dosyası kontrolü
        private static readonly string ActivationFilePath = Path.Combine(AppDataFolder, "activation.json");

        /// <summary>
        /// Returns true only when the activation file loads, its IsActivated flag is set, and the
        /// current local time is at or before ExpiresAt. Any exception counts as not activated.
        /// </summary>
        public static bool IsActivated()
        {
            try
            {
                var data = SecureJsonHelper.Load<ActivationWindow.ActivationData>(ActivationFilePath);
                if (data == null || !data.IsActivated)
                    return false;
                return DateTime.Now <= data.ExpiresAt;
            }
            catch { return false; }
        }

        /// <summary>
        /// Username and password default to empty strings, so a call with only false still writes a
        /// complete record. Save failures are swallowed and the caller is not told.
        /// </summary>
        public static void SaveAutoLogin(bool isAutoLogin, string username = "", string password = "")
        {
            try
            {
                EnsureAppDataFolder();
                var data = new AutoLoginData
                {
                    IsAutoLogin = isAutoLogin,
                    Username = username,
                    Password = password
                };
                SecureJsonHelper.Save(AutoLoginFilePath, data);
            }
            catch (Exception)
            {
            }
        }

        public static AutoLoginData LoadAutoLogin()
        {
            try
            {
                var data = SecureJsonHelper.Load<AutoLoginData>(AutoLoginFilePath);
                // A null result with no file means auto-login was never saved. In both cases the
                // caller receives null.
                if (data == null && File.Exists(AutoLoginFilePath))
                {
                    // Hash hatası veya bozuk dosya -> sil
                    File.Delete(AutoLoginFilePath);
                }
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing when the file is absent. Errors are swallowed.
        /// </summary>
        public static void DeleteAutoLogin()
        {
            try
            {
                if (File.Exists(AutoLoginFilePath))
                {
                    File.Delete(AutoLoginFilePath);
                }
            }
            catch
            {
            }
        }

        public static string GetAutoLoginFilePath()
        {
            return AutoLoginFilePath;
        }

        /// <summary>
        /// This is the record serialized to autologin.json. IsAutoLogin decides whether startup
        /// skips the login window.
        /// </summary>
        public class AutoLoginData
        {
            public bool IsAutoLogin { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private void CreateNotifyIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon();

            try
            {
                string exeDir = System.AppDomain.CurrentDomain.BaseDirectory;
                string icoPath = Path.Combine(exeDir, "logo.ico");
                string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string assemblyIcoPath = Path.Combine(assemblyDir, "logo.ico");

                // Embedded resource'dan ikon yukle
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "HikvisionDVRViewer.logo.ico";
                // The icon is chosen in this order: the embedded resource, then logo.ico in the
                // base directory, then logo.ico beside the assembly, then the system application
                // icon. Any exception also falls back to the system icon.
                using (Stream resStream = asm.GetManifestResourceStream(resourceName))
                {
                    if (resStream != null)
                    {
                        _notifyIcon.Icon = new System.Drawing.Icon(resStream);
                    }
                    else if (File.Exists(icoPath))
                    {
                        _notifyIcon.Icon = new System.Drawing.Icon(icoPath);
                    }
                    else if (File.Exists(assemblyIcoPath))
                    {
                        _notifyIcon.Icon = new System.Drawing.Icon(assemblyIcoPath);
                    }
                    else
                    {
                        _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
                    }
                }
            }
            catch (Exception)
            {
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }

            _notifyIcon.Text = "MelriFen";
            _notifyIcon.Visible = true;

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();

            // GOSTER - En ustte, bold
            var showItem = new System.Windows.Forms.ToolStripMenuItem("Goster");
            showItem.Click += (s, e) => ShowMainWindow();
            // A new Font is built from the item's current family and size with only the style
            // changed to bold.
            showItem.Font = new System.Drawing.Font(showItem.Font.FontFamily, showItem.Font.Size, System.Drawing.FontStyle.Bold);
            contextMenu.Items.Add(showItem);

            // GIZLE
            var hideItem = new System.Windows.Forms.ToolStripMenuItem("Gizle");
            hideItem.Click += (s, e) => HideMainWindow();
            contextMenu.Items.Add(hideItem);

            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // HAKKINDA
            var aboutItem = new System.Windows.Forms.ToolStripMenuItem("Hakkinda");
            aboutItem.Click += AboutMenuItem_Click;
            contextMenu.Items.Add(aboutItem);

            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // CIKIS
            var exitItem = new System.Windows.Forms.ToolStripMenuItem("Cikis");
            exitItem.Click += ExitMenuItem_Click;
            contextMenu.Items.Add(exitItem);

            _notifyIcon.ContextMenuStrip = contextMenu;
            // Double-clicking the tray icon does the same as the first menu item.
            _notifyIcon.DoubleClick += (s, e) => ShowMainWindow();
        }

        /// <summary>
        /// Calling this twice for the same window subscribes the handlers twice.
        /// </summary>
        public void SetMainWindow(Window mainWindow)
        {
            _mainWindow = mainWindow;
            _mainWindow.Closing += MainWindow_Closing;
            _mainWindow.StateChanged += MainWindow_StateChanged;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // During shutdown the close goes ahead. Otherwise it is cancelled, so the window can
            // only really close through ShutdownAppAsync.
            if (_isShuttingDown) return;
            e.Cancel = true;
            HideMainWindow();
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (_mainWindow != null)
            {
                var state = _mainWindow.WindowState;
            }
        }

        /// <summary>
        /// Does nothing until a main window exists, for example while only the login window is
        /// open.
        /// </summary>
        private void ShowMainWindow()
        {
            if (_mainWindow != null && !_isShuttingDown)
            {
                _mainWindow.Show();
                // Restores a minimized window before activating it.
                _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Activate();
                // Setting Topmost to true and then back to false raises the window above others
                // without leaving it pinned on top.
                _mainWindow.Topmost = true;
                _mainWindow.Topmost = false;
                _mainWindow.Focus();
            }
        }

        private void HideMainWindow()
        {
            if (_mainWindow != null && !_isShuttingDown)
            {
                _mainWindow.Hide();

                // The balloon is requested with a 2000 ms timeout and tells the user the process
                // keeps running after the hide.
                _notifyIcon?.ShowBalloonTip(
                    2000,
                    "MelriFen",
                    "Uygulama arka planda calismaya devam ediyor",
                    System.Windows.Forms.ToolTipIcon.Info
                );
            }
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            if (_isShuttingDown) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Only Major.Minor.Build is shown. The revision part of the assembly version is
                // dropped.
                string version = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";

                System.Windows.MessageBox.Show(
                    $"MelriFen\n" +
                    $"Yapay Zeka Destekli Guvenlik Sistemi\n\n" +
                    $"Versiyon: {version}\n" +
                    $"Copyright (C) 2025 MelriFen\n\n" +
                    $"Tum haklari saklidir.",
                    "Hakkinda - MelriFen",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information
                );
            });
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            if (_isShuttingDown) return;

            var result = System.Windows.MessageBox.Show(
                "MelriFen'dan cikmak istediginizden emin misiniz?",
                "Cikis Onay",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            );

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // The task is discarded on purpose. ShutdownAppAsync catches its own failures, so
                // the handler returns immediately.
                _ = ShutdownAppAsync();
            }
        }

        private async Task ShutdownAppAsync()
        {
            // Guards against running twice. The flag is set before any await, so a second Exit
            // click or close during teardown is ignored.
            if (_isShuttingDown) return;
            _isShuttingDown = true;

            try
            {
                // Dinleme thread'ini durdur
                try { _pipeCts?.Cancel(); } catch { }

                // The pattern match skips SignalR and DVR cleanup when the stored window is not a
                // MainWindow.
                if (_mainWindow is MainWindow mainWindow)
                {
                    try
                    {
                        // 1. SignalR baglantisini kapat (varsa)
                        var signalRClientField = typeof(MainWindow).GetField("_signalRClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (signalRClientField != null)
                        {
                            var signalRClient = signalRClientField.GetValue(mainWindow);
                            if (signalRClient != null)
                            {
                                // The method is invoked with no arguments, so DisconnectAsync must
                                // take no parameters. Its Task is awaited only when it returns
                                // one.
                                var stopMethod = signalRClient.GetType().GetMethod("DisconnectAsync");
                                if (stopMethod != null)
                                {
                                    var stopTask = stopMethod.Invoke(signalRClient, null) as Task;
                                    if (stopTask != null) await stopTask;
                                }
                            }
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        // 2. PID-based DVR cleanup
                        var managerField = typeof(MainWindow).GetField("_dvrManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (managerField != null)
                        {
                            // Cleanup is bound at runtime through dynamic. If the method is
                            // missing or throws, the exception is swallowed here and shutdown
                            // continues.
                            dynamic manager = managerField.GetValue(mainWindow);
                            manager?.Cleanup();
                        }
                    }
                    catch (Exception) { }
                }

                // 3. NotifyIcon'u gizle
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_notifyIcon != null)
                    {
                        // Hiding the icon before disposing it removes the tray entry right away.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }
                });

                // 4. Single instance mutex'i serbest birak
                try
                {
                    // Release must happen on a thread that owns the mutex. A failure here is
                    // swallowed so shutdown still proceeds.
                    _singleInstanceMutex?.ReleaseMutex();
                    _singleInstanceMutex?.Dispose();
                }
                catch { }

                // 5. App shutdown
                await Dispatcher.InvokeAsync(() => Current.Shutdown());
            }
            catch (Exception)
            {
                // If any earlier step escapes its own catch, the process is ended directly
                // instead.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs on every exit, including a second instance shutting down early. Cancelling and
        /// disposing again after ShutdownAppAsync is guarded by the null-conditional calls and the
        /// catches.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { _pipeCts?.Cancel(); } catch { }
            try { _singleInstanceMutex?.Dispose(); } catch { }
            _notifyIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
