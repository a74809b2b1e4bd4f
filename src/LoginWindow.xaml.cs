/*
 * Runs the sign-in screen. Credentials come from whichever password box is showing and are checked
 * first against a fixed admin pair, then against a user list kept as JSON in the per-user
 * application data folder. On success the main window is built, registered with the application
 * and shown, and only then is this window closed. The isPasswordVisible flag keeps the masked and
 * plain password boxes in step and decides which one is read. When PerformLogin runs with isAuto
 * set, failures show no message and credentials are not saved again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace HikvisionDVRViewer
{
    public partial class LoginWindow : Window
    {
        // SafeAlarmAI verileri için özel güvenli klasör yolu
        private static readonly string AppDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SafeAlarmAI");
        /// <summary>
        /// Internal so that other classes in the same assembly can reach the same user list file.
        /// </summary>
        internal static readonly string UsersFilePath = System.IO.Path.Combine(AppDataFolder, "users.json");

        /// <summary>
        /// True while the plain TextBox is shown instead of the PasswordBox. Every read of the
        /// password depends on it.
        /// </summary>
        private bool isPasswordVisible = false;

        public LoginWindow()
        {
            InitializeComponent();
            // Klasör yoksa oluştur
            if (!Directory.Exists(AppDataFolder))
            {
                // The folder is created up front, so later saves of users.json have a directory to
                // write into.
                Directory.CreateDirectory(AppDataFolder);
            }

            // İlk açılışta metin kutusunu sıfırla
            if (txtLoginPasswordVisible != null)
            {
                // Starts the two password boxes with the same content, so the first toggle has
                // nothing stale to copy.
                txtLoginPasswordVisible.Text = txtLoginPassword.Password;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) { }

        // Textbox'lardan Enter tuşu ile girişi tetikler
        private void LoginInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the username box only moves focus to the password box currently shown.
                // Enter in any other box sends the form.
                if (sender == txtLoginUsername)
                {
                    if (isPasswordVisible) txtLoginPasswordVisible.Focus();
                    else txtLoginPassword.Focus();
                    e.Handled = true;
                    return;
                }
                // KeyEventArgs is passed through as RoutedEventArgs. BtnLogin_Click does not use
                // it.
                BtnLogin_Click(sender, e);
                e.Handled = true;
            }
        }

        #region Arayüz İşlemleri

        private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // If any of the three controls is missing, the toggle does nothing and the flag is
            // left unchanged.
            if (txtLoginPassword == null || txtLoginPasswordVisible == null || btnTogglePassword == null) return;

            // Each branch copies the current text into the box about to appear before swapping
            // visibility. For example, typing "abc" while the password is shown and then hiding it
            // leaves "abc" in the PasswordBox.
            if (isPasswordVisible)
            {
                // Gizle
                txtLoginPassword.Password = txtLoginPasswordVisible.Text;
                txtLoginPassword.Visibility = Visibility.Visible;
                txtLoginPasswordVisible.Visibility = Visibility.Collapsed;
                btnTogglePassword.Content = "👁";
                btnTogglePassword.ToolTip = "Şifreyi göster";
                isPasswordVisible = false;
            }
            else
            {
                // Göster
                txtLoginPasswordVisible.Text = txtLoginPassword.Password;
                txtLoginPassword.Visibility = Visibility.Collapsed;
                txtLoginPasswordVisible.Visibility = Visibility.Visible;
                btnTogglePassword.Content = "🙈";
                btnTogglePassword.ToolTip = "Şifreyi gizle";
                isPasswordVisible = true;
            }
        }

        // Şifremi Unuttum Tıklaması
        private void TxtForgotPassword_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ForgotPasswordWindow fp = new ForgotPasswordWindow();
                // ShowDialog blocks here until the window closes.
                fp.ShowDialog(); // Üzerine tıklananların işlemesi için ShowDialog
            }
            catch (Exception ex)
            {
                MessageBox.Show("Pencere açılırken hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Giriş Yap Butonu Tıklaması
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The username is trimmed but the password is not, so leading or trailing spaces count
            // as part of the password.
            string username = txtLoginUsername.Text.Trim();
            string password = "";

            // Hangi alandaki şifrenin geçerli olacağını belirle
            if (isPasswordVisible && txtLoginPasswordVisible != null)
            {
                password = txtLoginPasswordVisible.Text;
            }
            else if (txtLoginPassword != null)
            {
                password = txtLoginPassword.Password;
            }

            // Boş alan kontrolü
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                // A username of only spaces becomes empty after Trim and lands here. A password of
                // only spaces does not.
                MessageBox.Show("⚠️ Lütfen tüm alanları doldurun!", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Giriş denemesi yap
            PerformLogin(username, password, false);
        }

        private bool PerformLogin(string username, string password, bool isAuto)
        {
            // Set by either the admin pair or a match in the stored user list. Only one of the two
            // checks runs.
            bool loginSuccess = false;

            // 1. ADMIN KONTROLÜ
            if (username == "admin" && password == "ADMIN_PASSWORD_PLACEHOLDER")
            {
                loginSuccess = true;
            }
            else
            {
                // 2. KAYITLI KULLANICI KONTROLÜ
                if (ValidateUser(username, password))
                {
                    loginSuccess = true;
                }
            }

            // 3. GİRİŞ SONUCUNA GÖRE İŞLEM YAP
            if (loginSuccess)
            {
                // Otomatik Giriş seçiliyse hatırla
                if (!isAuto && chkAutoLogin.IsChecked == true)
                {
                    // Credentials are stored only on a manual login with the box ticked. An
                    // automatic login never stores them again.
                    App.SaveAutoLogin(true, username, password);
                }

                // Ana Pencereyi Aç
                try
                {
                    // Hiding first lets the catch block bring the window back if building or
                    // showing the main window throws.
                    this.Hide(); // Login'i gizle
                    // The admin flag repeats the fixed-pair test. A stored user named admin with a
                    // different password therefore opens without admin rights.
                    MainWindow main = new MainWindow(username == "admin" && password == "ADMIN_PASSWORD_PLACEHOLDER"); // Admin yetkisiyle aç
                    ((App)Application.Current).SetMainWindow(main);
                    // The new window becomes the application's main window before this one closes.
                    Application.Current.MainWindow = main;
                    main.Show();
                    this.Close(); // Login'i kapat
                    return true;
                }
                catch (Exception ex)
                {
                    this.Show(); // Hata olursa tekrar göster
                    MessageBox.Show("Ana pencere hatası:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            else
            {
                if (!isAuto)
                {
                    // Automatic attempts fail silently. Only the false return value tells the
                    // caller.
                    MessageBox.Show("❌ Kullanıcı adı veya şifre hatalı!", "Giriş Başarısız", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return false;
            }
        }

        // JSON Veritabanından Kullanıcı Doğrulama
        private bool ValidateUser(string usernameOrEmail, string password)
        {
            // A missing user file means no registered users, and no message is shown.
            if (!File.Exists(UsersFilePath)) return false;

            try
            {
                // Güvenli Yükleme
                var loadResult = SecureJsonHelper.LoadWithStatus<UserList>(UsersFilePath);

                // A hash mismatch rejects the entire list. No user can match until the file is
                // restored.
                if (loadResult.Status == SecureJsonHelper.LoadStatus.HashMismatch)
                {
                    MessageBox.Show("⚠️ Güvenlik İhlali Tespit Edildi!\n\n" +
                        "'users.json' dosyası yetkisiz olarak değiştirilmiş.\n\n" +
                        "Kullanıcı listesi geçersiz sayıldı.\n" +
                        "Yetkili satıcınızla iletişime geçin.",
                        "Güvenlik Uyarısı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                var users = loadResult.Data;

                if (users?.Users != null)
                {
                    // The first entry whose username or email matches, ignoring case, and whose
                    // password verifies, wins.
                    foreach (var user in users.Users)
                    {
                        // Kullanıcı adı VEYA Email eşleşmesi ve şifre özeti eşleşmesi
                        if ((string.Equals(user.Username, usernameOrEmail, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(user.Email, usernameOrEmail, StringComparison.OrdinalIgnoreCase)) &&
                             PasswordHasher.Verify(password, user.Password))
                        {
                            // Düz metin kalmış eski şifre, ilk girişte özetiyle değiştirilir
                            if (!PasswordHasher.IsHashed(user.Password))
                            {
                                // A stored password that is not already hashed is replaced by the
                                // hash of the password that just matched. Later logins then check
                                // against the hash.
                                user.Password = PasswordHasher.Hash(password);
                                // A failed save is ignored. The login still succeeds, and the
                                // plain value stays on disk until a later save works.
                                try { SecureJsonHelper.Save(UsersFilePath, users); } catch { }
                            }
                            return true;
                        }
                    }
                }
            }
            catch { }

            // Reached when nothing matches, when the file holds no user list, or when loading or
            // checking threw inside the try block.
            return false;
        }

        // Kayıt Ol Butonu
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RegisterWindow rw = new RegisterWindow();
                // Modal, like the forgot-password window. The login window waits until
                // registration closes.
                rw.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata:\n" + ex.Message);
            }
        }
        #endregion
    }
}
