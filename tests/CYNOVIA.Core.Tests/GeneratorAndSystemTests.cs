using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CYNOVIA.Core.Services;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class CertificateGeneratorTests
    {
        private static GeneratedCertificateResult Generate(CertificatePurpose purpose, KeyAlgorithm algorithm = KeyAlgorithm.Rsa2048, Action<CertificateRequestModel>? edit = null)
        {
            var request = new CertificateRequestModel { Purpose = purpose, Algorithm = algorithm, CommonName = "Test", Email = "jan@firma.test", Organization = "Firma", Country = "CZ", ValidityDays = 730, Password = "heslo" };
            edit?.Invoke(request);
            return CertificateGeneratorService.GenerateCertificate(request);
        }

        private static string[] Ekus(X509Certificate2 cert) =>
            cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).Select(o => o.Value!).ToArray();

        [Fact]
        public void EachPurposeGetsItsKeyUsages()
        {
            var mail = X509CertificateLoader.LoadCertificate(Generate(CertificatePurpose.CompanyMail).DerCertBytes!);
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.4" }, Ekus(mail));
            Assert.Contains("jan@firma.test", mail.GetNameInfo(X509NameType.EmailName, false));
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.2" }, Ekus(Generate(CertificatePurpose.ClientAuth).Certificate!));
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.3" }, Ekus(Generate(CertificatePurpose.CodeSigning).Certificate!));

            var ca = Generate(CertificatePurpose.RootCa).Certificate!;
            Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            Assert.True(ca.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign));

            var server = Generate(CertificatePurpose.CompanyServer, KeyAlgorithm.EcdsaP256, r => { r.DnsNames.Add("www.firma.test"); r.IpAddresses.Add("10.1.2.3"); });
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.1" }, Ekus(server.Certificate!));
            var san = server.Certificate!.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
            Assert.Equal(new[] { "www.firma.test" }, san.EnumerateDnsNames());
            Assert.Equal("10.1.2.3", san.EnumerateIPAddresses().Single().ToString());
            Assert.NotNull(server.Certificate!.GetECDsaPublicKey());
            Assert.Equal(DateTimeKind.Utc, server.NotAfter.Kind);
            Assert.Equal(730, Math.Round((server.NotAfter - server.NotBefore).TotalDays));
        }

        [Fact]
        public void PfxNeedsItsPassword()
        {
            var result = Generate(CertificatePurpose.PersonalMail);
            using var pfx = X509CertificateLoader.LoadPkcs12(result.PfxBytes!, "heslo");
            Assert.True(pfx.HasPrivateKey);
            Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(result.PfxBytes!, null));
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", result.PrivateKeyPem);
        }

        private static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, output);
            return output;
        }

        [Theory]
        [InlineData(KeyAlgorithm.Rsa2048)]
        [InlineData(KeyAlgorithm.EcdsaP384)]
        public async Task SshKeysAreReadBySshKeygenAndPuttygen(KeyAlgorithm algorithm)
        {
            using var dir = new TempDir();
            var result = Generate(CertificatePurpose.PersonalSsh, algorithm, r => r.Comment = "jan@stroj");
            var files = await result.ExportAllFilesAsync(dir.Path, "klic");
            Assert.All(files, f => Assert.True(File.Exists(f), f));
            Assert.Contains(Path.Combine(dir.Path, "id_klic"), files);
            Assert.EndsWith(" jan@stroj", result.OpenSshPublicKey);

            // The exported files themselves, as the user hands them to the SSH tools.
            string key = Path.Combine(dir.Path, "id_klic");
            File.SetUnixFileMode(key, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            string typeAndKey = string.Join(' ', result.OpenSshPublicKey.Split(' ').Take(2));
            Assert.StartsWith(typeAndKey, Run("ssh-keygen", $"-y -f {key}"));
            Run("ssh-keygen", $"-l -f {Path.Combine(dir.Path, "klic.pub")}");
            Assert.StartsWith(typeAndKey, Run("puttygen", $"{Path.Combine(dir.Path, "klic.ppk")} -O public-openssh -o /dev/stdout"));
        }
    }

    public class SystemInfoTests
    {
        [Fact]
        public void ReportListsDrivesAndAdapters()
        {
            var report = SystemInfoService.GetSystemInfo();
            Assert.Equal(Environment.MachineName, report.ComputerName);
            var root = report.Disks.Single(d => d.Name == "/");
            Assert.True(root.IsReady && root.TotalBytes > 0 && root.UsagePercent is > 0 and <= 100);
            var loopback = report.NetworkAdapters.Single(a => a.Type == "Loopback");
            Assert.Contains("127.0.0.1", loopback.Ipv4Addresses);
            Assert.Contains("255.0.0.0", loopback.SubnetMasks);
            Assert.Equal("1.5 KB", SystemInfoService.FormatBytes(1536L));
            Assert.Equal("2 GB", SystemInfoService.FormatBytes(2UL * 1024 * 1024 * 1024));
        }
    }

    public class SshTerminalTests
    {
        [Fact]
        public async Task ShellRunsEchoAndDisconnects()
        {
            var output = new System.Text.StringBuilder();
            var service = new SshTerminalService(TestServers.Sftp());
            service.OutputReceived += text => { lock (output) output.Append(text); };
            await service.ConnectAsync();
            Assert.True(service.IsConnected);

            await service.SendCommandAsync("echo daldenor-$((40+2))");
            for (int i = 0; i < 100 && !output.ToString().Contains("daldenor-42"); i++) await Task.Delay(100);
            Assert.Contains("daldenor-42", output.ToString());

            service.Dispose();
            Assert.False(service.IsConnected);
        }
    }
}
