/*
 * Shows a terms or privacy heading, chosen by the kind argument, and closes on its button.
 */
using System.Windows;

namespace HikvisionDVRViewer
{
    public partial class TermsWindow : Window
    {
        /// <param name="kind">"terms" = Hizmet Koşulları, "privacy" = Gizlilik Politikası</param>
        public TermsWindow(string kind)
        {
            InitializeComponent();
            // Any kind other than "privacy", null included, shows the terms heading.
            string heading = kind == "privacy" ? "Gizlilik Politikası" : "Hizmet Koşulları";
            Title = heading;
            txtHeading.Text = heading;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
