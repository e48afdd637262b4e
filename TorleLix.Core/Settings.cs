/*
 * Holds the agent's persistent configuration and the places it is stored. AgentEndpoints checks
 * URLs against fixed host lists and resets stored addresses that fail the check.
 * AgentSettingsStore loads and saves AgentSettings as machine-scoped DPAPI-protected JSON in the
 * common application data folder, migrating the file from an older folder on first load. Load and
 * Save share one lock, Load may call Save, and Load replaces null company lists with empty ones
 * before returning. DatabaseConnectionSettings turns a company's stored fields into a SQL Server
 * connection string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    public static class AgentEndpoints
    {
        public const string DefaultServerBaseUrl = "https://api.sync-service.example";
        public const string DefaultPanelBaseUrl = "https://cp.sync-service.example";
        /// <summary>
        /// Each list is compared case-insensitively against the parsed host only; path and query
        /// are not examined.
        /// </summary>
        public static readonly string[] ServerHosts = new[] { "api.sync-service.example", "my-api.sync-portal.example" };
        public static readonly string[] PanelHosts = new[] { "my.sync-portal.example", "cp.sync-service.example" };
        public static readonly string[] DownloadHosts = new[] { "download.sync-service.example", "download.sync-portal.example" };

        public static bool IsTrustedServer(string url) { return IsTrusted(url, ServerHosts); }
        public static bool IsTrustedPanel(string url) { return IsTrusted(url, PanelHosts); }
        public static bool IsTrustedDownload(string url) { return IsTrusted(url, DownloadHosts); }

        /// <summary>Resets persisted untrusted addresses to the default addresses.</summary>
        public static bool ResetUntrustedAddresses(AgentSettings settings)
        {
            // Returns true when either address was replaced, which Load uses to decide whether to
            // save. A null or blank address fails the check and is replaced.
            if (settings == null) { return false; }
            var changed = false;
            if (!IsTrustedServer(settings.ServerBaseUrl))
            {
                settings.ServerBaseUrl = DefaultServerBaseUrl;
                changed = true;
            }
            if (!IsTrustedPanel(settings.PanelBaseUrl))
            {
                settings.PanelBaseUrl = DefaultPanelBaseUrl;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// A URL passes only if it is absolute after trimming, uses https on the scheme's default
        /// port, has no user info, and has a host in the list. For example, a listed host with port
        /// 443 or no port passes. The same host fails with port 8443, over http, or with user:pw@
        /// before the host.
        /// </summary>
        private static bool IsTrusted(string url, string[] hosts)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
                && string.IsNullOrEmpty(uri.UserInfo)
                && hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
        }
    }

    public sealed class AgentSettings
    {
        public string InstallationId { get; set; }
        public string AgentKey { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// These defaults apply to new instances and to JSON that lacks these keys. Load then
        /// replaces any stored value that fails the host checks.
        /// </summary>
        public string ServerBaseUrl { get; set; } = AgentEndpoints.DefaultServerBaseUrl;
        public string PanelBaseUrl { get; set; } = AgentEndpoints.DefaultPanelBaseUrl;
        public DateTime? PairedAtUtc { get; set; }
        public List<CompanySettings> Companies { get; set; } = new List<CompanySettings>();
        public int PollWaitSeconds { get; set; } = 25;
        public int StatusReportSeconds { get; set; } = 300;
        public bool AutoUpdateEnabled { get; set; } = true;

        [JsonIgnore]
        public bool IsPaired
        {
            // Both values must be non-blank; either one alone counts as unpaired.
            get { return !string.IsNullOrWhiteSpace(Token) && !string.IsNullOrWhiteSpace(AgentKey); }
        }

        public CompanySettings FindCompany(int companyId)
        {
            // Returns the first match, so a duplicated CompanyId hides the later entries.
            return Companies.FirstOrDefault(x => x.CompanyId == companyId);
        }

        /// <summary>
        /// When no entry exists, adds a company with only its id and default connection settings.
        /// The new entry exists only in memory until Save is called.
        /// </summary>
        public CompanySettings EnsureCompany(int companyId)
        {
            var company = FindCompany(companyId);
            if (company == null)
            {
                company = new CompanySettings { CompanyId = companyId };
                Companies.Add(company);
            }
            return company;
        }

        public AgentSettings Clone()
        {
            // Deep copy by a JSON round trip with default serializer settings, so the copy shares
            // no lists or nested objects. JsonIgnore properties are recomputed rather than copied.
            return JsonConvert.DeserializeObject<AgentSettings>(JsonConvert.SerializeObject(this));
        }
    }

    public sealed class CompanySettings
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string EconomicCode { get; set; }
        public string DisplayName { get; set; }
        public DatabaseConnectionSettings Database { get; set; } = new DatabaseConnectionSettings();
        public List<FiscalYearDatabaseSettings> FiscalYearDatabases { get; set; } = new List<FiscalYearDatabaseSettings>();
    }

    public sealed class FiscalYearDatabaseSettings
    {
        public int FiscalYear { get; set; }
        public string Database { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateToExclusive { get; set; }
    }

    public sealed class DatabaseConnectionSettings
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public byte AuthMode { get; set; } = 1; // 1=SQL Server, 2=Windows Authentication
        public string Username { get; set; }
        public string Password { get; set; }

        [JsonIgnore]
        public bool IsConfigured
        {
            get
            {
                // Server and Database are always required; Username is required only when AuthMode
                // is not 2. For example, AuthMode 1 with a blank Username is not configured, while
                // AuthMode 2 with the same values is. Any AuthMode other than 2 is treated like an
                // SQL login here and in BuildConnectionString.
                return !string.IsNullOrWhiteSpace(Server)
                    && !string.IsNullOrWhiteSpace(Database)
                    && (AuthMode == 2 || !string.IsNullOrWhiteSpace(Username));
            }
        }

        public string BuildConnectionString()
        {
            // Throwing here before the builder is created means the Trim calls below never see a
            // null Server or Database.
            if (!IsConfigured)
            {
                throw new InvalidOperationException("اتصال به پایگاه داده حسابداری برای این کسب‌وکار تنظیم نشده است.");
            }

            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = Server.Trim(),
                InitialCatalog = Database.Trim(),
                IntegratedSecurity = AuthMode == 2,
                Encrypt = false,
                TrustServerCertificate = true,
                MultipleActiveResultSets = true,
                ApplicationName = "SeltaRo",
                ConnectTimeout = 15
            };

            // Username is non-blank here because IsConfigured required it whenever
            // IntegratedSecurity is false. Password is not trimmed, and a null one becomes empty.
            if (!builder.IntegratedSecurity)
            {
                builder.UserID = Username.Trim();
                builder.Password = Password ?? string.Empty;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Copies all five fields. Strings are immutable, so changing the clone cannot affect the
        /// original.
        /// </summary>
        public DatabaseConnectionSettings Clone()
        {
            return new DatabaseConnectionSettings
            {
                Server = Server,
                Database = Database,
                AuthMode = AuthMode,
                Username = Username,
                Password = Password
            };
        }

        /// <summary>
        /// Same server and credentials pointed at another catalog. The argument is not checked, so
        /// a blank one makes the clone unconfigured.
        /// </summary>
        public DatabaseConnectionSettings ForDatabase(string database)
        {
            var clone = Clone();
            clone.Database = database;
            return clone;
        }
    }

    public static class AgentSettingsStore
    {
        private const string SettingsFileName = "agent-settings.dat";
        private const string BackupFolderName = "DatabaseObjectBackups";
        /// <summary>
        /// Passed to both Protect and Unprotect. Changing it makes existing files fail to decrypt,
        /// which Load treats as a corrupt file.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorleLix.AgentSettings.v2");
        /// <summary>
        /// Serializes Load and Save within this process only. Monitor locks are reentrant, so Load
        /// can call Save while it holds the lock.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Machine-wide and service writable. Not ApplicationData/LocalApplicationData, because
        /// LocalSystem and an ordinary UI user have different home directories.
        /// </summary>
        public static string Directory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeltaRo"); }
        }

        /// <summary>
        /// The older folder is read only as a migration source and as a read fallback in Load.
        /// </summary>
        public static string LegacyDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorleLix"); }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(Directory, SettingsFileName); }
        }

        public static string LogDirectory
        {
            get { return Path.Combine(Directory, "logs"); }
        }

        public static string BackupDirectory
        {
            get { return Path.Combine(Directory, BackupFolderName); }
        }

        public static string UpdateDirectory
        {
            get { return Path.Combine(Directory, "updates"); }
        }

        /// <summary>
        /// Copies the encrypted settings and the database-object backups from the legacy directory
        /// once, while the target directory holds no settings yet.
        /// </summary>
        public static bool MigrateLegacyData(string legacyDirectory, string directory)
        {
            // Does nothing and returns false when the new folder already has settings or the old
            // one has none, so once a copy exists later calls never copy again.
            var target = Path.Combine(directory, SettingsFileName);
            var source = Path.Combine(legacyDirectory, SettingsFileName);
            if (File.Exists(target) || !File.Exists(source))
            {
                return false;
            }

            System.IO.Directory.CreateDirectory(directory);
            File.Copy(source, target, overwrite: false);
            var legacyBackups = Path.Combine(legacyDirectory, BackupFolderName);
            if (System.IO.Directory.Exists(legacyBackups))
            {
                var targetBackups = Path.Combine(directory, BackupFolderName);
                System.IO.Directory.CreateDirectory(targetBackups);
                // Only files directly inside the backups folder are copied, not subfolders, and
                // files already present at the target are kept.
                foreach (var file in System.IO.Directory.GetFiles(legacyBackups))
                {
                    var targetFile = Path.Combine(targetBackups, Path.GetFileName(file));
                    if (!File.Exists(targetFile))
                    {
                        File.Copy(file, targetFile, overwrite: false);
                    }
                }
            }
            // Any IO or access exception propagates; Load catches those two kinds.
            return true;
        }

        public static AgentSettings Load()
        {
            lock (Sync)
            {
                var settingsPath = SettingsPath;
                // If migration fails and the new file does not exist, this load reads the old file
                // in place. A later Save still writes to the new folder.
                try
                {
                    MigrateLegacyData(LegacyDirectory, Directory);
                }
                catch (IOException)
                {
                    var legacyPath = Path.Combine(LegacyDirectory, SettingsFileName);
                    if (!File.Exists(settingsPath) && File.Exists(legacyPath)) { settingsPath = legacyPath; }
                }
                catch (UnauthorizedAccessException)
                {
                    var legacyPath = Path.Combine(LegacyDirectory, SettingsFileName);
                    if (!File.Exists(settingsPath) && File.Exists(legacyPath)) { settingsPath = legacyPath; }
                }

                AgentSettings settings = null;
                try
                {
                    if (File.Exists(settingsPath))
                    {
                        // The stored format is Base64 text of a DPAPI blob whose plain text is
                        // UTF-8 JSON. The three catches below cover bad Base64, failed decryption
                        // and bad JSON; an IO error while reading the file is not caught.
                        var protectedBytes = Convert.FromBase64String(File.ReadAllText(settingsPath));
                        var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                        settings = JsonConvert.DeserializeObject<AgentSettings>(Encoding.UTF8.GetString(bytes));
                    }
                }
                catch (CryptographicException)
                {
                    TryPreserveCorruptFile();
                }
                catch (FormatException)
                {
                    TryPreserveCorruptFile();
                }
                catch (JsonException)
                {
                    TryPreserveCorruptFile();
                }

                // Missing or unreadable settings fall back to a fresh instance, so Load returns a
                // non-null object unless an uncaught exception escapes.
                settings = settings ?? new AgentSettings();
                var addressesReset = AgentEndpoints.ResetUntrustedAddresses(settings);
                if (string.IsNullOrWhiteSpace(settings.InstallationId))
                {
                    // The "N" format gives 32 hex digits without hyphens. The settings are saved
                    // at once so the id stays the same on the next load.
                    settings.InstallationId = Guid.NewGuid().ToString("N");
                    Save(settings);
                }
                else if (addressesReset)
                {
                    Save(settings);
                }

                // Runs after any Save, so callers never see null Companies, Database or
                // FiscalYearDatabases.
                settings.Companies = settings.Companies ?? new List<CompanySettings>();
                foreach (var company in settings.Companies)
                {
                    company.Database = company.Database ?? new DatabaseConnectionSettings();
                    company.FiscalYearDatabases = company.FiscalYearDatabases ?? new List<FiscalYearDatabaseSettings>();
                }
                return settings;
            }
        }

        /// <summary>
        /// Writes a temporary file first, so an interrupted write leaves the current file intact.
        /// File.Replace then swaps the temporary file in and keeps the previous file as .bak. On
        /// the first save there is nothing to replace, so the temporary file is moved instead.
        /// </summary>
        public static void Save(AgentSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            lock (Sync)
            {
                System.IO.Directory.CreateDirectory(Directory);
                var json = JsonConvert.SerializeObject(settings, Formatting.None);
                // LocalMachine scope ties the blob to this computer instead of a user profile, so
                // the service account and a UI user can both decrypt it.
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine);
                var tempPath = SettingsPath + ".tmp";
                File.WriteAllText(tempPath, Convert.ToBase64String(protectedBytes));
                if (File.Exists(SettingsPath))
                {
                    File.Replace(tempPath, SettingsPath, SettingsPath + ".bak");
                }
                else
                {
                    File.Move(tempPath, SettingsPath);
                }
            }
        }

        /// <summary>
        /// Grants only LocalSystem, local administrators and the current account.
        /// </summary>
        public static void RestrictToServiceAndAdministrators(string path)
        {
            var directoryInfo = System.IO.Directory.CreateDirectory(path);
            var security = new DirectorySecurity();
            // Turns off inheritance and drops inherited entries, so only the rules added below
            // apply.
            security.SetAccessRuleProtection(true, false);
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var trustees = new List<SecurityIdentifier>
            {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            };
            // The running account is added unless it is already one of the two, for example when
            // running as LocalSystem.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (identity.User != null && !trustees.Contains(identity.User)) { trustees.Add(identity.User); }
            }
            // Each rule inherits to subfolders and files, including ones created inside the
            // directory later.
            foreach (var sid in trustees)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    inherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            directoryInfo.SetAccessControl(security);
        }

        /// <summary>
        /// The timestamp is local time to the second, so a second failure within the same second
        /// overwrites the first copy. Copy errors are swallowed so that Load continues with fresh
        /// settings.
        /// </summary>
        private static void TryPreserveCorruptFile()
        {
            try
            {
                File.Copy(SettingsPath, SettingsPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), overwrite: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public sealed class LegacyConnectionCandidate
    {
        public string Username { get; set; }
        public string EconomicCode { get; set; }
        public DateTime? LastUsedUtc { get; set; }
        public DatabaseConnectionSettings Database { get; set; }

        public string Title
        {
            get
            {
                // Example: Username "u1", no EconomicCode, server S and database D give "u1 — S /
                // D". A blank Username is replaced by fixed placeholder text, and the
                // parenthesized code appears only when it is non-blank.
                return (string.IsNullOrWhiteSpace(Username) ? "حساب بدون نام" : Username)
                    + (string.IsNullOrWhiteSpace(EconomicCode) ? string.Empty : " (" + EconomicCode + ")")
                    + " — " + Database.Server + " / " + Database.Database;
            }
        }
    }
}
