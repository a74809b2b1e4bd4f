/*
 * Runs a registration window that creates an account only after an emailed code proves the
 * address. Requesting a code checks that the address is not already registered, stores the address
 * in pendingEmail and the code in captchaCode, then sends the code over SMTP. Registering checks
 * the form, requires the typed code and the current address to match those two fields, then
 * appends a new user with a hashed password to the users file through SecureJsonHelper. A code
 * must therefore be requested before registering, and any later change to the email field makes
 * the registration fail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HikvisionDVRViewer
{
    public partial class RegisterWindow : Window
    {
        /// <summary>
        /// Each flag records which of a pair of controls (masked PasswordBox or plain TextBox) is
        /// shown and holds the current value, so the register handler knows which one to read.
        /// </summary>
        private bool isPasswordVisible = false;
        private bool isPasswordConfirmVisible = false;
        /// <summary>
        /// Stays empty until a code is sent successfully and is emptied again when sending fails.
        /// </summary>
        private string captchaCode = "";
        /// <summary>
        /// Points at the same file LoginWindow uses, so an account saved here is the one login
        /// later reads.
        /// </summary>
        private static readonly string UsersFilePath = LoginWindow.UsersFilePath;
        /// <summary>
        /// The address the current code was sent to, so registration can refuse a code that was
        /// requested for a different address.
        /// </summary>
        private string pendingEmail = "";

        // GMAIL AYARLARI
        private const string SMTP_HOST = "smtp.gmail.com";
        /// <summary>
        /// With EnableSsl set on the client, port 587 means the connection starts in plain text and
        /// is upgraded to TLS with STARTTLS before the credentials are sent.
        /// </summary>
        private const int SMTP_PORT = 587;
        private const string SENDER_EMAIL = "sender@mail.example";
        private const string SENDER_PASSWORD = "YOUR_SMTP_APP_PASSWORD";

        public RegisterWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Before switching controls, copies the value into the control about to appear, so the
        /// visible one always holds the latest text. The hidden one may go stale until the next
        /// toggle.
        /// </summary>
        private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            if (isPasswordVisible)
            {
                txtPassword.Password = txtPasswordVisible.Text;
                txtPassword.Visibility = Visibility.Visible;
                txtPasswordVisible.Visibility = Visibility.Collapsed;
                isPasswordVisible = false;
            }
            else
            {
                txtPasswordVisible.Text = txtPassword.Password;
                txtPassword.Visibility = Visibility.Collapsed;
                txtPasswordVisible.Visibility = Visibility.Visible;
                isPasswordVisible = true;
            }
        }

        /// <summary>
        /// Works like the password toggle, for the confirmation field and its own flag.
        /// </summary>
        private void BtnTogglePasswordConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (isPasswordConfirmVisible)
            {
                txtPasswordConfirm.Password = txtPasswordConfirmVisible.Text;
                txtPasswordConfirm.Visibility = Visibility.Visible;
                txtPasswordConfirmVisible.Visibility = Visibility.Collapsed;
                isPasswordConfirmVisible = false;
            }
            else
            {
                txtPasswordConfirmVisible.Text = txtPasswordConfirm.Password;
                txtPasswordConfirm.Visibility = Visibility.Collapsed;
                txtPasswordConfirmVisible.Visibility = Visibility.Visible;
                isPasswordConfirmVisible = true;
            }
        }

        private void BtnGetCaptcha_Click(object sender, RoutedEventArgs e)
        {
            string email = txtEmail.Text.Trim();

            // A light check only: any non-empty text that contains an @ is accepted, for example
            // "a@b".
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                MessageBox.Show(
                    "Lütfen önce geçerli bir e-posta adresi girin!",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Kullanıcı zaten kayıtlı mı kontrol et
            if (CheckUserExists(email))
            {
                MessageBox.Show(
                    "Bu e-posta adresi ile zaten kayıtlı bir kullanıcı var!",
                    "Uyarı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The address is saved before the code is generated. The next statement draws the code
            // from a cryptographic generator, and because GetInt32's upper bound is exclusive the
            // code is always six digits, from 100000 to 999998.
            pendingEmail = email;

            // CAPTCHA kodu oluştur
            captchaCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();

            // E-posta gönder
            MessageBox.Show(
                "📧 Doğrulama kodu e-posta adresinize gönderiliyor...\n\nLütfen bekleyin.",
                "Gönderiliyor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // SmtpClient.Send is synchronous, so this call blocks the UI thread until the mail is
            // sent or the 30-second timeout ends.
            bool emailSent = SendVerificationEmail(email, captchaCode);

            if (emailSent)
            {
                MessageBox.Show(
                    $"✅ Doğrulama kodu e-posta adresinize gönderildi!\n\n📧 E-posta: {email}\n\nLütfen e-posta kutunuzu kontrol edin.",
                    "Kod Gönderildi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "❌ E-posta gönderilemedi!\n\nLütfen internet bağlantınızı ve e-posta ayarlarınızı kontrol edin.",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Clearing the code means nothing typed can match it, because BtnRegister_Click
                // rejects an empty entry before it compares codes.
                captchaCode = "";
            }
        }

        /// <summary>
        /// Returns true only when Send completes without an exception. Any failure shows its own
        /// error box and returns false, so the caller then shows a second, general error.
        /// </summary>
        private bool SendVerificationEmail(string toEmail, string code)
        {
            try
            {
                using MailMessage mail = new MailMessage();
                mail.From = new MailAddress(SENDER_EMAIL, "Safe Alarm AI");
                mail.To.Add(toEmail);
                mail.Subject = "🎉 Hoş Geldiniz - Safe Alarm AI Doğrulama";
                mail.IsBodyHtml = true;
                mail.Priority = MailPriority.High;

                // A verbatim interpolated string. The HTML uses single-quoted attributes so no
                // quotes need escaping, and the code is inserted into the large centred block.
                string htmlBody = $@"
                    <!DOCTYPE html>
                    <html>
                    <body style='font-family: Arial, sans-serif; background: #f5f5f5; padding: 20px;'>
                        <div style='max-width: 600px; margin: 0 auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 2px 10px rgba(0,0,0,0.1);'>
                            <div style='background: linear-gradient(135deg, #2196F3 0%, #21CBF3 100%); padding: 30px; text-align: center;'>
                                <h1 style='color: white; margin: 0;'>🎉 Hoş Geldiniz!</h1>
                                <p style='color: white; margin: 10px 0 0 0; font-weight: bold;'>Safe Alarm AI</p>
                            </div>
                            
                            <div style='padding: 40px 30px;'>
                                <h2 style='color: #333; margin: 0 0 20px 0;'>Hesap Doğrulaması</h2>
                                <p style='color: #666; line-height: 1.8; margin: 0 0 25px 0;'>
                                    Safe Alarm AI güvenliğine adım atmak için aşağıdaki <strong>CAPTCHA kodunu</strong> kullanın:
                                </p>
                                
                                <div style='background: #E3F2FD; 
                                            padding: 30px; 
                                            text-align: center; 
                                            border-radius: 12px; 
                                            margin: 30px 0;
                                            border: 2px solid #2196F3;'>
                                    <div style='font-size: 42px; 
                                                font-weight: bold; 
                                                color: #1976D2; 
                                                letter-spacing: 12px;'>
                                        {code}
                                    </div>
                                </div>
                                
                                <div style='background: #fff3cd; border-left: 4px solid #ffc107; padding: 15px; margin: 25px 0; border-radius: 4px;'>
                                    <p style='margin: 0; color: #856404; font-size: 14px;'>
                                        ⚠️ <strong>Önemli:</strong> Bu kod <strong>10 dakika</strong> geçerlidir.
                                    </p>
                                </div>
                            </div>
                            
                            <div style='background: #333; padding: 20px; text-align: center;'>
                                <p style='color: #999; font-size: 12px; margin: 0;'>
                                    © 2026 Safe Alarm AI - Tüm hakları saklıdır.
                                </p>
                            </div>
                        </div>
                    </body>
                    </html>
                ";

                mail.Body = htmlBody;

                using SmtpClient smtp = new SmtpClient(SMTP_HOST, SMTP_PORT);
                // The SMTP account signs in as the same address that appears in the From header.
                smtp.Credentials = new NetworkCredential(SENDER_EMAIL, SENDER_PASSWORD);
                smtp.EnableSsl = true;
                smtp.Timeout = 30000;

                smtp.Send(mail);
                return true;
            }
            catch (Exception ex)
            {
                // ex.Message is shown to the user as it stands, for example an authentication or
                // timeout message from the mail server.
                MessageBox.Show(
                    $"❌ E-posta gönderme hatası:\n\n{ex.Message}",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the file exists, loads without error and has a user whose Email
        /// matches, ignoring case. A missing file, an empty list or any load exception counts as
        /// not registered.
        /// </summary>
        private bool CheckUserExists(string email)
        {
            if (!File.Exists(UsersFilePath))
                return false;

            try
            {
                // Load may return null, and so may the Users property, so both are checked with
                // null-aware operators before the loop.
                UserList? userList = SecureJsonHelper.Load<UserList>(UsersFilePath);

                if (userList?.Users != null)
                {
                    foreach (User user in userList.Users)
                    {
                        if (string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first one that fails shows a message and returns:
        /// country, email shape, password length, confirmation, code present, code match, email
        /// unchanged, terms accepted. The user is saved only after all of them pass.
        /// </summary>
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem? selectedCountry = cmbCountry.SelectedItem as ComboBoxItem;
            // Empty when no item is selected, which the first check then rejects.
            string country = selectedCountry?.Content.ToString() ?? "";
            string email = txtEmail.Text.Trim();
            // Reads from the control that is currently visible, because only that one is certain
            // to hold what the user last typed.
            string password = isPasswordVisible ? txtPasswordVisible.Text : txtPassword.Password;
            string passwordConfirm = isPasswordConfirmVisible ? txtPasswordConfirmVisible.Text : txtPasswordConfirm.Password;
            string captcha = txtCaptcha.Text.Trim();

            if (string.IsNullOrEmpty(country))
            {
                MessageBox.Show("Lütfen ülke/bölge seçin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                MessageBox.Show("Lütfen geçerli bir e-posta adresi girin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Length counts UTF-16 characters, so a seven-letter password is rejected and an
            // eight-letter one passes.
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                MessageBox.Show("Şifre en az 8 karakter olmalıdır!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (password != passwordConfirm)
            {
                MessageBox.Show("Şifreler eşleşmiyor!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(captcha))
            {
                MessageBox.Show("Lütfen e-postanıza gelen CAPTCHA kodunu girin!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Compared exactly after trimming, so " 123456 " typed for the code 123456 still
            // matches.
            if (captcha != captchaCode)
            {
                MessageBox.Show(
                    "❌ CAPTCHA kodu hatalı!",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Links the code to the address it was sent to. Changing the email field after
            // requesting a code, even only its letter case, makes registration fail here.
            if (email != pendingEmail)
            {
                MessageBox.Show(
                    "❌ E-posta adresi değiştirilmiş!",
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // IsChecked is a nullable bool, so this rejects both unchecked (false) and
            // indeterminate (null).
            if (chkTerms.IsChecked != true)
            {
                MessageBox.Show("⚠️ Hizmet Koşulları ve Gizlilik Politikası'nı kabul etmelisiniz!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SaveUser returns false both for a duplicate address and for any exception, so one
            // message covers both cases.
            if (SaveUser(email, password, country))
            {
                MessageBox.Show(
                    $"✅ Kayıt başarılı!\n\n" +
                    $"📧 E-posta: {email}\n\n" +
                    $"Şimdi giriş yapabilirsiniz.",
                    "Başarılı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The window closes only after a successful save. On failure it stays open with
                // every field intact.
                this.Close();
            }
            else
            {
                MessageBox.Show("Kayıt sırasında bir hata oluştu veya bu e-posta zaten kayıtlı!", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the existing list or starts a new one, refuses an exact duplicate Email, appends
        /// the new user and writes the whole list back. Returns false on a duplicate or on any
        /// exception during load or save.
        /// </summary>
        private bool SaveUser(string email, string password, string country)
        {
            try
            {
                UserList userList;

                if (File.Exists(UsersFilePath))
                {
                    // If the file loads as null, an empty list is used, so a new user can still be
                    // saved.
                    userList = SecureJsonHelper.Load<UserList>(UsersFilePath) ?? new UserList();

                    foreach (User user in userList.Users)
                    {
                        // Uses plain ordinal equality, so only exact duplicates with the same
                        // letter case are caught here.
                        if (user.Email == email)
                            return false;
                    }
                }
                else
                {
                    userList = new UserList();
                }

                User newUser = new User
                {
                    FullName = email.Split('@')[0],
                    Username = email,
                    Email = email,
                    Password = PasswordHasher.Hash(password),
                    Country = country,
                    Phone = "",
                    CreatedDate = DateTime.Now
                };

                userList.Users.Add(newUser);

                // Rewrites the whole file with the updated list. If writing throws, the catch
                // returns false and nothing is reported as saved.
                SecureJsonHelper.Save(UsersFilePath, userList);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void TxtBackToLogin_Click(object sender, MouseButtonEventArgs e)
        {
            // Closing the window is the only way back, and no user data is saved.
            this.Close();
        }

        private void TermsLink_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog makes the window modal, so registration is blocked until it closes. The
            // "terms" argument chooses which text TermsWindow shows.
            TermsWindow tw = new TermsWindow("terms");
            tw.ShowDialog();
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            // Same as the terms link, but passes "privacy".
            TermsWindow tw = new TermsWindow("privacy");
            tw.ShowDialog();
        }
    }
}
