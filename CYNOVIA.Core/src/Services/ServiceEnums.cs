namespace CYNOVIA.Core.Services
{
    public enum LicenseType
    {
        Free,
        Full,
        FullExpiringSoon,
        FullExpired
    }

    /// <summary>
    /// The Tag values of the certificate generator's purpose list.
    /// </summary>
    public enum CertificatePurpose
    {
        PersonalMail,
        CompanyMail,
        PersonalSsh,
        CompanyServer,
        ClientAuth,
        RootCa,
        CodeSigning
    }

    public enum KeyAlgorithm
    {
        Rsa2048,
        Rsa4096,
        EcdsaP256,
        EcdsaP384
    }
}
