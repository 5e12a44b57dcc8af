/*
 * Keeps a per-machine license record as indented JSON in the user's application-data folder and
 * works out license status from it. The shared instance loads the record when it is constructed,
 * moving any older copy out of the program directory, and each method that changes the record
 * writes all of it back through SaveLicense. Activation first asks the remote verify endpoint. It
 * falls back to recomputing keys locally from the instance ID, an expiry date and a salt when that
 * call throws, returns nothing, or answers invalid without a message. Status and days remaining
 * are worked out from ExpiryDate against local time on every call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// Shape of the JSON file: property names become the JSON keys, and a key missing from an older
    /// file leaves that property at the default shown here.
    /// </summary>
    public class LicenseData
    {
        public bool IsFull { get; set; }
        /// <summary>
        /// Empty by default; LoadLicense treats a blank value as missing and generates and saves a
        /// new ID.
        /// </summary>
        public string InstanceId { get; set; } = "";
        public string? LicenseKey { get; set; }
        public string? LicensedToName { get; set; }
        public string? LicensedToEmail { get; set; }
        public DateTime? ActivationDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool EulaAccepted { get; set; } = false;
        public DateTime? EulaAcceptedDate { get; set; }
    }

    /// <summary>
    /// Holds the current record and performs load, save, status, key math and online calls on it,
    /// with no locking between callers.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created on demand by LoadLicense and SaveLicense even when OverrideLicenseFilePath
        /// points the file somewhere else.
        /// </summary>
        private static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaldeNor");

        /// <summary>
        /// Created eagerly, so the first touch of the type reads (and possibly writes) the license
        /// file.
        /// </summary>
        public static LicenseManager Instance { get; } = new LicenseManager();
        
        /// <summary>
        /// When set, every read and write uses this path, and the migration check compares the old
        /// program-folder file against it as well.
        /// </summary>
        public static string? OverrideLicenseFilePath { get; set; }
        private static string LicenseFilePath => OverrideLicenseFilePath ?? Path.Combine(AppDataDir, "license.json");

        /// <summary>
        /// Replaced as a whole by load and reset, but changed property by property during
        /// activation and EULA acceptance.
        /// </summary>
        public LicenseData Current { get; private set; } = new LicenseData();

        /// <summary>
        /// Mixed into every key hash, so changing it makes all existing locally computed keys fail
        /// validation.
        /// </summary>
        private const string SecretSalt = "YOUR_SECRET_SALT_HERE";

        /// <summary>
        /// Clears all license fields and keeps the EULA flag and date only when keepEula is true.
        /// The regenerated instance ID matches the old one on the same machine and user unless
        /// hashing fell back to a random GUID.
        /// </summary>
        public void ResetToDefault(bool keepEula = true)
        {
            // Captured before Current is replaced, because the new record is built from these
            // values.
            bool wasEulaAccepted = Current.EulaAccepted;
            DateTime? eulaDate = Current.EulaAcceptedDate;

            Current = new LicenseData
            {
                InstanceId = GenerateInstanceId(),
                IsFull = false,
                LicenseKey = null,
                LicensedToName = null,
                LicensedToEmail = null,
                ActivationDate = null,
                ExpiryDate = null,
                EulaAccepted = keepEula && wasEulaAccepted,
                EulaAcceptedDate = keepEula ? eulaDate : null
            };
            SaveLicense();
        }

        // API Endpoints
        private const string ApiVerifyUrl = "https://api.commander.example/cmd/api.php";
        private const string OrderRedirUrl = "https://api.commander.example/cmd/redir.php";
        public const string EulaUrl = "https://update.commander.example/Licence.txt";

        /// <summary>
        /// Loading here means the singleton is populated before any caller can read Current.
        /// </summary>
        public LicenseManager()
        {
            LoadLicense();
        }

        #region Load & Save

        /// <summary>
        /// Migrates, then reads the file; any exception leaves a default record rather than
        /// propagating.
        /// </summary>
        public void LoadLicense()
        {
            try
            {
                if (!Directory.Exists(AppDataDir))
                {
                    Directory.CreateDirectory(AppDataDir);
                }

                // Migration: move from ApplicationBase to AppData if it exists
                var oldLicensePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.json");
                // The old file is copied only when no new file exists yet; if the copy or delete
                // fails, the old file stays and is retried on the next load.
                if (File.Exists(oldLicensePath) && !File.Exists(LicenseFilePath))
                {
                    try
                    {
                        File.Copy(oldLicensePath, LicenseFilePath, overwrite: true);
                        File.Delete(oldLicensePath);
                    }
                    catch { /* ignore permissions issues if installed in Program Files */ }
                }
                else if (File.Exists(oldLicensePath) && File.Exists(LicenseFilePath))
                {
                    // A new file already exists, so it wins and the leftover old copy is only
                    // removed.
                    try
                    {
                        File.Delete(oldLicensePath);
                    }
                    catch { }
                }

                if (File.Exists(LicenseFilePath))
                {
                    string json = File.ReadAllText(LicenseFilePath);
                    // Deserialize returns null for a file containing just null, hence the fallback
                    // to a fresh record.
                    Current = JsonSerializer.Deserialize<LicenseData>(json) ?? new LicenseData();
                }
                else
                {
                    Current = new LicenseData();
                }
            }
            catch
            {
                // A corrupt or unreadable file ends up here; the blank InstanceId below then
                // triggers a save that overwrites that file with a fresh free record.
                Current = new LicenseData();
            }

            // Assure instance ID is generated
            if (string.IsNullOrWhiteSpace(Current.InstanceId))
            {
                Current.InstanceId = GenerateInstanceId();
                // Saving right away keeps the ID stable across runs instead of regenerating it on
                // each load.
                SaveLicense();
            }
        }

        /// <summary>
        /// Failures are swallowed, so callers cannot tell whether the record reached disk.
        /// </summary>
        public void SaveLicense()
        {
            try
            {
                if (!Directory.Exists(AppDataDir))
                {
                    Directory.CreateDirectory(AppDataDir);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(Current, options);
                File.WriteAllText(LicenseFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Stores local time, not UTC, and persists at once.
        /// </summary>
        public void AcceptEula()
        {
            Current.EulaAccepted = true;
            Current.EulaAcceptedDate = DateTime.Now;
            SaveLicense();
        }

        /// <summary>
        /// Downloads the EULA with a 6-second timeout and decodes it as windows-1250, falling back
        /// to UTF-8 if that code page is unavailable. A timeout, an error or blank text returns the
        /// built-in Czech text instead.
        /// </summary>
        public async Task<string> FetchEulaTextAsync()
        {
            try
            {
                // Registrace CodePages providera pro zobrazení windows-1250 stránek
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // Registering the code-pages provider above is what makes
                // GetEncoding("windows-1250") succeed on .NET Core; the call can run on every
                // fetch.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
                {
                    var bytes = await http.GetByteArrayAsync(EulaUrl);
                    System.Text.Encoding encoding;
                    try { encoding = System.Text.Encoding.GetEncoding("windows-1250"); } catch { encoding = System.Text.Encoding.UTF8; }
                    var text = encoding.GetString(bytes);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch { }

            // Fallback offline česká licenční smlouva TorsaVex Commander
            return "Licenční podmínky k používání software TorsaVex Commander\n\nDistribuce: commander.example (Example Distribuce, s.r.o.)\nZákaznická podpora: helpdesk@commander.example, tel. +420 - 000 00 000\n\nPoužíváním software uživatel souhlasí s licenčními podmínkami a bere na vědomí rozsah práv a povinností.";
        }

        #endregion

        #region Computations & State

        /// <summary>
        /// A record without IsFull or without an expiry counts as free. Example: expiry 30.5 days
        /// away gives Full, 30 days or fewer gives FullExpiringSoon, and any time past it gives
        /// FullExpired.
        /// </summary>
        public LicenseType GetStatus()
        {
            if (!Current.IsFull || !Current.ExpiryDate.HasValue)
            {
                return LicenseType.Free;
            }

            var now = DateTime.Now;
            if (now > Current.ExpiryDate.Value)
            {
                return LicenseType.FullExpired;
            }

            // Pokud zbývá 30 dní a méně, je to "blížící se vypršení"
            if ((Current.ExpiryDate.Value - now).TotalDays <= 30)
            {
                return LicenseType.FullExpiringSoon;
            }

            return LicenseType.Full;
        }

        /// <summary>
        /// Rounds partial days up and clamps at zero: 2.1 days left gives 3, while an expiry an
        /// hour ago gives 0.
        /// </summary>
        public int GetDaysRemaining()
        {
            if (!Current.ExpiryDate.HasValue) return 0;
            var diff = (Current.ExpiryDate.Value - DateTime.Now).TotalDays;
            return Math.Max(0, (int)Math.Ceiling(diff));
        }

        #endregion

        #region Key Cryptography

        /// <summary>
        /// Hashes machine name, user name and logical core count, so changing any of them yields a
        /// different ID and invalidates keys bound to the old one. The format is "MC-" followed by
        /// three groups of four hex digits from the hash.
        /// </summary>
        public static string GenerateInstanceId()
        {
            try
            {
                // Реальное железо (HWID), разделитель
                var raw = $"{Environment.MachineName}_{Environment.UserName}_{Environment.ProcessorCount}";
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw + "_TorsaVex_HW_Salt"));
                var hexStr = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                return $"MC-{hexStr.Substring(0, 4)}-{hexStr.Substring(4, 4)}-{hexStr.Substring(8, 4)}";
            }
            catch
            {
                // Random fallback, which differs on each call, so an ID produced here will not be
                // reproduced later.
                var guid = Guid.NewGuid().ToString("N").ToUpperInvariant();
                return $"MC-{guid.Substring(0, 4)}-{guid.Substring(4, 4)}-{guid.Substring(8, 4)}";
            }
        }

        /// <summary>
        /// A key is the first 16 hex digits of SHA-256 over "ID:yyyy-MM-dd:salt", grouped 4-4-4-4.
        /// Trimming and upper-casing the ID makes its case and surrounding spaces irrelevant; a
        /// blank ID gives an empty string.
        /// </summary>
        public static string GenerateKeyForInstance(string instanceId, DateTime expiryDate)
        {
            if (string.IsNullOrWhiteSpace(instanceId)) return "";
            var cleanId = instanceId.Trim().ToUpperInvariant();
            string expiryStr = expiryDate.ToString("yyyy-MM-dd");
            string input = $"{cleanId}:{expiryStr}:{SecretSalt}";

            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            var hexStr = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            return $"{hexStr.Substring(0, 4)}-{hexStr.Substring(4, 4)}-{hexStr.Substring(8, 4)}-{hexStr.Substring(12, 4)}";
        }

        /// <summary>
        /// Recomputes candidate keys and compares them with the input, reporting the matched expiry
        /// through the out parameter. That parameter starts at one year from now so it is set even
        /// on failure.
        /// </summary>
        public bool ValidateKeyLocal(string instanceId, string inputKey, out DateTime expiryDate)
        {
            expiryDate = DateTime.Now.AddYears(1);
            if (string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(inputKey)) return false;

            // Spaces, dashes and case are ignored, so "ab12 cd34-ef56 7890" becomes a 16-character
            // candidate.
            var cleanInput = inputKey.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();
            if (cleanInput.Length != 16) return false;

            var today = DateTime.Now.Date;

            // 1. Lifetime key check
            var lifetimeKeyRaw = GenerateKeyForInstance(instanceId, new DateTime(9999, 12, 31)).Replace("-", "");
            // The lifetime key is bound to the maximum date.
            if (string.Equals(cleanInput, lifetimeKeyRaw, StringComparison.OrdinalIgnoreCase))
            {
                expiryDate = new DateTime(9999, 12, 31);
                return true;
            }

            // 2. Simple Date Range (-60 days past to +5 years and 60 days future)
            var minDate = today.AddDays(-60);
            // Window runs from 60 days ago to five years and 60 days ahead, so about 1,950 keys
            // may be hashed before giving up.
            var maxDate = today.AddYears(5).AddDays(60);
            // Each day is one candidate, and the first match fixes the expiry to that day, which
            // may already lie in the past.
            for (var d = minDate; d <= maxDate; d = d.AddDays(1))
            {
                var keyRaw = GenerateKeyForInstance(instanceId, d).Replace("-", "");
                if (string.Equals(cleanInput, keyRaw, StringComparison.OrdinalIgnoreCase))
                {
                    expiryDate = d;
                    return true;
                }
            }

            // 3. Fallback to yearly expiry strings for any year up to 10 years in future
            for (int y = today.Year; y <= today.Year + 10; y++)
            {
                // Third form: the hash input uses only a year (current year through ten years
                // ahead, 11 candidates) instead of a full date, compared against the first 16 hex
                // digits.
                string expiryStr = $"{y}";
                string input = $"{instanceId.Trim().ToUpperInvariant()}:{expiryStr}:{SecretSalt}";
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var hexStr = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                var keyVal = hexStr.Substring(0, 16);
                if (string.Equals(cleanInput, keyVal, StringComparison.OrdinalIgnoreCase))
                {
                    expiryDate = today.AddYears(1);
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region API Online Communication

        /// <summary>
        /// Online verification comes first; local hashing runs only if the online step did not
        /// return a result. Explicit name and email arguments take precedence over values sent by
        /// the server.
        /// </summary>
        public async Task<(bool Success, string Message, DateTime? ExpiryDate)> ActivateKeyAsync(string inputKey, string? licenseeName = null, string? licenseeEmail = null)
        {
            var key = inputKey?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(key))
            {
                return (false, "Zadejte prosím aktivační licenční klíč.", null);
            }

            // 1. Zkusit online ověření
            try
            {
                using (var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                {
                    // ID and key are URL-escaped so dashes, spaces or other characters in a typed
                    // key do not break the query.
                    var url = $"{ApiVerifyUrl}?akce=verify&ID={Uri.EscapeDataString(Current.InstanceId)}&key={Uri.EscapeDataString(key)}";
                    var resp = await http.GetStringAsync(url);
                    if (!string.IsNullOrWhiteSpace(resp))
                    {
                        using var doc = JsonDocument.Parse(resp);
                        var root = doc.RootElement;

                        // Očekávaný úspěšný JSON:
                        // {"valid": true, "expiry": "2027-05-12", "message": "..."}
                        if (root.TryGetProperty("valid", out var validElem) && validElem.GetBoolean())
                        {
                            // Without a parseable "expiry" the license runs one year from now;
                            // TryParse uses the current culture.
                            DateTime exp = DateTime.Now.AddYears(1);
                            if (root.TryGetProperty("expiry", out var expElem) && DateTime.TryParse(expElem.GetString(), out var parsedExp))
                            {
                                exp = parsedExp;
                            }

                            if (!string.IsNullOrWhiteSpace(licenseeName)) Current.LicensedToName = licenseeName.Trim();
                            else if (root.TryGetProperty("licensedToName", out var nameElem) && !string.IsNullOrWhiteSpace(nameElem.GetString()))
                                Current.LicensedToName = nameElem.GetString();

                            if (!string.IsNullOrWhiteSpace(licenseeEmail)) Current.LicensedToEmail = licenseeEmail.Trim();
                            else if (root.TryGetProperty("licensedToEmail", out var emailElem) && !string.IsNullOrWhiteSpace(emailElem.GetString()))
                                Current.LicensedToEmail = emailElem.GetString();

                            // These writes happen only after a positive answer, so a rejected key
                            // leaves the record untouched.
                            Current.IsFull = true;
                            Current.LicenseKey = key;
                            Current.ActivationDate = DateTime.Now;
                            Current.ExpiryDate = exp;
                            SaveLicense();

                            var namePart = !string.IsNullOrWhiteSpace(Current.LicensedToName) ? $" (licencováno pro: {Current.LicensedToName})" : "";
                            return (true, $"Licence FULL byla úspěšně aktivována{namePart}!", Current.ExpiryDate);
                        }
                        else
                        {
                            // An explicit rejection with a message ends here without trying local
                            // keys. A rejection without a message, or a "valid" field that is not
                            // a boolean (GetBoolean throws), falls through to local validation.
                            if (root.TryGetProperty("message", out var msgElem))
                            {
                                return (false, msgElem.GetString() ?? "Neplatný licenční klíč.", null);
                            }
                        }
                    }
                }
            }
            catch { }

            // 2. Lokální hash ověření (bez připojení k internetu / chráněný fallback)
            if (ValidateKeyLocal(Current.InstanceId, key, out var localExpiry))
            {
                if (!string.IsNullOrWhiteSpace(licenseeName)) Current.LicensedToName = licenseeName.Trim();
                if (!string.IsNullOrWhiteSpace(licenseeEmail)) Current.LicensedToEmail = licenseeEmail.Trim();
                Current.IsFull = true;
                Current.LicenseKey = key;
                Current.ActivationDate = DateTime.Now;
                // A locally matched expiry that is already past, possible from the 60-day back
                // window, is replaced by one year from now.
                Current.ExpiryDate = localExpiry > DateTime.Now ? localExpiry : DateTime.Now.AddYears(1);
                SaveLicense();
                return (true, "Licence FULL byla úspěšně aktivována!", Current.ExpiryDate);
            }

            return (false, "Zadaný licenční klíč není platný pro toto ID instance.", null);
        }

        /// <summary>
        /// Best-effort notice to the server: the response is ignored and failures are swallowed.
        /// </summary>
        public async Task RegisterInstanceOnlineAsync()
        {
            if (string.IsNullOrWhiteSpace(Current.InstanceId)) return;
            try
            {
                using (var http = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var url = "https://api.commander.example/cmd/api.php?akce=register&ID=" + Uri.EscapeDataString(Current.InstanceId) + "&version=1.8";
                    await http.GetStringAsync(url);
                }
            }
            catch { }
        }

        /// <summary>
        /// For renewals with a known expiry, proposes that expiry plus one year. Example: an expiry
        /// 20 days away sends a newExpiry one year and 20 days out. Without an expiry, the plain
        /// order URL is returned.
        /// </summary>
        public string GetOrderUrl(bool isExtension = false)
        {
            var url = $"{OrderRedirUrl}?akce=order&ID={Uri.EscapeDataString(Current.InstanceId)}";
            if (isExtension)
            {
                // Poslat aktuální datum expirace pro připočítání +1 roku
                if (Current.ExpiryDate.HasValue)
                {
                    var expiryStr = Current.ExpiryDate.Value.AddYears(1).ToString("yyyy-MM-dd");
                    url += $"&extend=1&newExpiry={Uri.EscapeDataString(expiryStr)}";
                }
            }
            return url;
        }

        #endregion
    }
}
