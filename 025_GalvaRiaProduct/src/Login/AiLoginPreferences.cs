/*
 * Persists login preferences for the current account, plus up to nine other accounts, as one JSON
 * file. The credential itself is kept in an ILoginCredentialStore. Reading normalizes the saved
 * data: invalid or duplicate history entries are dropped, and an expired SMS or third-party
 * credential switches off remember-password and auto-login. Each credential save starts from
 * CreateForSave, which reloads the file and pushes the previous current account into history. The
 * file is written once before the store is touched and again afterwards, so the saved flags
 * reflect whether the credential was actually stored. ForAccount switches to another known account
 * without writing anything.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Logging;
using GalvaRia.Util;
using GalvaRia.Util.Paths;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.Login
{
    public sealed class AiLoginPreferences
    {
        public bool RememberPassword { get; set; }
        public bool AutoLogin { get; set; }
        public bool IsSmsLogin { get; set; }
        public bool IsThirdPartyLogin { get; set; }
        /// <summary>
        /// Stays 0 unless a credential was stored and the reported length is between 1 and 4096.
        /// </summary>
        public int SavedPasswordLength { get; set; }
        /// <summary>
        /// Unix seconds, where 0 means no expiry was recorded. For third-party logins 0 skips the
        /// expiry check, but an SMS login with 0 counts as expired.
        /// </summary>
        public long CredentialExpiresAtUnixSeconds { get; set; }
        /// <summary>
        /// Holds only the other accounts. Read and OtherAccounts cap it at nine, which with the
        /// current account gives ten.
        /// </summary>
        public List<AiLoginAccountPreferences> History { get; set; } = [];
        /// <summary>
        /// Scope key passed to the credential store on every save and delete in this class.
        /// </summary>
        public const string CredentialScope = "ai-product.quote-login";
        public string Account { get; set; } = string.Empty;

        /// <summary>
        /// Returns the current account first and then history in stored order. Blank or over-long
        /// names are dropped, duplicates are removed case-insensitively with the first spelling
        /// kept, and at most ten are returned. For example, Account "Alice" with history "alice",
        /// "Bob" and " " yields "Alice" and "Bob".
        /// </summary>
        public IReadOnlyList<string> GetAccounts()
        {
            return new[] { Account }
                            .Concat((History ?? []).Select(item => item.Account))
                            .Where(IsValidAccount)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(10)
                            .ToArray();
        }

        /// <summary>
        /// The same account, compared case-insensitively, returns this very instance, so any change
        /// made by the caller affects the original. Otherwise a new instance is built from the
        /// matching history entry. An unknown account gets all defaults, and its history becomes
        /// every other account, including the previous current one.
        /// </summary>
        public AiLoginPreferences ForAccount(string account)
        {
            if (string.Equals(account, Account, StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }
            AiLoginAccountPreferences? saved = History?.FirstOrDefault(item =>
                            string.Equals(item.Account, account, StringComparison.OrdinalIgnoreCase)
            );
            AiLoginPreferences result = new()
            {
                Account = account,
                RememberPassword = saved?.RememberPassword == true,
                AutoLogin = saved?.AutoLogin == true,
                IsSmsLogin = saved?.IsSmsLogin == true,
                IsThirdPartyLogin = saved?.IsThirdPartyLogin == true,
                SavedPasswordLength = saved?.SavedPasswordLength ?? 0,
                CredentialExpiresAtUnixSeconds = saved?.CredentialExpiresAtUnixSeconds ?? 0,
                History = OtherAccounts(account)
            };
            // The expiry and auto-login rules are applied again because a history entry may have
            // expired since it was saved.
            ValidateCredentialPreferences(result);
            return result;
        }

        /// <summary>
        /// Computed once when the type is first used. It is true only on macOS with the environment
        /// variable set to "1", an instance root that is set and differs from DefaultTestRoot by
        /// exact string comparison, and a zero-length marker file in Resources beside the app base
        /// directory.
        /// </summary>
        public static bool IsBackgroundAcceptance { get; } =
                        OperatingSystem.IsMacOS()
                        && Environment.GetEnvironmentVariable("GALVARIA_BACKGROUND_ACCEPTANCE") == "1"
                        && InstancePaths.Root is { } instanceRoot && instanceRoot != DefaultTestRoot
                        && new System.IO.FileInfo(
                                        System.IO.Path.Combine(
                                                        AppContext.BaseDirectory,
                                                        "..",
                                                        "Resources",
                                                        "galvaria-ai-test-package"
                                        )
                        ) is { Exists: true } file
                        && file.Length == 0;
        public static string DefaultTestRoot
        {
            get
            {
                return System.IO.Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "galvaria-ai-instance"
                );
            }
        }
        /// <summary>
        /// In background acceptance mode, startup files live under DefaultTestRoot/config instead
        /// of AppPaths.ConfigDir. The name is appended below ai-product/auth in both cases.
        /// </summary>
        internal static string StartupAuthPath(string name)
        {
            return System.IO.Path.Combine(
                            (IsBackgroundAcceptance ? System.IO.Path.Combine(DefaultTestRoot, "config") : AppPaths.ConfigDir),
                            "ai-product",
                            "auth",
                            name
            );
        }
        /// <summary>
        /// Always uses AppPaths.ConfigDir, so Load and every save ignore background acceptance
        /// mode. Only LoadStartup follows it.
        /// </summary>
        private static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(
                                AppPaths.ConfigDir,
                                "ai-product",
                                "auth",
                                "login-preferences.json"
                );
            }
        }

        public static AiLoginPreferences Load()
        {
            return Read(FilePath);
        }

        internal static AiLoginPreferences LoadStartup()
        {
            return Read(StartupAuthPath("login-preferences.json"));
        }

        /// <summary>
        /// A missing file, an IOException or an UnauthorizedAccessException each yield a default
        /// instance. Other exception types are not caught here.
        /// </summary>
        private static AiLoginPreferences Read(string path)
        {
            AiLoginPreferences preferences;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return new AiLoginPreferences();
                }

                preferences =
                                JsonHelper.DeserializeObjectByString<AiLoginPreferences>(
                                                System.IO.File.ReadAllText(path)
                                )
                                ?? new AiLoginPreferences();
            }
            catch (Exception ex)
            when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                LogHelper.Quote.LogWarn("[AiLogin] Preferences unavailable: " + ex.GetType().Name);
                return new AiLoginPreferences();
            }
            // If the current account is blank or longer than 256 characters, the whole file is
            // discarded, history included.
            if (!IsValidAccount(preferences.Account))
            {
                return new AiLoginPreferences();
            }

            // Null and invalid entries are removed, the first entry for each account is kept
            // case-insensitively, and the list is capped at nine.
            preferences.History = (preferences.History ?? [])
                            .Where(item => item != null && IsValidAccount(item.Account))
                            .DistinctBy(item => item.Account, StringComparer.OrdinalIgnoreCase)
                            .Take(9)
                            .ToList();
            ValidateCredentialPreferences(preferences);
            return preferences;
        }

        private static bool IsValidAccount(string account)
        {
            return !string.IsNullOrWhiteSpace(account) && account.Length <= 256;
        }
        /// <summary>
        /// An SMS credential is expired once its expiry is at or before now, and that includes an
        /// expiry of 0. A third-party credential expires only when its expiry is positive and has
        /// passed. Password logins never count as expired here. For example, IsSmsLogin with expiry
        /// 0 is expired.
        /// </summary>
        internal bool IsSavedCredentialExpired
        {
            get
            {
                return (IsSmsLogin || (IsThirdPartyLogin && CredentialExpiresAtUnixSeconds > 0))
                                && CredentialExpiresAtUnixSeconds
                                        <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        /// <summary>
        /// An expired credential clears both flags. Auto-login is then always cleared whenever
        /// remember-password is off, so auto-login can never be saved without it.
        /// </summary>
        private static void ValidateCredentialPreferences(
                        AiLoginPreferences preferences
        )
        {
            if (preferences.IsSavedCredentialExpired)
            {
                preferences.RememberPassword = false;
                preferences.AutoLogin = false;
            }
            preferences.AutoLogin &= preferences.RememberPassword;
        }

        /// <summary>
        /// Reloads the file from disk instead of using an in-memory instance. The new record has
        /// every flag off, and its history is the previous current account plus the previous
        /// history, minus the target account.
        /// </summary>
        private static AiLoginPreferences CreateForSave(string account)
        {
            AiLoginPreferences previous = Load();
            return new AiLoginPreferences { Account = account, History = previous.OtherAccounts(account) };
        }
        /// <summary>
        /// A snapshot of the current account goes first, so it becomes the most recent history
        /// entry. For example, Account "A" with history B, a, C and target "C" gives A, B: C is
        /// filtered out and "a" loses to the earlier "A".
        /// </summary>
        private List<AiLoginAccountPreferences> OtherAccounts(string account)
        {
            List<AiLoginAccountPreferences> all =
                            [
                                            new AiLoginAccountPreferences
                                            {
                                                            Account = Account,
                                                            RememberPassword = RememberPassword,
                                                            AutoLogin = AutoLogin,
                                                            IsSmsLogin = IsSmsLogin,
                                                            IsThirdPartyLogin = IsThirdPartyLogin,
                                                            SavedPasswordLength = SavedPasswordLength,
                                                            CredentialExpiresAtUnixSeconds =
                                                                            CredentialExpiresAtUnixSeconds
                                            },
                                            .. (History ?? [])
                            ];
            return [
                            ..all.Where(item => IsValidAccount(item.Account)
                                        && !string.Equals(
                                                        item.Account,
                                                        account,
                                                        StringComparison.OrdinalIgnoreCase
                                        ))
                                        .DistinctBy(
                                                        item => item.Account,
                                                        StringComparer.OrdinalIgnoreCase
                                        )
                                        .Take(9)
                ];
        }

        /// <summary>
        /// Because it goes through Load, the normalized history and flags are what get written
        /// back.
        /// </summary>
        public static void DisableAutoLogin()
        {
            AiLoginPreferences preferences = Load();
            preferences.AutoLogin = false;
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);
        }

        /// <summary>
        /// Makes the account current without touching the credential store, and auto-login is
        /// always cleared.
        /// </summary>
        public static void RecordAccount(string account)
        {
            AiLoginPreferences preferences = Load().ForAccount(account);
            preferences.AutoLogin = false;
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);
        }

        /// <summary>
        /// The first write records the account as an SMS login with remember-password off before
        /// the store is touched. The credential is kept only when expires parses as Unix seconds in
        /// the future and the store save succeeds. Otherwise any stored credential for the account
        /// is deleted and the flags stay off. For example, expires "abc" leads straight to the
        /// delete.
        /// </summary>
        public static void SaveSms(
                        ILoginCredentialStore store,
                        string account,
                        string credential,
                        string expires
        )
        {
            AiLoginPreferences preferences = CreateForSave(account);
            preferences.IsSmsLogin = true;
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);
            if (
                            !long.TryParse(expires, out long expiresAt)
                            || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            || !store.SaveCredential(CredentialScope, account, credential)
            )
            {
                store.DeleteCredential(CredentialScope, account);
            }
            else
            {
                preferences.CredentialExpiresAtUnixSeconds = expiresAt;
                preferences.RememberPassword = true;
                preferences.AutoLogin = true;
            }
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);
        }

        /// <summary>
        /// Remember is forced off when the given expiry has already passed. An expiry of 0 counts
        /// as no expiry, so the request is honored. A password length of 0 keeps
        /// SavedPasswordLength at 0.
        /// </summary>
        public static bool SaveThirdParty(
                        ILoginCredentialStore store,
                        string account,
                        string credential,
                        bool remember,
                        bool autoLogin,
                        long expiry
        )
        {
            AiLoginPreferences preferences = CreateForSave(account);
            preferences.IsThirdPartyLogin = true;
            preferences.CredentialExpiresAtUnixSeconds = expiry;
            return SaveCredentialPreferences(store, preferences, credential, remember && !preferences.IsSavedCredentialExpired, autoLogin, 0);
        }

        public static bool Save(
                        ILoginCredentialStore store,
                        string account,
                        string credential,
                        bool remember,
                        bool autoLogin,
                        int passwordLength
        )
        {
            // The plain password path leaves CredentialExpiresAtUnixSeconds at 0, which
            // IsSavedCredentialExpired ignores for this login type.
            return SaveCredentialPreferences(
                            store,
                            CreateForSave(account),
                            credential,
                            remember,
                            autoLogin,
                            passwordLength
            );
        }

        /// <summary>
        /// The first write persists the account with remember-password and auto-login off, so a
        /// failure in the store never leaves the file claiming a stored credential.
        /// </summary>
        private static bool SaveCredentialPreferences(
                        ILoginCredentialStore store,
                        AiLoginPreferences preferences,
                        string credential,
                        bool remember,
                        bool autoLogin,
                        int passwordLength
        )
        {
            string account = preferences.Account;
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);

            // The store is asked to save only when remember is requested. Otherwise any existing
            // credential for the account is deleted.
            bool credentialSaved = remember && store.SaveCredential(CredentialScope, account, credential);
            if (!remember)
            {
                store.DeleteCredential(CredentialScope, account);
            }

            preferences.RememberPassword = credentialSaved;
            // The length is kept only when the credential was stored and lies between 1 and 4096.
            // For example, 12 is kept, while 5000 or 0 becomes 0.
            preferences.SavedPasswordLength = !credentialSaved || passwordLength <= 0 || passwordLength > 4096
                            ? 0
                            : passwordLength;
            preferences.AutoLogin = credentialSaved && autoLogin;
            JsonHelper.SaveJsonFileAllType(preferences, FilePath);
            // Returns false only when remembering was requested and the store failed. Not
            // remembering counts as success.
            return !remember || credentialSaved;
        }
    }

    /// <summary>
    /// Per-account snapshot with the same fields as AiLoginPreferences. ForAccount and
    /// OtherAccounts copy these fields one by one, so a new field must be added in both places to
    /// survive switching accounts.
    /// </summary>
    public sealed class AiLoginAccountPreferences
    {
        public string Account { get; set; } = string.Empty;
        public bool RememberPassword { get; set; }
        public bool AutoLogin { get; set; }
        public bool IsSmsLogin { get; set; }
        public bool IsThirdPartyLogin { get; set; }
        public int SavedPasswordLength { get; set; }
        public long CredentialExpiresAtUnixSeconds { get; set; }
    }
}
