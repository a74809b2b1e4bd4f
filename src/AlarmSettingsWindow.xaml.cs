/*
 * Backs a settings dialog where the user picks a daily time window, weekdays and a set of camera
 * numbers, and stores them as a five-line text file under the user's roaming application data
 * folder. The constructor fills the time combos and builds one checkbox per camera before reading
 * the file, so saved values have controls to land on. Saving checks the form, writes the file,
 * keeps an in-memory schedule object for GetSchedule, and closes the dialog with a true result.
 * The loader reads back the lines by position, in the order the save handler writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HikvisionDVRViewer
{
    public partial class AlarmSettingsWindow : Window
    {
        /// <summary>
        /// Null until a save succeeds; only the save handler sets it, and GetSchedule hands it out.
        /// </summary>
        private AlarmScheduleData? _currentSchedule;

        /// <summary>
        /// Computed on each access; the file sits in a subfolder of the roaming application data
        /// folder, which the save handler creates if it is absent.
        /// </summary>
        private static string SETTINGS_FILE =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SafeAlarmAI", "alarm_schedule.txt");

        /// <summary>
        /// Set by the constructor before the checkboxes are built; it decides both how many boxes
        /// exist and what counts as all cameras in the save summary.
        /// </summary>
        private int _totalCameraCount = 32;
        /// <summary>
        /// One entry per camera, in number order; each box's Tag holds its 1-based camera number as
        /// an int, which save and load both rely on.
        /// </summary>
        private readonly List<CheckBox> _cameraCheckBoxes = new();

        public AlarmSettingsWindow(int totalCameraCount = 32)
        {
            InitializeComponent();
            _totalCameraCount = totalCameraCount;
            // Order matters: the combos and camera boxes must exist before LoadSettings selects
            // items in them, otherwise saved times and camera choices would have nothing to match.
            InitializeTimeCombos();
            BuildCameraCheckBoxes();
            LoadSettings();
        }

        private void InitializeTimeCombos()
        {
            // Saatler: 00-23
            for (int h = 0; h < 24; h++)
            {
                // Two-digit strings, so a stored time like 07:05 splits into pieces that match
                // these items exactly when loaded.
                var hourStr = h.ToString("00");
                cmbStartHour.Items.Add(hourStr);
                cmbEndHour.Items.Add(hourStr);
            }

            // Dakikalar: 00-59
            for (int m = 0; m < 60; m++)
            {
                var minStr = m.ToString("00");
                cmbStartMin.Items.Add(minStr);
                cmbEndMin.Items.Add(minStr);
            }

            // Varsayılan aralık
            cmbStartHour.SelectedIndex = 19;   // 19:00
            cmbStartMin.SelectedIndex = 0;
            cmbEndHour.SelectedIndex = 8;      // 08:00
            cmbEndMin.SelectedIndex = 0;
        }

        private void BuildCameraCheckBoxes()
        {
            // If the named panel is absent, no camera boxes exist and camera choices are neither
            // saved nor restored.
            if (pnlCameraList == null) return;

            // Clearing both the panel and the list keeps them in step if this method runs again.
            pnlCameraList.Children.Clear();
            _cameraCheckBoxes.Clear();

            // 4 kolonlu Grid oluştur
            var grid = new Grid();
            int columns = 4;
            for (int c = 0; c < columns; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Rounds up so a partial last row still gets a row; 32 cameras give 8 rows, and 30
            // give ceil(7.5) = 8 with the last row half filled.
            int rows = (int)Math.Ceiling((double)_totalCameraCount / columns);
            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 1; i <= _totalCameraCount; i++)
            {
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = $"Kamera {i}",
                    Tag = i,
                    Margin = new System.Windows.Thickness(2, 2, 2, 2),
                    FontSize = 11
                };
                _cameraCheckBoxes.Add(cb);

                // Fills row by row: camera 6 has index 5, so its row is 5 / 4 = 1 and its column
                // is 5 % 4 = 1.
                int row = (i - 1) / columns;
                int col = (i - 1) % columns;
                Grid.SetRow(cb, row);
                Grid.SetColumn(cb, col);
                grid.Children.Add(cb);
            }

            pnlCameraList.Children.Add(grid);
        }

        /// <summary>
        /// Ticking the all-days box turns on all seven day boxes.
        /// </summary>
        private void ChkAllDays_Checked(object sender, RoutedEventArgs e)
        {
            SetAllDays(true);
        }

        private void ChkAllDays_Unchecked(object sender, RoutedEventArgs e)
        {
            // Kullanici tek tek gun secsin, otomatik kapatma
        }

        private void SetAllDays(bool state)
        {
            chkMon.IsChecked = state;
            chkTue.IsChecked = state;
            chkWed.IsChecked = state;
            chkThu.IsChecked = state;
            chkFri.IsChecked = state;
            chkSat.IsChecked = state;
            chkSun.IsChecked = state;
        }

        /// <summary>
        /// Refuses to save while the scheduler box is off, so a saved file always carries 1 on its
        /// first line and the off state is never written.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Zamanlayıcı KAPALI ise save yapma
                if (!(chkSchedulerEnabled.IsChecked ?? false))
                {
                    MessageBox.Show("⚠️ Zamanlayıcı etkin değil!\n\nLütfen 'Otomatik Zamanlayıcıyı Etkinleştir' seçeneğini işaretleyin.", 
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Zamanlayıcı AÇIK → enabled = 1
                string enabled = "1";

                // Joins the selected items into HH:mm, so 19 and 00 give 19:00; the end may be
                // earlier than the start, as with the default 19:00 to 08:00.
                string startTime = $"{cmbStartHour.SelectedItem}:{cmbStartMin.SelectedItem}";
                string endTime = $"{cmbEndHour.SelectedItem}:{cmbEndMin.SelectedItem}";

                var days = new List<int>();
                if (chkSun.IsChecked ?? false) days.Add((int)DayOfWeek.Sunday);
                if (chkMon.IsChecked ?? false) days.Add((int)DayOfWeek.Monday);
                if (chkTue.IsChecked ?? false) days.Add((int)DayOfWeek.Tuesday);
                if (chkWed.IsChecked ?? false) days.Add((int)DayOfWeek.Wednesday);
                if (chkThu.IsChecked ?? false) days.Add((int)DayOfWeek.Thursday);
                if (chkFri.IsChecked ?? false) days.Add((int)DayOfWeek.Friday);
                if (chkSat.IsChecked ?? false) days.Add((int)DayOfWeek.Saturday);

                if (days.Count == 0)
                {
                    MessageBox.Show("⚠️ En az bir gün seçmelisiniz!", "Uyarı", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The ticked cameras are the ones to switch off; ticking none is allowed and
                // writes an empty fifth line.
                var camerasToDisable = _cameraCheckBoxes
                    .Where(cb => cb.IsChecked == true)
                    .Select(cb => (int)cb.Tag)
                    .ToList();

                string daysStr = string.Join(",", days);
                string camsStr = string.Join(",", camerasToDisable);

                var dir = Path.GetDirectoryName(SETTINGS_FILE);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 5 satırlık format: enabled, start, end, days, cameras
                string[] lines = { enabled, startTime, endTime, daysStr, camsStr };
                // Overwrites the file with five lines, for example 1, 19:00, 08:00, 0,1,2,3,4,5,6
                // and 3,7.
                File.WriteAllLines(SETTINGS_FILE, lines);

                // Built only in memory for the caller through GetSchedule; the fixed store,
                // address and port values do not come from the form.
                _currentSchedule = new AlarmScheduleData
                {
                    StoreName = "Masaüstü Zamanlayıcı",
                    DvrIp = "",
                    DvrPort = 8000,
                    StoreId = 0,
                    IsSingleCamera = false,
                    SelectedCameraId = null,
                    StartTime = startTime,
                    EndTime = endTime,
                    DaysOfWeek = days,
                    CamerasToDisable = camerasToDisable,
                    Source = "Masaüstü",
                    CreatedAt = DateTime.Now
                };

                // Kamera listesi gösterimi
                string camStr = camerasToDisable.Count == 0
                    ? "Yok (hiçbir kamera kapatılmaz)"
                    : camerasToDisable.Count == _totalCameraCount
                        ? "Tüm kameralar"
                        : string.Join(", ", camerasToDisable.Select(c => $"Kamera {c}"));

                MessageBox.Show(
                    $"✅ Ayarlar başarıyla kaydedildi!\n\n" +
                    $"⏰ Başlangıç: {startTime}\n" +
                    $"⏰ Bitiş: {endTime}\n" +
                    $"📅 Günler: {GetDayNames(days.ToArray())}\n" +
                    $"📷 Kapatılacak Kameralar: {camStr}\n\n" +
                    $"Zamanlayıcı devreye girdi!",
                    "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);

                // A true result lets the code that showed the dialog tell a save from a cancel.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure while building or writing, such as a file access error, is shown
                // here and the dialog stays open.
                MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private string GetDayNames(int[] days)
        {
            // Counts distinct values, so seven entries name all days only when each weekday
            // appears once; coming from the save handler, that means every day box is ticked.
            if (days.Length == 7 && new HashSet<int>(days).Count == 7)
                return "Tüm Günler";

            var names = new List<string>();
            foreach (var d in days)
            {
                // Maps DayOfWeek numbers to display names; any other number is shown as its
                // digits.
                string name = d switch
                {
                    0 => "Pazar",
                    1 => "Pazartesi",
                    2 => "Salı",
                    3 => "Çarşamba",
                    4 => "Perşembe",
                    5 => "Cuma",
                    6 => "Cumartesi",
                    _ => d.ToString()
                };
                names.Add(name);
            }
            return string.Join(", ", names);
        }

        private void LoadSettings()
        {
            // Any read or parse exception is swallowed by the empty catch, leaving the controls as
            // far as they were already set.
            try
            {
                // ✅ ENABLED FLAG KONTROLÜ
                // .txt dosyasının varsayılan durumu KAPALI olmalı
                chkSchedulerEnabled.IsChecked = false;

                // The file must have at least four lines to be applied; with fewer, the scheduler
                // stays off and nothing else is changed.
                if (File.Exists(SETTINGS_FILE))
                {
                    string[] lines = File.ReadAllLines(SETTINGS_FILE);

                    // Format: enabled, start, end, days, cameras
                    if (lines.Length >= 4)
                    {
                        chkSchedulerEnabled.IsChecked = lines[0].Trim() == "1";
                        // A time is applied only if it splits into exactly two parts, and each
                        // part must equal one of the two-digit combo items to be selected.
                        string[] startParts = lines[1].Split(':');
                        if (startParts.Length == 2)
                        {
                            cmbStartHour.SelectedItem = startParts[0];
                            cmbStartMin.SelectedItem = startParts[1];
                        }

                        string[] endParts = lines[2].Split(':');
                        if (endParts.Length == 2)
                        {
                            cmbEndHour.SelectedItem = endParts[0];
                            cmbEndMin.SelectedItem = endParts[1];
                        }

                        // Day boxes are only ever ticked here, never cleared; non-numbers and
                        // numbers outside 0 to 6 are skipped.
                        var days = lines[3].Split(',');
                        foreach (var d in days)
                        {
                            if (int.TryParse(d, out int dayInt))
                            {
                                switch ((DayOfWeek)dayInt)
                                {
                                    case DayOfWeek.Sunday: chkSun.IsChecked = true; break;
                                    case DayOfWeek.Monday: chkMon.IsChecked = true; break;
                                    case DayOfWeek.Tuesday: chkTue.IsChecked = true; break;
                                    case DayOfWeek.Wednesday: chkWed.IsChecked = true; break;
                                    case DayOfWeek.Thursday: chkThu.IsChecked = true; break;
                                    case DayOfWeek.Friday: chkFri.IsChecked = true; break;
                                    case DayOfWeek.Saturday: chkSat.IsChecked = true; break;
                                }
                            }
                        }

                        // Ticks the all-days box when the file listed every day; its Checked
                        // handler then sets all days again, which changes nothing.
                        if (chkMon.IsChecked == true && chkTue.IsChecked == true && chkWed.IsChecked == true &&
                            chkThu.IsChecked == true && chkFri.IsChecked == true && chkSat.IsChecked == true &&
                            chkSun.IsChecked == true)
                        {
                            chkAllDays.IsChecked = true;
                        }

                        // Kameralari isle (index 4)
                        if (lines.Length >= 5 && !string.IsNullOrWhiteSpace(lines[4]))
                        {
                            // Non-numeric pieces are dropped before parsing, and a number with no
                            // matching camera box, such as 40 with 32 cameras, is ignored.
                            var camStrs = lines[4].Split(',').Where(s => int.TryParse(s, out _));
                            var camToDisable = camStrs.Select(int.Parse).ToHashSet();
                            foreach (var cb in _cameraCheckBoxes)
                            {
                                if (cb.Tag is int camId && camToDisable.Contains(camId))
                                    cb.IsChecked = true;
                            }
                        }
                    }
                }
                else
                {
                    // Varsayılan: Tüm günler seçili, etkin değil
                    chkAllDays.IsChecked = true;
                    SetAllDays(true);
                    chkSchedulerEnabled.IsChecked = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null unless this window has saved successfully.
        /// </summary>
        public AlarmScheduleData? GetSchedule() => _currentSchedule;

    }
}
