using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// What the certificate generator dialog asks for.
    /// </summary>
    public class CertificateRequestModel
    {
        public CertificatePurpose Purpose { get; set; }
        public KeyAlgorithm Algorithm { get; set; }
        public string CommonName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Organization { get; set; } = "";
        public string OrganizationalUnit { get; set; } = "";
        public string Locality { get; set; } = "";
        public string Country { get; set; } = "";
        public int ValidityDays { get; set; } = 365;
        public string Password { get; set; } = "";
        /// <summary>The comment written after an SSH public key (user@host).</summary>
        public string Comment { get; set; } = "";
        public List<string> DnsNames { get; set; } = new();
        public List<string> IpAddresses { get; set; } = new();
    }

    /// <summary>
    /// Makes self-signed certificates whose extensions fit their purpose, and for a personal SSH
    /// key the same key pair in OpenSSH and PuTTY form.
    /// </summary>
    public static class CertificateGeneratorService
    {
        private const string ServerAuth = "1.3.6.1.5.5.7.3.1", ClientAuth = "1.3.6.1.5.5.7.3.2",
            CodeSigning = "1.3.6.1.5.5.7.3.3", EmailProtection = "1.3.6.1.5.5.7.3.4";

        public static GeneratedCertificateResult GenerateCertificate(CertificateRequestModel request)
        {
            using AsymmetricAlgorithm key = request.Algorithm switch
            {
                KeyAlgorithm.Rsa4096 => RSA.Create(4096),
                KeyAlgorithm.EcdsaP256 => ECDsa.Create(ECCurve.NamedCurves.nistP256),
                KeyAlgorithm.EcdsaP384 => ECDsa.Create(ECCurve.NamedCurves.nistP384),
                _ => RSA.Create(2048)
            };
            bool isMail = request.Purpose is CertificatePurpose.PersonalMail or CertificatePurpose.CompanyMail;

            var name = new X500DistinguishedNameBuilder();
            if (!string.IsNullOrWhiteSpace(request.Country) && request.Country.Length == 2) name.AddCountryOrRegion(request.Country.ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(request.Locality)) name.AddLocalityName(request.Locality);
            if (!string.IsNullOrWhiteSpace(request.Organization) && request.Purpose != CertificatePurpose.PersonalMail) name.AddOrganizationName(request.Organization);
            if (!string.IsNullOrWhiteSpace(request.OrganizationalUnit) && request.Purpose != CertificatePurpose.PersonalMail) name.AddOrganizationalUnitName(request.OrganizationalUnit);
            if (isMail && !string.IsNullOrWhiteSpace(request.Email)) name.AddEmailAddress(request.Email);
            name.AddCommonName(string.IsNullOrWhiteSpace(request.CommonName) ? "DaldeNor" : request.CommonName);

            var req = key is RSA rsa
                ? new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : new CertificateRequest(name.Build(), (ECDsa)key, request.Algorithm == KeyAlgorithm.EcdsaP384 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256);

            // RSA keys encipher session keys; EC keys agree on them instead.
            var exchange = key is RSA ? X509KeyUsageFlags.KeyEncipherment : X509KeyUsageFlags.KeyAgreement;
            var san = new SubjectAlternativeNameBuilder();
            bool hasSan = false;
            string? eku = null;
            bool isCa = request.Purpose == CertificatePurpose.RootCa;
            var usage = X509KeyUsageFlags.DigitalSignature;
            switch (request.Purpose)
            {
                case CertificatePurpose.PersonalMail:
                case CertificatePurpose.CompanyMail:
                    usage |= exchange;
                    eku = EmailProtection;
                    break;
                case CertificatePurpose.CompanyServer:
                    usage |= exchange;
                    eku = ServerAuth;
                    foreach (var dns in request.DnsNames.Where(d => !string.IsNullOrWhiteSpace(d)).DefaultIfEmpty(request.CommonName)) { san.AddDnsName(dns); hasSan = true; }
                    foreach (var ip in request.IpAddresses) { san.AddIpAddress(IPAddress.Parse(ip)); hasSan = true; }
                    break;
                case CertificatePurpose.ClientAuth:
                    eku = ClientAuth;
                    break;
                case CertificatePurpose.CodeSigning:
                    eku = CodeSigning;
                    break;
                case CertificatePurpose.RootCa:
                    usage = X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature;
                    break;
            }
            if ((isMail || request.Purpose == CertificatePurpose.ClientAuth) && !string.IsNullOrWhiteSpace(request.Email))
            {
                san.AddEmailAddress(request.Email);
                hasSan = true;
            }

            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(isCa, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            if (eku != null) req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
            if (hasSan) req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

            var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
            using var cert = req.CreateSelfSigned(notBefore, notBefore.AddDays(Math.Max(1, request.ValidityDays)));
            var result = new GeneratedCertificateResult
            {
                Purpose = request.Purpose,
                Subject = cert.Subject,
                Thumbprint = cert.Thumbprint,
                SerialNumber = cert.SerialNumber,
                NotBefore = cert.NotBefore.ToUniversalTime(),
                NotAfter = cert.NotAfter.ToUniversalTime(),
                CertPem = cert.ExportCertificatePem(),
                DerCertBytes = cert.RawData,
                PfxBytes = cert.Export(X509ContentType.Pfx, string.IsNullOrEmpty(request.Password) ? null : request.Password),
                PrivateKeyPem = key.ExportPkcs8PrivateKeyPem(),
                Certificate = X509CertificateLoader.LoadCertificate(cert.RawData)
            };

            if (request.Purpose == CertificatePurpose.PersonalSsh)
            {
                string comment = string.IsNullOrWhiteSpace(request.Comment) ? Environment.UserName + "@" + Environment.MachineName : request.Comment;
                var (type, publicBlob, privateFields) = SshKeyParts(key);
                result.OpenSshPublicKey = $"{type} {Convert.ToBase64String(publicBlob)} {comment}";
                result.OpenSshPrivateKey = OpenSshPrivateKey(type, publicBlob, privateFields.OpenSsh, comment);
                result.PuttyPrivateKey = PuttyPrivateKey(type, publicBlob, privateFields.Putty, comment);
            }
            return result;
        }

        // === SSH key encodings (RFC 4251 strings and mpints) ===

        private static void WriteString(BinaryWriter w, byte[] data)
        {
            w.Write(BigEndian(data.Length));
            w.Write(data);
        }

        private static void WriteString(BinaryWriter w, string text) => WriteString(w, Encoding.UTF8.GetBytes(text));

        private static void WriteMpint(BinaryWriter w, byte[] unsignedBigEndian)
        {
            var value = new BigInteger(unsignedBigEndian, isUnsigned: true, isBigEndian: true);
            WriteString(w, value.IsZero ? Array.Empty<byte>() : value.ToByteArray(isUnsigned: false, isBigEndian: true));
        }

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        private static byte[] Build(Action<BinaryWriter> write)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }

        /// <summary>
        /// The key type name, the public key blob, and the private fields as OpenSSH and PuTTY
        /// each order them.
        /// </summary>
        private static (string Type, byte[] PublicBlob, (byte[] OpenSsh, byte[] Putty) Private) SshKeyParts(AsymmetricAlgorithm key)
        {
            if (key is RSA rsa)
            {
                var p = rsa.ExportParameters(true);
                byte[] pub = Build(w => { WriteString(w, "ssh-rsa"); WriteMpint(w, p.Exponent!); WriteMpint(w, p.Modulus!); });
                byte[] openSsh = Build(w =>
                {
                    WriteMpint(w, p.Modulus!); WriteMpint(w, p.Exponent!); WriteMpint(w, p.D!);
                    WriteMpint(w, p.InverseQ!); WriteMpint(w, p.P!); WriteMpint(w, p.Q!);
                });
                byte[] putty = Build(w => { WriteMpint(w, p.D!); WriteMpint(w, p.P!); WriteMpint(w, p.Q!); WriteMpint(w, p.InverseQ!); });
                return ("ssh-rsa", pub, (openSsh, putty));
            }

            var ec = ((ECDsa)key).ExportParameters(true);
            string curve = ec.Q.X!.Length == 32 ? "nistp256" : "nistp384";
            string type = "ecdsa-sha2-" + curve;
            byte[] point = new byte[] { 4 }.Concat(ec.Q.X!).Concat(ec.Q.Y!).ToArray();
            byte[] ecPub = Build(w => { WriteString(w, type); WriteString(w, curve); WriteString(w, point); });
            byte[] ecOpenSsh = Build(w => { WriteString(w, curve); WriteString(w, point); WriteMpint(w, ec.D!); });
            return (type, ecPub, (ecOpenSsh, Build(w => WriteMpint(w, ec.D!))));
        }

        private static string Wrap(string base64, int width) =>
            string.Join("\n", Enumerable.Range(0, (base64.Length + width - 1) / width).Select(i => base64.Substring(i * width, Math.Min(width, base64.Length - i * width))));

        /// <summary>
        /// The unencrypted "openssh-key-v1" format that ssh-keygen writes.
        /// </summary>
        private static string OpenSshPrivateKey(string type, byte[] publicBlob, byte[] privateFields, string comment)
        {
            int check = RandomNumberGenerator.GetInt32(int.MaxValue);
            byte[] section = Build(w =>
            {
                w.Write(BigEndian(check)); w.Write(BigEndian(check));
                WriteString(w, type); w.Write(privateFields); WriteString(w, comment);
                for (byte pad = 1; w.BaseStream.Length % 8 != 0; pad++) w.Write(pad);
            });
            byte[] blob = Build(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("openssh-key-v1\0"));
                WriteString(w, "none"); WriteString(w, "none"); WriteString(w, Array.Empty<byte>());
                w.Write(BigEndian(1));
                WriteString(w, publicBlob); WriteString(w, section);
            });
            return "-----BEGIN OPENSSH PRIVATE KEY-----\n" + Wrap(Convert.ToBase64String(blob), 70) + "\n-----END OPENSSH PRIVATE KEY-----\n";
        }

        /// <summary>
        /// An unencrypted PuTTY key file, version 3: with no passphrase its MAC key is empty.
        /// </summary>
        private static string PuttyPrivateKey(string type, byte[] publicBlob, byte[] privateBlob, string comment)
        {
            byte[] macData = Build(w => { WriteString(w, type); WriteString(w, "none"); WriteString(w, comment); WriteString(w, publicBlob); WriteString(w, privateBlob); });
            string mac = Convert.ToHexString(HMACSHA256.HashData(Array.Empty<byte>(), macData)).ToLowerInvariant();
            string pub = Wrap(Convert.ToBase64String(publicBlob), 64), priv = Wrap(Convert.ToBase64String(privateBlob), 64);
            return $"PuTTY-User-Key-File-3: {type}\nEncryption: none\nComment: {comment}\n" +
                   $"Public-Lines: {pub.Split('\n').Length}\n{pub}\nPrivate-Lines: {priv.Split('\n').Length}\n{priv}\nPrivate-MAC: {mac}\n";
        }
    }
}
