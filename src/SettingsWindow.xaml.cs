/*
 * Code-behind for a WPF settings dialog. It fills the form from DvrSettingsManager, lets the user
 * pick a camera brand and sub-brand from the button's context menu, switches between the DVR and
 * contact panels, and toggles password visibility. It validates the form and then saves it back
 * through DvrSettingsManager. The brand fields are written by the loader and the menu handlers,
 * then read by the button-text updater and by save. _passwordVisible decides which of the two
 * password controls holds the current value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HikvisionDVRViewer
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// True while the plain TextBox is shown instead of the PasswordBox. Only the shown control
        /// receives edits, so this flag tells the toggle and save which control to read.
        /// </summary>
        private bool _passwordVisible = false;

        // Seçili marka bilgisi
        private string _selectedBrand = "";   // "Hikvision" veya "Dahua"
        /// <summary>
        /// An empty sub-brand means the plain brand was chosen. An empty brand means nothing is
        /// selected yet, and save refuses to continue in that case.
        /// </summary>
        private string _selectedSubBrand = ""; // "Haikon", "HiLook", "EZVIZ", "Imou", vs.

        public SettingsWindow()
        {
            // Must run before LoadSavedSettings, because the named controls it fills are created
            // here.
            InitializeComponent();
            // Any exception while loading is swallowed inside, so the window still opens with
            // blank or partly filled fields.
            LoadSavedSettings();
        }

        private void LoadSavedSettings()
        {
            try
            {
                // A null result leaves every field at its XAML default.
                var settings = DvrSettingsManager.Load();
                if (settings != null)
                {
                    txtSettingsIP.Text = settings.IpAddress ?? "";
                    txtSettingsPort.Text = settings.Port ?? "";
                    txtSettingsUsername.Text = settings.Username ?? "";
                    txtSettingsPassword.Password = settings.Password ?? "";
                    // Both password controls get the saved value, so the first toggle shows the
                    // same text either way.
                    txtSettingsPasswordVisible.Text = settings.Password ?? "";
                    txtSettingsStoreName.Text = settings.StoreName ?? "";
                    // A stored ID of 0 or below is shown as empty, so the user must type a
                    // positive ID before save will accept it.
                    txtSettingsStoreId.Text = settings.StoreId > 0 ? settings.StoreId.ToString() : "";

                    // Marka bilgisini yükle
                    _selectedBrand = settings.Brand ?? "";
                    _selectedSubBrand = settings.SubBrand ?? "";
                    // Without this call the button keeps its XAML caption even when a brand was
                    // loaded.
                    UpdateBrandButtonText();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marka butonunun metnini günceller
        /// </summary>
        private void UpdateBrandButtonText()
        {
            // The sub-brand is checked first. For example, "Hikvision" with "HiLook" gives "📷
            // Hikvision ▸ HiLook", while "Dahua" with an empty sub-brand gives "📷 Dahua".
            if (!string.IsNullOrEmpty(_selectedSubBrand))
            {
                btnSelectBrand.Content = $"📷 {_selectedBrand} ▸ {_selectedSubBrand}";
            }
            else if (!string.IsNullOrEmpty(_selectedBrand))
            {
                btnSelectBrand.Content = $"📷 {_selectedBrand}";
            }
            else
            {
                btnSelectBrand.Content = "Marka Seçin ▾";
            }
        }

        private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the flag, and the branch below moves the value into the control
            // that becomes visible.
            _passwordVisible = !_passwordVisible;

            if (_passwordVisible)
            {
                // Copying before the swap carries any edits made in the hidden PasswordBox into
                // the TextBox.
                txtSettingsPasswordVisible.Text = txtSettingsPassword.Password;
                txtSettingsPassword.Visibility = Visibility.Collapsed;
                txtSettingsPasswordVisible.Visibility = Visibility.Visible;
                btnTogglePassword.Content = "🙈";
            }
            else
            {
                // Copies back the other way, so edits made in plain text are not lost when masking
                // again.
                txtSettingsPassword.Password = txtSettingsPasswordVisible.Text;
                txtSettingsPasswordVisible.Visibility = Visibility.Collapsed;
                txtSettingsPassword.Visibility = Visibility.Visible;
                btnTogglePassword.Content = "👁";
            }
        }

        /// <summary>
        /// DVR Ayarları sekmesine geç
        /// </summary>
        private void BtnMenuDvr_Click(object sender, RoutedEventArgs e)
        {
            // This handler and BtnMenuContact_Click mirror each other. Each shows its own panel
            // and gives its own button the blue selected style and the other the plain style.
            panelDvr.Visibility = Visibility.Visible;
            panelContact.Visibility = Visibility.Collapsed;

            btnMenuDvr.Background = new SolidColorBrush(Color.FromRgb(25, 118, 210));
            btnMenuDvr.Foreground = Brushes.White;

            btnMenuContact.Background = Brushes.Transparent;
            btnMenuContact.Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        }

        /// <summary>
        /// İletişim sekmesine geç
        /// </summary>
        private void BtnMenuContact_Click(object sender, RoutedEventArgs e)
        {
            panelDvr.Visibility = Visibility.Collapsed;
            panelContact.Visibility = Visibility.Visible;

            btnMenuContact.Background = new SolidColorBrush(Color.FromRgb(25, 118, 210));
            btnMenuContact.Foreground = Brushes.White;

            btnMenuDvr.Background = Brushes.Transparent;
            btnMenuDvr.Foreground = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        }

        /// <summary>
        /// Marka seçim popup'ını aç
        /// </summary>
        private void BtnSelectBrand_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button, or a button with no ContextMenu, makes the click do
            // nothing.
            var btn = sender as Button;
            if (btn?.ContextMenu != null)
            {
                // Anchors the menu to the button, so it opens there on a left click rather than
                // only on a right click at the mouse position.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Hikvision standart seçildi
        /// </summary>
        private void Brand_Hikvision_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Hikvision";
            // Clearing the sub-brand stops a previously chosen sub-brand from staying shown under
            // the plain brand.
            _selectedSubBrand = "";
            UpdateBrandButtonText();

            // Varsayılan port Hikvision
            SetDefaultPort("8000");
        }

        /// <summary>
        /// Hikvision > Haikon seçildi
        /// </summary>
        private void SubBrand_Haikon_Click(object sender, RoutedEventArgs e)
        {
            // Each sub-brand handler also sets its parent brand, so picking a sub-brand straight
            // from the menu leaves a consistent pair.
            _selectedBrand = "Hikvision";
            _selectedSubBrand = "Haikon";
            UpdateBrandButtonText();
            SetDefaultPort("8000");
        }

        /// <summary>
        /// Hikvision > HiLook seçildi
        /// </summary>
        private void SubBrand_HiLook_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Hikvision";
            _selectedSubBrand = "HiLook";
            UpdateBrandButtonText();
            SetDefaultPort("8000");
        }

        /// <summary>
        /// Hikvision > HiWatch seçildi
        /// </summary>
        private void SubBrand_HiWatch_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Hikvision";
            _selectedSubBrand = "HiWatch";
            UpdateBrandButtonText();
            SetDefaultPort("8000");
        }

        /// <summary>
        /// Hikvision > EZVIZ seçildi
        /// </summary>
        private void SubBrand_EZVIZ_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Hikvision";
            _selectedSubBrand = "EZVIZ";
            UpdateBrandButtonText();
            SetDefaultPort("8000");
        }

        /// <summary>
        /// Dahua standart seçildi
        /// </summary>
        private void Brand_Dahua_Click(object sender, RoutedEventArgs e)
        {
            // Dahua and its sub-brands use 37777 as the default port, while Hikvision and its
            // sub-brands use 8000.
            _selectedBrand = "Dahua";
            _selectedSubBrand = "";
            UpdateBrandButtonText();

            // Varsayılan port Dahua
            SetDefaultPort("37777");
        }

        /// <summary>
        /// Dahua > Imou seçildi
        /// </summary>
        private void SubBrand_Imou_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Dahua";
            _selectedSubBrand = "Imou";
            UpdateBrandButtonText();
            SetDefaultPort("37777");
        }

        /// <summary>
        /// Dahua > Cooper seçildi
        /// </summary>
        private void SubBrand_Cooper_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Dahua";
            _selectedSubBrand = "Cooper";
            UpdateBrandButtonText();
            SetDefaultPort("37777");
        }

        /// <summary>
        /// Dahua > WizSense seçildi
        /// </summary>
        private void SubBrand_WizSense_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Dahua";
            _selectedSubBrand = "WizSense";
            UpdateBrandButtonText();
            SetDefaultPort("37777");
        }

        /// <summary>
        /// Dahua > WizMind seçildi
        /// </summary>
        private void SubBrand_WizMind_Click(object sender, RoutedEventArgs e)
        {
            _selectedBrand = "Dahua";
            _selectedSubBrand = "WizMind";
            UpdateBrandButtonText();
            SetDefaultPort("37777");
        }

        /// <summary>
        /// Port alanı boşsa veya varsayılan değerdeyse güncelle
        /// </summary>
        private void SetDefaultPort(string defaultPort)
        {
            // Trimming means a port of only spaces counts as empty.
            var currentPort = txtSettingsPort.Text.Trim();
            // Eğer port boşsa veya önceki marka varsayılanıysa yeni varsayılanı ata
            if (string.IsNullOrEmpty(currentPort) || currentPort == "8000" || currentPort == "37777")
            {
                // Only an empty port or one of the two brand defaults is replaced. For example,
                // "8000" becomes "37777" when switching to Dahua, but a custom "9000" is kept.
                txtSettingsPort.Text = defaultPort;
            }
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Marka seçili mi?
                if (string.IsNullOrEmpty(_selectedBrand))
                {
                    // Checks run in order: brand, IP, username, branch name, ID present, then ID
                    // valid. The first failure shows a warning and returns, leaving the window
                    // open with nothing saved.
                    MessageBox.Show(
                        "Lütfen DVR markası seçin!",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // IP adresi boş mu?
                if (string.IsNullOrWhiteSpace(txtSettingsIP.Text))
                {
                    MessageBox.Show(
                        "IP adresi boş olamaz!",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Username boş mu?
                if (string.IsNullOrWhiteSpace(txtSettingsUsername.Text))
                {
                    MessageBox.Show(
                        "Kullanıcı adı boş olamaz!",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Şube Adı boş mu?
                if (string.IsNullOrWhiteSpace(txtSettingsStoreName.Text))
                {
                    MessageBox.Show(
                        "Şube Adı boş olamaz!",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Store ID boş mu?
                if (string.IsNullOrWhiteSpace(txtSettingsStoreId.Text))
                {
                    // The message asks the user to enter the same ID as the one in the mobile app
                    // on their phone.
                    MessageBox.Show(
                        "Şube ID boş olamaz!\n\nTelefonunuzdaki mobil uygulama ile aynı ID'yi girmelisiniz.",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Store ID geçerli sayı mı?
                int storeIdValue = 0;
                // "12" parses to 12. "0", "-3", "12a" and values above int.MaxValue all fail this
                // check.
                if (!int.TryParse(txtSettingsStoreId.Text.Trim(), out storeIdValue) || storeIdValue <= 0)
                {
                    MessageBox.Show(
                        "Şube ID geçerli bir sayı olmalıdır!",
                        "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reads from whichever control is currently shown, because the hidden one may be
                // stale after edits.
                string password = _passwordVisible
                    ? txtSettingsPasswordVisible.Text
                    : txtSettingsPassword.Password;

                // Text fields are trimmed, but the password is passed exactly as typed.
                DvrSettingsManager.Save(
                    txtSettingsIP.Text.Trim(),
                    txtSettingsPort.Text.Trim(),
                    txtSettingsUsername.Text.Trim(),
                    password,
                    storeIdValue,
                    txtSettingsStoreName.Text.Trim(),
                    _selectedBrand,
                    _selectedSubBrand
                );

                // The summary reads values back from the controls and adds " / sub-brand" only
                // when one is set. It tells the user to restart or reconnect for the changes to
                // apply.
                MessageBox.Show(
                    $"✅ DVR ayarları kaydedildi!\n\n" +
                    $"📷 Marka: {_selectedBrand}" +
                    (string.IsNullOrEmpty(_selectedSubBrand) ? "" : $" / {_selectedSubBrand}") +
                    $"\n📡 IP: {txtSettingsIP.Text.Trim()}" +
                    $"\n🔌 Port: {txtSettingsPort.Text.Trim()}" +
                    $"\n" +
                    $"🏢 Şube: {txtSettingsStoreName.Text.Trim()} (ID: {storeIdValue})" +
                    $"\n\n" +
                    $"Değişikliklerin uygulanması için uygulamayı yeniden başlatın\n" +
                    $"veya ana ekrandan tekrar bağlanın.",
                    "Kaydedildi", MessageBoxButton.OK, MessageBoxImage.Information);

                // Lets a caller of ShowDialog see that saving succeeded. If the window was not
                // opened with ShowDialog, WPF throws here and the catch below reports it.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception thrown during validation, saving or closing is shown to the user,
                // and the dialog stays open.
                MessageBox.Show(
                    $"Kaydetme hatası: {ex.Message}",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
