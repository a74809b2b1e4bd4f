/*
 * Runs a two-step password reset: the user asks for a six-digit code mailed to a registered
 * address, then enters it to unlock a panel where a new password is set. BtnGetCaptcha_Click
 * creates the code, ties it to the address and an expiry time in fields, and mails it.
 * BtnNext_Click checks the typed code against those fields, records the verified address and swaps
 * the step panels. BtnChangePassword_Click then rewrites that user's stored password through
 * UpdatePassword, which loads and saves the user file shared with LoginWindow, while the toggle
 * handlers keep each password box and its plain-text twin in sync.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace HikvisionDVRViewer
{
    public partial class ForgotPasswordWindow : Window
    {
        /// <summary>
        /// Holds the code last sent; empty means no code is pending, because none was requested,
        /// sending failed, it expired or it was already used.
        /// </summary>
        private string captchaCode = "";
        /// <summary>
        /// The address the pending code was sent to, so a code can't be redeemed after a different
        /// address is typed into the email box.
        /// </summary>
        private string captchaEmail = "";
        /// <summary>
        /// UTC moment after which the pending code is rejected; stays at MinValue until the first
        /// code is issued.
        /// </summary>
        private DateTime captchaExpiresAt = DateTime.MinValue;
        /// <summary>
        /// Ten minutes, matching the validity stated in the email body.
        /// </summary>
        private static readonly TimeSpan CaptchaLifetime = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Set only after a correct code is entered; step two changes the password of this address,
        /// not of whatever the email box holds by then.
        /// </summary>
        private string verifiedEmail = "";
        /// <summary>
        /// These flags tell which control, the PasswordBox or its TextBox twin, currently holds the
        /// text the user is editing for each field.
        /// </summary>
        private bool isNewPasswordVisible = false;
        private bool isConfirmPasswordVisible = false;
        /// <summary>
        /// Same path as LoginWindow, so the reset edits the same user file that login reads.
        /// </summary>
        private static readonly string UsersFilePath = LoginWindow.UsersFilePath;

        // Email ayarları
        private const string SMTP_HOST = "smtp.gmail.com";
        /// <summary>
        /// Port 587 together with EnableSsl below means the connection is upgraded with STARTTLS
        /// before credentials are sent.
        /// </summary>
        private const int SMTP_PORT = 587;
        private const string SENDER_EMAIL = "melrifen@gmail.com";
        private const string SENDER_PASSWORD = "<SMTP_APP_PASSWORD>";

        public ForgotPasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Step one: validates the address, checks it is registered, issues a code and emails it.
        /// The code, address and expiry are stored before sending, so a failed send has to clear
        /// captchaCode again.
        /// </summary>
        private void BtnGetCaptcha_Click(object sender, RoutedEventArgs e)
        {
            string email = txtEmail.Text.Trim();

            // Only the presence of '@' is checked; a string like "a@" passes here and is then
            // stopped by the registered-user lookup.
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                MessageBox.Show("Lütfen geçerli bir e-posta adresi girin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Kullanıcı var mı kontrol et
            if (!CheckUserExists(email))
            {
                MessageBox.Show("Bu e-posta adresi ile kayıtlı bir kullanıcı bulunamadı!", 
                    "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Doğrulama kodu üret
            captchaCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
            captchaEmail = email;
            // A code issued at 14:00:00 UTC is accepted until 14:10:00 UTC.
            captchaExpiresAt = DateTime.UtcNow.Add(CaptchaLifetime);

            // Loading göster
            MessageBox.Show("📧 Doğrulama kodu e-posta adresinize gönderiliyor...\n\nLütfen bekleyin.",
                "Gönderiliyor", MessageBoxButton.OK, MessageBoxImage.Information);

            // ✅ E-posta gönder
            bool emailSent = SendVerificationEmail(email, captchaCode);

            // The send runs synchronously on the UI thread and can take up to the 30-second
            // timeout set in SendVerificationEmail; on failure that method has already shown its
            // own error box.
            if (emailSent)
            {
                MessageBox.Show($"✅ Doğrulama kodu e-posta adresinize gönderildi!\n\n📧 E-posta: {email}\n\nLütfen e-posta kutunuzu kontrol edin.",
                    "Kod Gönderildi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"❌ E-posta gönderilemedi!\n\nLütfen internet bağlantınızı kontrol edin.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // With the code cleared, BtnNext_Click rejects every entry until a new code is
                // sent successfully.
                captchaCode = "";
            }
        }

        /// <summary>
        /// Step two gate. Checks run in this order: empty inputs, expiry, then code and address
        /// match; the first failing check shows its message and stops.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            string email = txtEmail.Text.Trim();
            string captcha = txtCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(email))
            {
                MessageBox.Show("Lütfen e-posta adresinizi girin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(captcha))
            {
                MessageBox.Show("Lütfen doğrulama kodunu girin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Expiry is tested only while a code is pending; an expired code is cleared, so later
            // attempts fail as wrong codes until a new one is requested.
            if (!string.IsNullOrEmpty(captchaCode) && DateTime.UtcNow > captchaExpiresAt)
            {
                captchaCode = "";
                MessageBox.Show("❌ Doğrulama kodunun süresi doldu!\n\nLütfen yeni bir kod isteyin.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (captcha != captchaCode || !email.Equals(captchaEmail, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("❌ Doğrulama kodu hatalı!\n\nLütfen e-postanızdaki kodu kontrol edip tekrar deneyin.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            verifiedEmail = email;
            // Clearing makes each code single-use.
            captchaCode = "";

            // Greys the step-one indicator and highlights step two in the same accent colour used
            // in the email.
            borderStep1.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#CCCCCC"));
            borderStep2.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF6B4A"));

            // Content panels and button rows are swapped together; none of these handlers ever
            // shows step one again.
            panelStep1.Visibility = Visibility.Collapsed;
            panelStep2.Visibility = Visibility.Visible;

            panelStep1Buttons.Visibility = Visibility.Collapsed;
            panelStep2Buttons.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reads from whichever control the toggle flags mark as current, because the hidden twin
        /// may hold stale text.
        /// </summary>
        private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            string newPassword = isNewPasswordVisible ? txtNewPasswordVisible.Text : txtNewPassword.Password;
            string confirmPassword = isConfirmPasswordVisible ? txtConfirmPasswordVisible.Text : txtConfirmPassword.Password;

            // The only rule is a minimum of 8 characters; a 7-character entry such as "1234567" is
            // rejected.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            {
                MessageBox.Show("Yeni şifre en az 8 karakter olmalıdır!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newPassword != confirmPassword)
            {
                MessageBox.Show("Şifreler eşleşmiyor!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Uses verifiedEmail from step one rather than the email box; the window closes only
            // on success, so a failed save can be retried.
            if (UpdatePassword(verifiedEmail, newPassword))
            {
                MessageBox.Show("✅ Şifreniz başarıyla değiştirildi!\n\nYeni şifrenizle giriş yapabilirsiniz.",
                    "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            else
            {
                MessageBox.Show("❌ Şifre değiştirme sırasında bir hata oluştu!", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the text into the control about to be shown before swapping visibility, so typed
        /// text survives toggling in both directions.
        /// </summary>
        private void BtnToggleNewPassword_Click(object sender, RoutedEventArgs e)
        {
            if (isNewPasswordVisible)
            {
                txtNewPassword.Password = txtNewPasswordVisible.Text;
                txtNewPassword.Visibility = Visibility.Visible;
                txtNewPasswordVisible.Visibility = Visibility.Collapsed;
                btnToggleNewPassword.Content = "👁";
                isNewPasswordVisible = false;
            }
            else
            {
                txtNewPasswordVisible.Text = txtNewPassword.Password;
                txtNewPassword.Visibility = Visibility.Collapsed;
                txtNewPasswordVisible.Visibility = Visibility.Visible;
                btnToggleNewPassword.Content = "🙈";
                isNewPasswordVisible = true;
            }
        }

        /// <summary>
        /// Same swap as for the new-password field, applied to the confirmation field and its own
        /// flag.
        /// </summary>
        private void BtnToggleConfirmPassword_Click(object sender, RoutedEventArgs e)
        {
            if (isConfirmPasswordVisible)
            {
                txtConfirmPassword.Password = txtConfirmPasswordVisible.Text;
                txtConfirmPassword.Visibility = Visibility.Visible;
                txtConfirmPasswordVisible.Visibility = Visibility.Collapsed;
                btnToggleConfirmPassword.Content = "👁";
                isConfirmPasswordVisible = false;
            }
            else
            {
                txtConfirmPasswordVisible.Text = txtConfirmPassword.Password;
                txtConfirmPassword.Visibility = Visibility.Collapsed;
                txtConfirmPasswordVisible.Visibility = Visibility.Visible;
                btnToggleConfirmPassword.Content = "🙈";
                isConfirmPasswordVisible = true;
            }
        }

        // ==================== YARDIMCI METODLAR ====================

        private bool CheckUserExists(string email)
        {
            // No file means no registered users, so the lookup reports false.
            if (!File.Exists(UsersFilePath))
                return false;

            // Any load or parse failure is swallowed and treated as "user not found", so step one
            // shows the unregistered-address warning.
            try
            {
                var userList = SecureJsonHelper.Load<UserList>(UsersFilePath);

                if (userList?.Users != null)
                {
                    foreach (var user in userList.Users)
                    {
                        // Ordinal comparison ignoring case; the loop stops at the first match.
                        if (string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true only when a matching user was found and the list was saved; a missing file,
        /// no match or any exception returns false.
        /// </summary>
        private bool UpdatePassword(string email, string newPassword)
        {
            if (!File.Exists(UsersFilePath))
                return false;

            try
            {
                var userList = SecureJsonHelper.Load<UserList>(UsersFilePath);

                if (userList?.Users != null)
                {
                    foreach (var user in userList.Users)
                    {
                        if (string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                        {
                            // Stores the result of PasswordHasher.Hash rather than the raw text,
                            // then saves the whole list back; only the first matching user is
                            // changed.
                            user.Password = PasswordHasher.Hash(newPassword);
                            SecureJsonHelper.Save(UsersFilePath, userList);
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        // ✅ GERÇEK E-POSTA GÖNDERME
        private bool SendVerificationEmail(string toEmail, string code)
        {
            // Any exception while building or sending the message is shown to the user and turned
            // into false.
            try
            {
                // E-posta mesajı oluştur
                using MailMessage mail = new MailMessage();
                mail.From = new MailAddress(SENDER_EMAIL, "MelriFen");
                mail.To.Add(toEmail);
                mail.Subject = "🔐 Şifre Sıfırlama - Doğrulama Kodu";
                // The code is interpolated into the HTML body as it stands; it comes from an
                // integer's ToString, so it holds only digits.
                mail.IsBodyHtml = true;
                mail.Priority = MailPriority.High; // ✅ Yüksek öncelik ekle

                // HTML içerik
                mail.Body = $@"
                    <!DOCTYPE html>
                    <html>
                    <body style='font-family: Arial, sans-serif; background: #f5f5f5; padding: 20px;'>
                        <div style='max-width: 600px; margin: 0 auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 2px 10px rgba(0,0,0,0.1);'>
                            <div style='background: linear-gradient(135deg, #FF6B4A 0%, #FF8A6A 100%); padding: 30px; text-align: center;'>
                                <h1 style='color: white; margin: 0;'>🔐 Şifre Sıfırlama</h1>
                                <p style='color: white; margin: 10px 0 0 0;'>Hikvision DVR Viewer</p>
                            </div>
                            
                            <div style='padding: 40px 30px;'>
                                <h2 style='color: #333; margin: 0 0 20px 0;'>Şifre Sıfırlama Talebi</h2>
                                <p style='color: #666; line-height: 1.8; margin: 0 0 25px 0;'>
                                    Şifrenizi sıfırlamak için aşağıdaki <strong>doğrulama kodunu</strong> kullanın:
                                </p>
                                
                                <div style='background: linear-gradient(135deg, #FF6B4A 0%, #FF8A6A 100%); 
                                            padding: 30px; 
                                            text-align: center; 
                                            border-radius: 12px; 
                                            margin: 30px 0;
                                            box-shadow: 0 4px 15px rgba(255, 107, 74, 0.3);'>
                                    <div style='font-size: 42px; 
                                                font-weight: bold; 
                                                color: white; 
                                                letter-spacing: 12px;
                                                text-shadow: 2px 2px 4px rgba(0,0,0,0.2);'>
                                        {code}
                                    </div>
                                </div>
                                
                                <div style='background: #fff3cd; border-left: 4px solid #ffc107; padding: 15px; margin: 25px 0; border-radius: 4px;'>
                                    <p style='margin: 0; color: #856404; font-size: 14px;'>
                                        ⚠️ <strong>Önemli:</strong> Bu kod <strong>10 dakika</strong> geçerlidir.
                                    </p>
                                </div>
                                
                                <p style='color: #666; line-height: 1.8; margin: 25px 0 0 0; font-size: 14px;'>
                                    Kodu girdikten sonra yeni şifrenizi belirleyebileceksiniz.
                                </p>
                            </div>
                            
                            <div style='background: #f8f9fa; padding: 20px; border-top: 1px solid #e0e0e0;'>
                                <p style='color: #999; font-size: 13px; margin: 0; text-align: center;'>
                                    🔒 Bu talebi siz yapmadıysanız, bu e-postayı dikkate almayın.
                                </p>
                            </div>
                            
                            <div style='background: #333; padding: 20px; text-align: center;'>
                                <p style='color: #999; font-size: 12px; margin: 0;'>
                                    © 2026 LORLATEC - Tüm hakları saklıdır.
                                </p>
                            </div>
                        </div>
                    </body>
                    </html>
                ";

                // SMTP istemcisi oluştur
                using SmtpClient smtp = new SmtpClient(SMTP_HOST, SMTP_PORT)
                {
                    Credentials = new NetworkCredential(SENDER_EMAIL, SENDER_PASSWORD),
                    EnableSsl = true,
                    Timeout = 30000 // 30 saniye timeout
                };

                // E-postayı gönder
                smtp.Send(mail);

                // True means SmtpClient.Send returned without error, that is, the server accepted
                // the message; it says nothing about delivery to the inbox.
                return true;
            }
            catch (Exception ex)
            {
                // Hata detaylı göster
                MessageBox.Show($"❌ E-posta gönderme hatası:\n\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // On false the caller clears the pending code, so the unsent code can never be
                // redeemed.
                return false;
            }
        }
    }
}
