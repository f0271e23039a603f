using System;
using System.Windows;

namespace ParagonPlayer
{
    /// <summary>
    /// Shown at startup when no pairing is saved. A successful pair saves the credentials and
    /// closes with DialogResult true and <see cref="Result"/> set; Cancel or closing the window
    /// leaves Result null.
    /// </summary>
    public partial class PairingWindow : Window
    {
        public DeviceCredentials? Result { get; private set; }

        public PairingWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => PairingCodeBox.Focus();
        }

        private async void PairButton_Click(object sender, RoutedEventArgs e)
        {
            var code = PairingCodeBox.Text.Trim();
            if (code.Length == 0)
            {
                ErrorText.Text = "Enter a pairing code.";
                return;
            }

            PairButton.IsEnabled = false;
            ErrorText.Text = "Pairing...";
            try
            {
                var paired = await new PairingClient().PairAsync(code);
                var credentials = new DeviceCredentials(paired.DeviceId, paired.DeviceToken);
                DeviceCredentialStore.Save(credentials);
                PlayerLog.Write($"Pairing: paired as device {paired.DeviceId} (\"{paired.DeviceName}\", customer \"{paired.CustomerName}\").");
                Result = credentials;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // The user can correct the code and try again; nothing was saved.
                PlayerLog.Write($"Pairing: FAILED — {ex.Message}");
                ErrorText.Text = ex.Message;
                PairButton.IsEnabled = true;
            }
        }
    }
}
