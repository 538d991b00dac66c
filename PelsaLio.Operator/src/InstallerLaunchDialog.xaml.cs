/*
 * Modal prompt for an installer path. Launch closes the dialog with true only when the trimmed
 * path is not blank; otherwise it shows an inline error and stays open. Cancel returns false.
 */
using System.Windows;

namespace PelsaLio.Operator;

public partial class InstallerLaunchDialog : Window
{
    public InstallerLaunchDialog()
    {
        InitializeComponent();
    }

    public string InstallerPath => InstallerPathBox.Text.Trim();

    private void LaunchButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(InstallerPath))
        {
            ErrorText.Text = "Введите полный путь к установщику.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
