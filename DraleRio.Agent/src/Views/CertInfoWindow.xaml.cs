/*
 * Shows the details of the imported certificate over its view-model, and opens Windows' own
 * certificate viewer for the certificate's DER when asked.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;
using DraleRio.Core;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class CertInfoWindow
{
    private readonly byte[]? _der;

    public CertInfoWindow(CertInfoViewModel vm, byte[]? der)
    {
        InitializeComponent();
        DataContext = vm;
        _der = der;
        // Without the certificate's bytes there is nothing for Windows' viewer to show.
        if (der is not { Length: > 0 }) WindowsDetailsButton.Visibility = Visibility.Collapsed;
    }

    private void WindowsDetails_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(_der!);
            X509Certificate2UI.DisplayCertificate(cert, new WindowInteropHelper(this).Handle);
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, Localizer.L("msg.somethingWrong"), Localizer.L("err.openCertViewer", ex.Message));
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
