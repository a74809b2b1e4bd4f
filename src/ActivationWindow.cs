/*
 * Shows the activation window, where the user picks either a 15- or 30-day demo or a 1- or 2-year
 * license. It asks the backend to issue a code, then posts the entered 6-digit code together with
 * device, OS, store and IP details for verification. When verification succeeds, it writes an
 * activation record through SecureJsonHelper.Save and closes. The static members read that same
 * record back so callers can ask whether activation is valid, whether the demo has expired or how
 * many days remain. CheckLicenseWithServer asks the backend about a hashed device ID. Three fields
 * hold the mode and duration choices; the click handlers set them and the UI update methods redraw
 * from them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Aktivasyon Penceresi — Kod Girme Ekranı
    /// Demo modu için 15 veya 30 gün seçeneği
    /// Lisans modu için 1 veya 2 yıl seçeneği + kod talep + 6 haneli kod girişi
    /// Doğrulamada cihaz/IP/mağaza bilgisi sunucuya gönderilir
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Resolved once when the type is first used; every request URL in this class is built on
        /// it.
        /// </summary>
        private static readonly string BackendUrl = BackendConfig.BaseUrl;

        /// <summary>
        /// True means demo, false means license; it picks the query sent by the code request and
        /// which duration SaveActivation stores after a successful verify.
        /// </summary>
        private bool _isDemoMode = true;
        /// <summary>
        /// The handlers only ever set 15 or 30, and UpdateDayUI draws any value other than 15 as
        /// the 30-day choice.
        /// </summary>
        private int _selectedDays = 15;
        private int _selectedYears = 1;
        /// <summary>
        /// Shared by this window's request and verify calls; a call that runs past 10 seconds
        /// throws and lands in the callers' catch blocks.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public ActivationWindow()
        {
            InitializeComponent();
            // Deferred to Loaded so the named borders and panels exist; it draws the demo-mode
            // default that _isDemoMode starts with.
            Loaded += (s, e) => UpdateModeUI();
        }

        /// <summary>
        /// Aktivasyon durumunu kontrol eder — süresi dolmuşsa false döner
        /// </summary>
        public static bool IsActivated()
        {
            // Any exception while loading is swallowed and treated as not activated.
            try
            {
                var result = SecureJsonHelper.LoadWithStatus<ActivationData>(ActivationFilePath);
                
                // Hash uyuşmazlığı (tahrif) - aktivasyon geçersiz
                if (result.Status == SecureJsonHelper.LoadStatus.HashMismatch)
                {
                    return false;
                }
                
                // A failed load, missing data or a record with IsActivated false all count as not
                // activated; a valid record passes only while now is at or before ExpiresAt.
                if (!result.IsSuccess || result.Data == null || !result.Data.IsActivated)
                    return false;
                
                // Süre kontrolü
                return DateTime.Now <= result.Data.ExpiresAt;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Demo süresi doldu mu?
        /// </summary>
        public static bool IsDemoExpired()
        {
            try
            {
                var result = SecureJsonHelper.LoadWithStatus<ActivationData>(ActivationFilePath);
                
                // Hash uyuşmazlığı (tahrif) - false döner
                if (result.Status == SecureJsonHelper.LoadStatus.HashMismatch)
                {
                    // A hash mismatch gives false here, the same answer as for a missing or
                    // still-running record.
                    return false;
                }
                
                if (!result.IsSuccess || result.Data == null)
                    return false;
                
                var data = result.Data;
                // True only for a demo record that was activated and whose expiry has passed; an
                // expired license returns false.
                return data.IsDemo && data.IsActivated && DateTime.Now > data.ExpiresAt;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Kalan gün sayısını hesaplar
        /// </summary>
        public static int GetRemainingDays()
        {
            try
            {
                // Unlike the two checks above, HashMismatch has no separate branch here; the
                // outcome depends only on IsSuccess and Data.
                var result = SecureJsonHelper.LoadWithStatus<ActivationData>(ActivationFilePath);
                if (!result.IsSuccess || result.Data == null)
                    return 0;
                
                var data = result.Data;
                // The cast truncates toward zero: an expiry 36 hours away gives TotalDays 1.5 and
                // returns 1, and an expiry less than a day ahead or already past ends as 0 after
                // Math.Max.
                var remaining = (int)(data.ExpiresAt - DateTime.Now).TotalDays;
                return Math.Max(0, remaining);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Aktivasyon durumunun detayını döner
        /// </summary>
        public static SecureJsonHelper.LoadStatus GetActivationStatus()
        {
            // There is no try/catch here, so an exception from the load reaches the caller instead
            // of becoming a default value.
            var result = SecureJsonHelper.LoadWithStatus<ActivationData>(ActivationFilePath);
            return result.Status;
        }

        private void DemoMode_Click(object sender, MouseButtonEventArgs e)
        {
            // Switching mode clears the typed code and status message, so text from the other mode
            // does not remain.
            _isDemoMode = true;
            UpdateModeUI();
            CodeTextBox.Clear();
            StatusText.Text = "";
        }

        private void LicenseMode_Click(object sender, MouseButtonEventArgs e)
        {
            // Same reset as demo mode, since a code is requested for one mode and duration.
            _isDemoMode = false;
            UpdateModeUI();
            CodeTextBox.Clear();
            StatusText.Text = "";
        }

        private void Day15_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedDays = 15;
            UpdateDayUI();
        }

        private void Day30_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedDays = 30;
            UpdateDayUI();
        }

        private void Year1_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedYears = 1;
            UpdateYearUI();
        }

        private void Year2_Click(object sender, MouseButtonEventArgs e)
        {
            _selectedYears = 2;
            UpdateYearUI();
        }

        private void UpdateModeUI()
        {
            // The selected card gets a thick border in the highlight color and a tinted
            // background; the other card gets a thin neutral border on white.
            if (_isDemoMode)
            {
                // In demo mode, the first child of the StackPanel inside DemoBorder is also
                // recolored; the cast throws if DemoBorder.Child is not a StackPanel.
                DemoBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
                DemoBorder.BorderThickness = new Thickness(2);
                DemoBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD"));
                ((StackPanel)DemoBorder.Child).Children[0].SetValue(TextBlock.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2")));

                LicenseBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BDBDBD"));
                LicenseBorder.BorderThickness = new Thickness(1);
                LicenseBorder.Background = System.Windows.Media.Brushes.White;

                // Only one option panel is visible at a time, matching the selected mode.
                DemoPanel.Visibility = Visibility.Visible;
                LicensePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                LicenseBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1976D2"));
                LicenseBorder.BorderThickness = new Thickness(2);
                LicenseBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD"));

                DemoBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BDBDBD"));
                DemoBorder.BorderThickness = new Thickness(1);
                DemoBorder.Background = System.Windows.Media.Brushes.White;

                DemoPanel.Visibility = Visibility.Collapsed;
                LicensePanel.Visibility = Visibility.Visible;
            }
        }

        private void UpdateDayUI()
        {
            // This is a two-way choice: the 15-day card is highlighted when _selectedDays is 15,
            // otherwise the 30-day card is; each card's child must be a TextBlock for the cast.
            bool d15 = _selectedDays == 15;
            Day15Border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d15 ? "#1976D2" : "#BDBDBD"));
            Day15Border.BorderThickness = new Thickness(d15 ? 2 : 1);
            Day15Border.Background = d15 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD")) : System.Windows.Media.Brushes.White;
            ((TextBlock)Day15Border.Child).Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d15 ? "#1976D2" : "#555555"));

            Day30Border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(!d15 ? "#1976D2" : "#BDBDBD"));
            Day30Border.BorderThickness = new Thickness(!d15 ? 2 : 1);
            Day30Border.Background = !d15 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD")) : System.Windows.Media.Brushes.White;
            ((TextBlock)Day30Border.Child).Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(!d15 ? "#1976D2" : "#555555"));
        }

        private void UpdateYearUI()
        {
            // Same two-way highlighting for years: the 1-year card when _selectedYears is 1, the
            // 2-year card for any other value.
            bool y1 = _selectedYears == 1;
            Year1Border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(y1 ? "#1976D2" : "#BDBDBD"));
            Year1Border.BorderThickness = new Thickness(y1 ? 2 : 1);
            Year1Border.Background = y1 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD")) : System.Windows.Media.Brushes.White;

            Year2Border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(!y1 ? "#1976D2" : "#BDBDBD"));
            Year2Border.BorderThickness = new Thickness(!y1 ? 2 : 1);
            Year2Border.Background = !y1 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD")) : System.Windows.Media.Brushes.White;
        }

        private async Task RequestActivationCode()
        {
            try
            {
                // The request button stays disabled until the finally block, so repeated clicks
                // cannot start overlapping requests.
                SetStatus("Kod talep ediliyor...", "#1976D2");
                RequestCodeButton.IsEnabled = false;

                // This request identifies the machine only by its name, not by the hashed device
                // ID used in verify and check.
                string pcName = Environment.MachineName;

                // Sunucuya kod talebi gönder — bilgisayar adı ve seçilen mod ile birlikte
                string url = $"{BackendUrl}/api/activation/request?machineId={Uri.EscapeDataString(pcName)}" +
                             $"{(_isDemoMode ? $"&mode=demo&days={_selectedDays}" : $"&mode=license&years={_selectedYears}")}";

                // Example: demo mode with 30 days on a machine named PC-1 requests
                // /api/activation/request?machineId=PC-1&mode=demo&days=30, while license mode
                // with 2 years ends in &mode=license&years=2.
                var response = await _httpClient.GetAsync(url);

                // Any success status is reported as a sent code; the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    string typeText = _isDemoMode ? $"{_selectedDays} günlük demo" : $"{_selectedYears} yıllık lisans";
                    SetStatus($"✅ {typeText} kodu sunucu konsoluna gönderildi.\nYetkili satıcınızla iletişime geçin.",
                              "#2E7D32");
                }
                else
                {
                    SetStatus("⚠️ Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edin.", "#E65100");
                }
            }
            catch
            {
                // Exceptions, including the HttpClient timeout, end here.
                SetStatus("⚠️ Bağlantı hatası. Sunucu çalışıyor mu?", "#E65100");
            }
            finally
            {
                // Runs on every path, so the button is usable again after both success and
                // failure.
                RequestCodeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// This is async void because it is a WPF event handler; CodeTextBox_KeyDown also calls it
        /// directly when Enter is pressed.
        /// </summary>
        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            string code = CodeTextBox.Text.Trim();
            // Trim runs first so surrounding spaces do not count toward the six characters;
            // CodeTextBox_TextChanged has already removed non-digits.
            if (code.Length != 6)
            {
                SetStatus("Lütfen 6 haneli kodu eksiksiz girin.", "#C62828");
                return;
            }

            try
            {
                // Both buttons stay disabled while verification runs and are re-enabled on every
                // failure path; on success they stay off because the window closes.
                VerifyButton.IsEnabled = false;
                RequestCodeButton.IsEnabled = false;
                SetStatus("Doğrulanıyor...", "#1976D2");

                string deviceId = GenerateDeviceId();
                string machineName = Environment.MachineName;
                string osVersion = GetWindowsVersion();
                // Settings are loaded separately for each field; a null settings object leaves
                // store name and IP as empty strings.
                string storeName = DvrSettingsManager.Load()?.StoreName ?? "";
                string ipAddress = DvrSettingsManager.Load()?.IpAddress ?? "";

                // Serialized keys are code, deviceId, machineName, osVersion, storeName and
                // ipAddress; the chosen mode and duration are not sent.
                var payload = new
                {
                    code = code,
                    deviceId = deviceId,
                    machineName = machineName,
                    osVersion = osVersion,
                    storeName = storeName,
                    ipAddress = ipAddress
                };

                string json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BackendUrl}/api/activation/verify", content);

                if (response.IsSuccessStatusCode)
                {
                    // Case-insensitive matching lets server keys such as success and message fill
                    // Success and Message.
                    var result = JsonSerializer.Deserialize<ActivationResult>(
                        await response.Content.ReadAsStringAsync(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A null deserialized body and Success false both go to the else branch, which
                    // shows the server's message when one is present.
                    if (result?.Success == true)
                    {
                        // The saved expiry is computed locally from the mode and duration selected
                        // when Verify was clicked, not from the server response.
                        SaveActivation(_isDemoMode, _selectedDays, _selectedYears);
                        string successText = _isDemoMode
                            ? $"✅ {_selectedDays} günlük demo başlatıldı! Uygulama açılıyor..."
                            : $"✅ {_selectedYears} yıllık lisans aktif! Uygulama açılıyor...";
                        SetStatus(successText, "#2E7D32");
                        // Short pause so the success message is visible before the window closes.
                        await Task.Delay(800);
                        Dispatcher.Invoke(() => Close());
                    }
                    else
                    {
                        SetStatus(result?.Message ?? "Geçersiz kod. Tekrar deneyin.", "#C62828");
                        VerifyButton.IsEnabled = true;
                        RequestCodeButton.IsEnabled = true;
                    }
                }
                else
                {
                    // Any non-success HTTP status shows the same generic server error.
                    SetStatus("Sunucu hatası. Lütfen tekrar deneyin.", "#C62828");
                    VerifyButton.IsEnabled = true;
                    RequestCodeButton.IsEnabled = true;
                }
            }
            catch
            {
                SetStatus("Bağlantı hatası. İnternet bağlantınızı kontrol edin.", "#C62828");
                VerifyButton.IsEnabled = true;
                RequestCodeButton.IsEnabled = true;
            }
        }

        private async void RequestCode_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, which disables Verify until six digits are
            // typed again.
            CodeTextBox.Clear();
            await RequestActivationCode();
        }

        private void CodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // VerifyButton.IsEnabled is true only with exactly six digits and no verification
            // running, so Enter obeys the same gate as the button.
            if (e.Key == Key.Enter && VerifyButton.IsEnabled)
                Verify_Click(sender, e);
        }

        /// <summary>Kod TextBox — sadece rakam, 6 hane girilince Doğrula aktif</summary>
        private void CodeTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Sadece rakam kabul et
            string digits = new string(CodeTextBox.Text.Where(char.IsDigit).ToArray());
            // Writing the filtered text raises TextChanged again; the second pass finds only
            // digits and changes nothing, so there is no loop. Example: typing 12a4 leaves 124
            // with the caret at the end.
            if (digits != CodeTextBox.Text)
            {
                CodeTextBox.Text = digits;
                CodeTextBox.CaretIndex = digits.Length;
            }

            // 6 hane girilince Doğrula butonunu aktif et
            VerifyButton.IsEnabled = CodeTextBox.Text.Length == 6;
        }

        /// <summary>
        /// This is a fixed file under the per-user roaming ApplicationData folder, shared by
        /// SaveActivation and every static status check.
        /// </summary>
        internal static readonly string ActivationFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SafeAlarmAI", "activation.json");

        private static void SaveActivation(bool isDemo, int days, int years)
        {
            // Errors while building or writing the record are swallowed, and Verify_Click
            // continues to its success message either way.
            try
            {
                // Bitiş tarihini hesapla
                DateTime expiryDate;
                // Demo expiry adds days to now, while license expiry adds calendar years.
                if (isDemo)
                {
                    expiryDate = DateTime.Now.AddDays(days);
                }
                else
                {
                    expiryDate = DateTime.Now.AddYears(years);
                }

                // DurationDays counts 365 days per year, so a 2-year license records 730 even when
                // AddYears spans a leap day and the real gap is 731 days.
                var data = new ActivationData
                {
                    IsActivated = true,
                    IsDemo = isDemo,
                    DurationDays = isDemo ? days : (years * 365),
                    ActivatedAt = DateTime.Now,
                    ExpiresAt = expiryDate
                };
                
                // İmzalı kaydet (tahrif koruması)
                SecureJsonHelper.Save(ActivationFilePath, data);
            }
            catch (Exception) { }
        }

        private void SetStatus(string message, string colorHex)
        {
            // Dispatcher.Invoke runs the update on the UI thread, so callers may use it after
            // awaits; colorHex must be text ColorConverter can parse or the call throws.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = message;
                StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
            });
        }

        /// <summary>
        /// Lisans durumunu sunucudan doğrular.
        /// Sunucu erişilemezse geçerli sonuç döner (offline çalışmaya izin verir).
        /// </summary>
        public static async Task<LicenseCheckResult> CheckLicenseWithServer()
        {
            try
            {
                string deviceId = GenerateDeviceId();
                // The method is static, so it cannot use the instance client; it creates an
                // 8-second client per call and disposes it on return.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var response = await client.GetAsync($"{BackendUrl}/api/activation/check?deviceId={Uri.EscapeDataString(deviceId)}");

                // Any non-success status is treated as valid, as is any exception in the catch
                // below.
                if (!response.IsSuccessStatusCode)
                    return new LicenseCheckResult { IsValid = true }; // Sunucuya ulaşılamadı — offline mode

                var json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ServerLicenseResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A JSON null body gives IsValid true through ??, but an object without an isValid
                // field deserializes to false, the default of ServerLicenseResponse.IsValid.
                return new LicenseCheckResult
                {
                    IsValid = result?.IsValid ?? true,
                    Reason = result?.Reason ?? "",
                    Message = result?.Message ?? ""
                };
            }
            catch
            {
                // Bağlantı hatası — offline çalışmaya izin ver
                return new LicenseCheckResult { IsValid = true };
            }
        }

        /// <summary>
        /// Cihaza özgü benzersiz Device ID üretir.
        /// MAC adresi + bilgisayar adı birleşimi SHA256 hash'i (8 hex).
        /// </summary>
        private static string GenerateDeviceId()
        {
            // The first up, non-loopback adapter in name order is picked, so calls under the same
            // network state choose the same adapter; the ID changes if a different adapter sorts
            // first.
            try
            {
                // Birincil ağ arayüzünden MAC adresi al
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.Name)
                    .FirstOrDefault();

                if (nic != null)
                {
                    string mac = nic.GetPhysicalAddress().ToString();
                    // An empty physical address falls through to the hash of the machine name
                    // alone.
                    if (!string.IsNullOrEmpty(mac))
                    {
                        using var sha = SHA256.Create();
                        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(mac + Environment.MachineName));
                        // BitConverter yields uppercase byte pairs separated by dashes; removing
                        // the dashes and taking 8 characters keeps the first 4 bytes of the hash.
                        return BitConverter.ToString(hash).Replace("-", "").Substring(0, 8).ToUpper();
                    }
                }
            }
            catch { }

            // Fallback: sadece bilgisayar adı
            using var fallbackSha = SHA256.Create();
            byte[] nameHash = fallbackSha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
            // Produces the same 8-character format from the machine name alone when no adapter
            // qualifies, its address is empty, or enumeration throws.
            return BitConverter.ToString(nameHash).Replace("-", "").Substring(0, 8).ToUpper();
        }

        /// <summary>
        /// Windows sürümünü okunabilir formatta döner
        /// Registry'den CurrentBuildNumber okur ve Win11/Win10 ayrımı yapar
        /// </summary>
        private static string GetWindowsVersion()
        {
            try
            {
                // Registry'den build numarasını oku
                var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var buildObj = key.GetValue("CurrentBuildNumber");
                    // Build 22000 and above is reported as Windows 11 and 10240 to 21999 as
                    // Windows 10; lower builds, a missing key or an unparsable value fall through.
                    if (buildObj != null && int.TryParse(buildObj.ToString(), out int buildNum))
                    {
                        if (buildNum >= 22000) return "Windows 11";
                        if (buildNum >= 10240) return "Windows 10";
                    }
                }
            }
            catch { }

            // Fallback: .NET OSVersion
            var v = Environment.OSVersion.Version;
            // Example: a version of 6.1 gives "Windows 6.1".
            return $"Windows {v.Major}.{v.Minor}";
        }

        // ============================================
        // DATA CLASSES
        // ============================================
        public class ActivationData
        {
            /// <summary>
            /// The record written by SaveActivation and read by the static checks; ExpiresAt holds
            /// local time from DateTime.Now and is compared against DateTime.Now.
            /// </summary>
            public bool IsActivated { get; set; }
            public bool IsDemo { get; set; }
            public int DurationDays { get; set; }
            public DateTime ActivatedAt { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        private class ActivationResult
        {
            /// <summary>
            /// Filled case-insensitively from the verify response; Message is shown to the user
            /// when Success is false.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        public class LicenseCheckResult
        {
            /// <summary>
            /// Defaults to true, matching the offline fallback in CheckLicenseWithServer.
            /// </summary>
            public bool IsValid { get; set; } = true;
            public string Reason { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }

        private class ServerLicenseResponse
        {
            /// <summary>
            /// Stays false when the server omits the field, unlike LicenseCheckResult.
            /// </summary>
            public bool IsValid { get; set; }
            public string Reason { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }
    }
}
