/*
 * A WPF window that collects the fields of a certificate or key request, runs the generation
 * service on a worker thread and shows the outputs in preview tabs. Changing the purpose combo box
 * prefills the fields and shows or hides them for that purpose. The generate handler then reads
 * the form into a CertificateRequestModel and stores the returned result in _lastResult. The
 * export handler works only from that stored result, so a generation has to succeed before
 * anything can be saved.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CYNOVIA.Core.Services;

namespace DaldeNor.Dialogs
{
    public partial class CertificateGeneratorDialog : Window
    {
        /// <summary>
        /// Null until the first generation succeeds. A later failed generation leaves it unchanged,
        /// so the previous result can still be exported.
        /// </summary>
        private GeneratedCertificateResult? _lastResult;

        public CertificateGeneratorDialog()
        {
            InitializeComponent();
            // Runs only after InitializeComponent, because the named controls it touches exist
            // only from then on. It sets the initial layout for whichever purpose the XAML
            // preselects.
            UpdateFormForPurpose();
        }

        private void CmbPurpose_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded guard skips selection changes raised before the window is loaded, such
            // as an initial selection applied while InitializeComponent runs. The constructor
            // covers that initial state itself.
            if (IsLoaded) UpdateFormForPurpose();
        }

        /// <summary>
        /// Each call overwrites whatever the user typed into the name field, and the email field
        /// too for every purpose except CompanyServer and RootCa. Hidden fields keep their text.
        /// </summary>
        private void UpdateFormForPurpose()
        {
            var purpose = GetSelectedPurpose();
            // Only the SSH case relabels the email field, so the label is reset first; otherwise
            // the SSH caption would stay after switching to another purpose.
            LblEmail.Text = "E-mail:";

            switch (purpose)
            {
                case CertificatePurpose.PersonalMail:
                    TxtCommonName.Text = "Karel Dvořák";
                    TxtEmail.Text = "karel.dvorak@company.example";
                    LblEmail.Visibility = Visibility.Visible; TxtEmail.Visibility = Visibility.Visible;
                    LblOrg.Visibility = Visibility.Collapsed; TxtOrganization.Visibility = Visibility.Collapsed;
                    LblOrgUnit.Visibility = Visibility.Collapsed; TxtOrgUnit.Visibility = Visibility.Collapsed;
                    PnlSan.Visibility = Visibility.Collapsed;
                    break;

                case CertificatePurpose.CompanyMail:
                    TxtCommonName.Text = "Karel Dvořák";
                    TxtEmail.Text = "karel.dvorak@company.example";
                    LblEmail.Visibility = Visibility.Visible; TxtEmail.Visibility = Visibility.Visible;
                    LblOrg.Visibility = Visibility.Visible; TxtOrganization.Visibility = Visibility.Visible;
                    LblOrgUnit.Visibility = Visibility.Visible; TxtOrgUnit.Visibility = Visibility.Visible;
                    PnlSan.Visibility = Visibility.Collapsed;
                    break;

                case CertificatePurpose.PersonalSsh:
                    TxtCommonName.Text = Environment.UserName;
                    // The SSH key comment defaults to the current user and machine name in
                    // user@host form.
                    TxtEmail.Text = Environment.UserName + "@" + Environment.MachineName;
                    LblEmail.Text = "Komentář pro SSH klíč (user@host):";
                    LblEmail.Visibility = Visibility.Visible; TxtEmail.Visibility = Visibility.Visible;
                    LblOrg.Visibility = Visibility.Collapsed; TxtOrganization.Visibility = Visibility.Collapsed;
                    LblOrgUnit.Visibility = Visibility.Collapsed; TxtOrgUnit.Visibility = Visibility.Collapsed;
                    PnlSan.Visibility = Visibility.Collapsed;
                    break;

                case CertificatePurpose.CompanyServer:
                    TxtCommonName.Text = "server.corp.example";
                    LblEmail.Visibility = Visibility.Collapsed; TxtEmail.Visibility = Visibility.Collapsed;
                    LblOrg.Visibility = Visibility.Visible; TxtOrganization.Visibility = Visibility.Visible;
                    LblOrgUnit.Visibility = Visibility.Visible; TxtOrgUnit.Visibility = Visibility.Visible;
                    PnlSan.Visibility = Visibility.Visible;
                    break;

                case CertificatePurpose.ClientAuth:
                    TxtCommonName.Text = "client.corp.example";
                    LblEmail.Visibility = Visibility.Visible; TxtEmail.Visibility = Visibility.Visible;
                    LblOrg.Visibility = Visibility.Visible; TxtOrganization.Visibility = Visibility.Visible;
                    LblOrgUnit.Visibility = Visibility.Visible; TxtOrgUnit.Visibility = Visibility.Visible;
                    PnlSan.Visibility = Visibility.Collapsed;
                    break;

                case CertificatePurpose.RootCa:
                    TxtCommonName.Text = "TorsaVex Internal Root CA";
                    LblEmail.Visibility = Visibility.Collapsed; TxtEmail.Visibility = Visibility.Collapsed;
                    LblOrg.Visibility = Visibility.Visible; TxtOrganization.Visibility = Visibility.Visible;
                    LblOrgUnit.Visibility = Visibility.Visible; TxtOrgUnit.Visibility = Visibility.Visible;
                    PnlSan.Visibility = Visibility.Collapsed;
                    // Selects the fourth validity item by index, so it depends on the item order
                    // in the XAML. No other purpose resets the validity, so this choice stays
                    // after switching away from RootCa.
                    CmbValidity.SelectedIndex = 3;
                    break;

                case CertificatePurpose.CodeSigning:
                    TxtCommonName.Text = "TorsaVex Code Signing Authority";
                    LblEmail.Visibility = Visibility.Visible; TxtEmail.Visibility = Visibility.Visible;
                    LblOrg.Visibility = Visibility.Visible; TxtOrganization.Visibility = Visibility.Visible;
                    LblOrgUnit.Visibility = Visibility.Visible; TxtOrgUnit.Visibility = Visibility.Visible;
                    PnlSan.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Parses the selected item's Tag as an enum name or number. If nothing is selected or the
        /// Tag does not parse, it falls back to PersonalMail, matching the constructor's initial
        /// layout.
        /// </summary>
        private CertificatePurpose GetSelectedPurpose()
        {
            if (CmbPurpose.SelectedItem is ComboBoxItem item && item.Tag != null &&
                Enum.TryParse(item.Tag.ToString(), out CertificatePurpose result))
            {
                return result;
            }
            return CertificatePurpose.PersonalMail;
        }

        /// <summary>
        /// Falls back to the enum's zero value when no item is selected or the Tag does not parse.
        /// </summary>
        private KeyAlgorithm GetSelectedAlgorithm()
        {
            if (CmbAlgorithm.SelectedItem is ComboBoxItem item && item.Tag != null &&
                Enum.TryParse(item.Tag.ToString(), out KeyAlgorithm result))
            {
                return result;
            }
            return default;
        }

        /// <summary>
        /// The Tag holds a day count as text, so a Tag of "730" yields 730. A missing or
        /// non-numeric Tag gives 365.
        /// </summary>
        private int GetSelectedValidityDays()
        {
            if (CmbValidity.SelectedItem is ComboBoxItem item && item.Tag != null &&
                int.TryParse(item.Tag.ToString(), out int result))
            {
                return result;
            }
            return 365;
        }

        /// <summary>
        /// This is an async void event handler, so every failure must be caught here. The button is
        /// disabled for the whole run so that two generations cannot overlap, and the finally block
        /// re-enables it on both success and error.
        /// </summary>
        private async void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnGenerate.IsEnabled = false;
                TxtStatus.Text = "⏳ Generuji kryptografické klíče a certifikát...";

                // Every text field is read whatever its visibility, so a hidden field still passes
                // its leftover text. The same email text goes into both Email and Comment; for the
                // SSH purpose the label presents that field as the key comment.
                var req = new CertificateRequestModel
                {
                    Purpose = GetSelectedPurpose(),
                    Algorithm = GetSelectedAlgorithm(),
                    CommonName = TxtCommonName.Text.Trim(),
                    Email = TxtEmail.Text.Trim(),
                    Organization = TxtOrganization.Text.Trim(),
                    OrganizationalUnit = TxtOrgUnit.Text.Trim(),
                    Locality = TxtLocality.Text.Trim(),
                    Country = TxtCountry.Text.Trim(),
                    ValidityDays = GetSelectedValidityDays(),
                    Password = TxtPassword.Password,
                    Comment = TxtEmail.Text.Trim()
                };

                // Zpracování SAN
                if (PnlSan.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(TxtSanList.Text))
                {
                    // Both comma and semicolon separate entries. Pieces are trimmed, and empty or
                    // blank ones are dropped.
                    var parts = TxtSanList.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var part in parts)
                    {
                        if (IPAddress.TryParse(part, out _))
                        {
                            req.IpAddresses.Add(part);
                        }
                        else
                        {
                            req.DnsNames.Add(part);
                        }
                    }
                }

                // Generování v samostatném vlákně
                var result = await Task.Run(() => CertificateGeneratorService.GenerateCertificate(req));
                // This runs only if GenerateCertificate returned without throwing; an exception
                // from Task.Run is rethrown at the await and goes straight to the catch. The
                // continuation resumes on the UI thread, so the controls below can be updated
                // directly.
                _lastResult = result;

                TxtStatus.Text = $"✅ Certifikát byl úspěšně vygenerován ({result.Purpose})";
                // The status line and thumbprint label give a short summary; the fuller text is
                // built in the overview below.
                TxtThumbprint.Text = $"Otisk: {result.Thumbprint}";

                // Výpis do přehledu
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=======================================================================");
                sb.AppendLine("         TorsaVex Commander - Vygenerovaný certifikát & SSH klíč         ");
                sb.AppendLine("=======================================================================");
                sb.AppendLine($"Účel: {result.Purpose}");
                sb.AppendLine($"Subjekt: {result.Subject}");
                sb.AppendLine($"Otisk (Thumbprint): {result.Thumbprint}");
                sb.AppendLine($"Sériové číslo: {result.SerialNumber}");
                sb.AppendLine($"Platnost od: {result.NotBefore:dd.MM.yyyy HH:mm:ss} UTC");
                sb.AppendLine($"Platnost do: {result.NotAfter:dd.MM.yyyy HH:mm:ss} UTC");
                sb.AppendLine();
                sb.AppendLine("DOSTUPNÉ FORMÁTY PRO EXPORT:");

                // A format line is added only when the result holds that output. The list
                // therefore varies by purpose; for example, the OpenSSH and PuTTY lines appear
                // only when the service filled those keys.
                if (result.PfxBytes != null)
                {
                    sb.AppendLine(" • .p12 / .pfx   -> Osobní balíček certifikátu a privátního klíče (PKCS#12 pro Thunderbird & Outlook)");
                }
                if (!string.IsNullOrEmpty(result.CertPem))
                {
                    sb.AppendLine(" • .crt / .pem   -> Veřejný certifikát v textovém X.509 Base64 formátu (Linux/Web servery)");
                }
                if (!string.IsNullOrEmpty(result.PrivateKeyPem))
                {
                    sb.AppendLine(" • .key          -> Soukromý klíč v PEM PKCS#8");
                }
                if (!string.IsNullOrEmpty(result.OpenSshPublicKey))
                {
                    sb.AppendLine(" • .pub          -> OpenSSH veřejný klíč pro Linux ~/.ssh/authorized_keys");
                }
                if (!string.IsNullOrEmpty(result.OpenSshPrivateKey))
                {
                    sb.AppendLine(" • id_rsa/id_key -> OpenSSH privátní klíč");
                }
                if (!string.IsNullOrEmpty(result.PuttyPrivateKey))
                {
                    sb.AppendLine(" • .ppk          -> PuTTY privátní klíč pro PuTTY a WinSCP");
                }

                sb.AppendLine();
                // These import steps are fixed text added after every generation, whatever the
                // purpose.
                sb.AppendLine("NÁVOD K POUŽITÍ V THUNDERBIRDU:");
                sb.AppendLine(" 1. Klikněte na tlačítko 'Uložit všechny formáty do složky...' níže.");
                sb.AppendLine(" 2. V Mozilla Thunderbirdu otevřete: Nastavení účtu -> Váš e-mail -> Šifrování a certifikáty.");
                sb.AppendLine(" 3. Klikněte na 'Spravovat certifikáty' -> záložka 'Osobní' -> 'Importovat...'.");
                sb.AppendLine(" 4. Zvolte vygenerovaný soubor .p12 a zadejte heslo, které jste zvolili.");
                sb.AppendLine(" 5. Thunderbird nyní umožňuje digitálně podepisovat a šifrovat odesílané e-maily.");
                sb.AppendLine("=======================================================================");

                // The overview and the four preview boxes are replaced on every successful run, so
                // no text from an earlier result stays on screen.
                TxtOverview.Text = sb.ToString();
                TxtSshPub.Text = result.OpenSshPublicKey;
                TxtCertPem.Text = result.CertPem;
                TxtPrivateKey.Text = result.PrivateKeyPem;
                TxtPuttyPpk.Text = result.PuttyPrivateKey;

                // Brings the most useful output to the front: the OpenSSH public key for SSH
                // purposes and the PEM certificate for all others.
                if (result.Purpose == CertificatePurpose.PersonalSsh)
                {
                    TabPreview.SelectedItem = TabSshPub;
                }
                else
                {
                    TabPreview.SelectedItem = TabCertPem;
                }
            }
            catch (Exception ex)
            {
                // The error appears both in the status line and in a modal box. The preview tabs
                // and _lastResult keep whatever a previous run left in them.
                TxtStatus.Text = "Chyba při generování: " + ex.Message;
                CyberMessageBox.Show(this, "Nepodařilo se vygenerovat certifikát:\n\n" + ex.Message, "Chyba", CyberDialogType.Error);
            }
            finally
            {
                BtnGenerate.IsEnabled = true;
            }
        }

        /// <summary>
        /// The text to copy is chosen by the selected tab, and any tab not matched falls back to
        /// the overview.
        /// </summary>
        private void BtnCopyTab_Click(object sender, RoutedEventArgs e)
        {
            string content = "";
            if (TabPreview.SelectedItem == TabSshPub) content = TxtSshPub.Text;
            else if (TabPreview.SelectedItem == TabCertPem) content = TxtCertPem.Text;
            else if (TabPreview.SelectedItem == TabPrivKey) content = TxtPrivateKey.Text;
            else if (TabPreview.SelectedItem == TabPutty) content = TxtPuttyPpk.Text;
            else content = TxtOverview.Text;

            // An empty tab, for example before any generation or for an output this purpose lacks,
            // copies nothing and shows no message.
            if (!string.IsNullOrEmpty(content))
            {
                Clipboard.SetText(content);
                CyberMessageBox.Show(this, "Text byl zkopírován do schránky.", "Schránka", CyberDialogType.Info);
            }
        }

        private async void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            // Export reads only the stored result, never the form, so nothing can be saved until a
            // generation has succeeded.
            if (_lastResult == null)
            {
                CyberMessageBox.Show(this, "Nejprve prosím vygenerujte certifikát nebo klíče kliknutím na 'Vygenerovat certifikát a klíče'.", "Informace", CyberDialogType.Info);
                return;
            }

            // The open-file dialog, with CheckFileExists off, lets the user pick a folder and a
            // base name in one step. The suggested name is the trimmed common name with spaces
            // replaced by underscores, so "My Cert" becomes "My_Cert", or "certificate" when the
            // field is blank.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Vyberte složku a zadejte základní název souborů pro uložení všech formátů",
                FileName = string.IsNullOrWhiteSpace(TxtCommonName.Text) ? "certificate" : TxtCommonName.Text.Trim().Replace(" ", "_"),
                Filter = "Základní název souboru|*.*",
                CheckFileExists = false
            };

            if (dialog.ShowDialog() == true)
            {
                // GetDirectoryName returns null for a root path, in which case files go to the
                // desktop.
                string targetDir = Path.GetDirectoryName(dialog.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // Any typed extension is dropped, so choosing "C:\certs\server.pfx" gives the
                // folder "C:\certs" and the base name "server". The export then adds its own
                // extensions.
                string baseFileName = Path.GetFileNameWithoutExtension(dialog.FileName);

                try
                {
                    // Passes the password box's current value, which can differ from the password
                    // used at generation if the box was edited since.
                    var savedFiles = await _lastResult.ExportAllFilesAsync(targetDir, baseFileName, TxtPassword.Password);
                    // The returned list holds full paths, and only their file names are listed in
                    // the confirmation message.
                    CyberMessageBox.Show(this, $"Všechny formáty certifikátů a klíčů byly úspěšně uloženy do složky:\n{targetDir}\n\nCelkem vygenerováno {savedFiles.Count} souborů:\n" + string.Join("\n", savedFiles.ConvertAll(System.IO.Path.GetFileName)), "Export dokončen", CyberDialogType.Info);
                }
                catch (Exception ex)
                {
                    // Any exception from the export is shown in an error box and nothing more; the
                    // dialog stays open so the user can try again.
                    CyberMessageBox.Show(this, "Chyba při ukládání souborů:\n" + ex.Message, "Chyba", CyberDialogType.Error);
                }
            }
        }
    }
}
