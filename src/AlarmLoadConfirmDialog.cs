/*
 * Asks whether to change an alarm schedule found from an earlier setup, showing its start time,
 * end time and days. Yes sets DialogResult to true and No sets it to false, and both record the
 * checkbox in DontShowAgain before closing.
 */
using System.Windows;

namespace HikvisionDVRViewer
{
    public partial class AlarmLoadConfirmDialog : Window
    {
        /// <summary>
        /// Set only by the two buttons; closing the window any other way leaves it false.
        /// </summary>
        public bool DontShowAgain { get; private set; } = false;

        public AlarmLoadConfirmDialog(string startTime, string endTime, string dayNames)
        {
            InitializeComponent();
            
            txtMessage.Text = 
                $"📋 Önceden kurduğunuz bir alarm zamanlayıcısı bulundu:\n\n" +
                $"⏰ Başlangıç: {startTime}\n" +
                $"⏰ Bitiş: {endTime}\n" +
                $"📅 Günler: {dayNames}\n\n" +
                $"Bu alarmı değiştirmek istiyor musunuz?\n" +
                $"\"Hayır\" derseniz alarm kaldığı yerden devam eder.";
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so a null value counts as unchecked.
            DontShowAgain = chkDontShow.IsChecked == true;
            DialogResult = true;
            Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            DontShowAgain = chkDontShow.IsChecked == true;
            DialogResult = false;
            Close();
        }
    }
}
