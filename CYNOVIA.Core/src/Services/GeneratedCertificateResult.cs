/*
 * Holds the output of one certificate or SSH key generation: metadata, the certificate in several
 * encodings, its private key, and SSH key texts. ExportAllFilesAsync writes each populated
 * encoding to a target directory under a name derived from baseFileName, then writes a
 * Czech-language README describing the files. Callers fill the properties first; export only reads
 * them and skips any that are empty. The returned list gives the full paths in the order they were
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// Mutable result object with no validation, so any combination of empty and filled properties
    /// is allowed. Export decides per property whether a file is produced. Certificate is not read
    /// by the export method.
    /// </summary>
    public class GeneratedCertificateResult
    {
        public CertificatePurpose Purpose { get; set; }
        public string Subject { get; set; } = "";
        public string Thumbprint { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }

        public X509Certificate2? Certificate { get; set; }
        public string CertPem { get; set; } = "";
        public string PrivateKeyPem { get; set; } = "";
        public byte[]? PfxBytes { get; set; }
        public byte[]? DerCertBytes { get; set; }

        // SSH keys
        public string OpenSshPublicKey { get; set; } = "";
        public string OpenSshPrivateKey { get; set; } = "";
        public string PuttyPrivateKey { get; set; } = "";

        /// <summary>
        /// Uloží všechny soubory certifikátu a klíčů do zadaného adresáře.
        /// </summary>
        public async Task<List<string>> ExportAllFilesAsync(string targetDirectory, string baseFileName, string? password = null)
        {
            var exported = new List<string>();
            // Directory.CreateDirectory also creates any missing parent directories, so a nested
            // target path works in one call.
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            // Each run of characters between invalid file-name characters is kept and joined with
            // underscores. For example, "my:cert" gives "my_cert" where ':' is invalid. Two
            // adjacent invalid characters yield two underscores, because Split keeps the empty
            // piece between them. The invalid set depends on the platform.
            string sanitize = string.Join("_", baseFileName.Split(Path.GetInvalidFileNameChars()));
            // An empty or whitespace-only result, for example from "" or "   ", falls back to
            // "certificate" so that names like ".p12" never appear.
            if (string.IsNullOrWhiteSpace(sanitize)) sanitize = "certificate";

            // 1. .pfx / .p12
            if (PfxBytes != null && PfxBytes.Length > 0)
            {
                // Null and zero-length arrays are both skipped. The same PKCS#12 bytes are then
                // written under both the .p12 and .pfx extensions.
                string pfxPath = Path.Combine(targetDirectory, sanitize + ".p12");
                await File.WriteAllBytesAsync(pfxPath, PfxBytes);
                exported.Add(pfxPath);

                // Duplicate as .pfx for Windows
                string pfxWinPath = Path.Combine(targetDirectory, sanitize + ".pfx");
                await File.WriteAllBytesAsync(pfxWinPath, PfxBytes);
                exported.Add(pfxWinPath);
            }

            // 2. .crt / .pem
            if (!string.IsNullOrEmpty(CertPem))
            {
                // The identical PEM text goes to .crt and .pem, so the two files always match.
                string crtPath = Path.Combine(targetDirectory, sanitize + ".crt");
                await File.WriteAllTextAsync(crtPath, CertPem);
                exported.Add(crtPath);

                string pemPath = Path.Combine(targetDirectory, sanitize + ".pem");
                await File.WriteAllTextAsync(pemPath, CertPem);
                exported.Add(pemPath);
            }

            // 3. .cer (DER)
            if (DerCertBytes != null && DerCertBytes.Length > 0)
            {
                // DER bytes are written as-is, independent of CertPem; either may exist without
                // the other.
                string cerPath = Path.Combine(targetDirectory, sanitize + ".cer");
                await File.WriteAllBytesAsync(cerPath, DerCertBytes);
                exported.Add(cerPath);
            }

            // 4. .key (Private Key PKCS#8)
            if (!string.IsNullOrEmpty(PrivateKeyPem))
            {
                string keyPath = Path.Combine(targetDirectory, sanitize + ".key");
                await File.WriteAllTextAsync(keyPath, PrivateKeyPem);
                exported.Add(keyPath);
            }

            // 5. SSH klíče
            if (!string.IsNullOrEmpty(OpenSshPublicKey))
            {
                // The .pub file and authorized_keys receive the same text.
                string pubPath = Path.Combine(targetDirectory, sanitize + ".pub");
                await File.WriteAllTextAsync(pubPath, OpenSshPublicKey);
                exported.Add(pubPath);

                // authorized_keys format
                string authorizedKeysPath = Path.Combine(targetDirectory, "authorized_keys");
                await File.WriteAllTextAsync(authorizedKeysPath, OpenSshPublicKey);
                exported.Add(authorizedKeysPath);
            }

            if (!string.IsNullOrEmpty(OpenSshPrivateKey))
            {
                // The private key is named with an "id_" prefix and no extension. For example,
                // base "server" becomes "id_server".
                string idRsaPath = Path.Combine(targetDirectory, "id_" + sanitize);
                await File.WriteAllTextAsync(idRsaPath, OpenSshPrivateKey);
                exported.Add(idRsaPath);
            }

            if (!string.IsNullOrEmpty(PuttyPrivateKey))
            {
                string ppkPath = Path.Combine(targetDirectory, sanitize + ".ppk");
                await File.WriteAllTextAsync(ppkPath, PuttyPrivateKey);
                exported.Add(ppkPath);
            }

            // Vytvoření návodu README_INFO.txt
            var readme = new StringBuilder();
            // The README is built and written on every call, even when no other file was produced.
            readme.AppendLine("=======================================================================");
            readme.AppendLine("         TorsaVex Commander - Vygenerovaný certifikát & SSH klíče         ");
            readme.AppendLine("=======================================================================");
            readme.AppendLine($"Účel: {Purpose}");
            readme.AppendLine($"Subjekt: {Subject}");
            readme.AppendLine($"Otisk (Thumbprint): {Thumbprint}");
            readme.AppendLine($"Sériové číslo: {SerialNumber}");
            readme.AppendLine($"Platnost od: {NotBefore:dd.MM.yyyy HH:mm:ss} UTC");
            // TimeSpan.Days truncates toward zero. A NotAfter 36 hours ahead shows 1 day, and an
            // expired certificate shows a negative count.
            readme.AppendLine($"Platnost do: {NotAfter:dd.MM.yyyy HH:mm:ss} UTC (zbývá {(NotAfter - DateTime.UtcNow).Days} dní)");
            readme.AppendLine();
            readme.AppendLine("PŘEHLED VYGENEROVANÝCH SOUBORŮ:");
            readme.AppendLine($" • {sanitize}.p12 / .pfx   -> Osobní balíček certifikátu a soukromého klíče (PKCS#12)");
            readme.AppendLine("                            Vhodné pro: Mozilla Thunderbird, MS Outlook, Apple Mail, Windows.");
            readme.AppendLine($" • {sanitize}.crt / .pem   -> Veřejný certifikát v textovém formátu PEM (X.509 Base64)");
            readme.AppendLine("                            Vhodné pro: Linux, Apache, Nginx, Postfix, Dovecot, OpenSSL.");
            readme.AppendLine($" • {sanitize}.cer          -> Veřejný certifikát v binárním formátu DER.");
            readme.AppendLine($" • {sanitize}.key          -> Soukromý klíč v PEM PKCS#8.");
            // The SSH section is emitted only when a public key exists.
            if (!string.IsNullOrEmpty(OpenSshPublicKey))
            {
                readme.AppendLine($" • {sanitize}.pub          -> Veřejný SSH klíč (OpenSSH / authorized_keys).");
                readme.AppendLine($" • id_{sanitize}           -> Privátní SSH klíč pro Linux ~/.ssh/id_rsa.");
                readme.AppendLine($" • {sanitize}.ppk          -> PuTTY Private Key pro PuTTY a WinSCP.");
            }
            readme.AppendLine();
            readme.AppendLine("NÁVOD K POUŽITÍ V E-MAILOVÉM KLIENTU (např. THUNDERBIRD):");
            readme.AppendLine(" 1. Otevřete Thunderbird -> Nastavení účtu -> Váš e-mail -> Šifrování a certifikáty.");
            readme.AppendLine(" 2. Klikněte na 'Spravovat certifikáty' -> záložka 'Osobní' -> 'Importovat...'.");
            readme.AppendLine($" 3. Vyberte soubor '{sanitize}.p12' a zadejte heslo (pokud jste jej zvolili).");
            readme.AppendLine(" 4. Zvolte certifikát pro digitální podepisování a šifrování e-mailů.");
            readme.AppendLine();
            readme.AppendLine("NÁVOD PRO SSH / SFTP (LINUX SERVER):");
            readme.AppendLine(" 1. Zkopírujte řádek ze souboru 'authorized_keys' nebo '.pub' na Linux server do souboru ~/.ssh/authorized_keys.");
            readme.AppendLine($" 2. V TorsaVex Commanderu nebo PuTTY nastavte privátní klíč 'id_{sanitize}' nebo '{sanitize}.ppk'.");
            readme.AppendLine("=======================================================================");

            // The fixed name means a later export into the same directory replaces this README.
            string readmePath = Path.Combine(targetDirectory, "README_INFO.txt");
            await File.WriteAllTextAsync(readmePath, readme.ToString());
            exported.Add(readmePath);

            // The README path is always the last entry, so the list is never empty on success.
            return exported;
        }
    }
}
