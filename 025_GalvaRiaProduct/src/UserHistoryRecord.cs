/*
 * Keeps remembered login entries in memory and stores them as indented JSON. UserRecord holds one
 * entry's flags and name, and its full constructor trims trailing whitespace from the name.
 * UserRecordHistory is a list of these plus the name of the active user. Save wraps the active
 * name and copies of the records in a private storage shape, and Load clears the list and rebuilds
 * it from that shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product;

public class UserRecord
{
    public bool NeetPromptChangePassword { get; set; }

    public bool IsPasswordSaved { get; set; } = true;

    public bool IsOAuthLogin { get; set; }

    public string InputedUserName { get; set; } = string.Empty;

    public string ExpireTimestamp { get; set; } = string.Empty;

    private string guest_user_prefix { get; } = "thsguest_";

    public bool IsSaltAuth { get; set; }

    public bool IsNeedConfirmAuthType { get; set; }

    public UserRecord()
    {
    }

    public UserRecord(string userName, bool isPasswordSaved, bool isOauthLogin, bool need_prompt_change_password, string exprireTimestamp, bool isSaltAuth)
    {
        InputedUserName = userName.TrimEnd();
        IsPasswordSaved = isPasswordSaved;
        IsOAuthLogin = isOauthLogin;
        ExpireTimestamp = exprireTimestamp;
        NeetPromptChangePassword = need_prompt_change_password;
        IsSaltAuth = isSaltAuth;
    }

    public virtual bool IsGuest()
    {
        // A guest is any record whose name begins with the guest prefix; SetActiveUser stores such
        // records but never makes them active.
        return InputedUserName.StartsWith(guest_user_prefix);
    }

    public virtual bool IsBad()
    {
        return string.IsNullOrEmpty(InputedUserName);
    }

    public UserRecord Clone()
    {
        return new UserRecord
        {
            NeetPromptChangePassword = NeetPromptChangePassword,
            IsPasswordSaved = IsPasswordSaved,
            InputedUserName = InputedUserName,
            IsOAuthLogin = IsOAuthLogin,
            ExpireTimestamp = ExpireTimestamp,
            IsSaltAuth = IsSaltAuth,
            IsNeedConfirmAuthType = IsNeedConfirmAuthType
        };
    }
}

public class UserRecordHistory : List<UserRecord>
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class UserRecordHistoryStorage
    {
        public string ActiveUserName { get; set; } = string.Empty;

        public List<UserRecord> Records { get; set; } = [];
    }

    public string ActiveUserName { get; set; } = string.Empty;

    public UserRecord? GetActiveUser()
    {
        return FindUserhistoryRecord(ActiveUserName);
    }

    public void SetActiveUser(UserRecord record)
    {
        // The record is stored first, so a guest record is kept in the list while the active name
        // stays on the previous user.
        UpdateUser(record);
        if (!record.IsGuest())
        {
            ActiveUserName = record.InputedUserName;
        }
    }

    public void UpdateUser(UserRecord record)
    {
        // Stored names are trimmed before comparing but the incoming name is not, so updating
        // "alice" replaces a stored "alice  "; the new record is appended and ends up last.
        RemoveAll(it => it.InputedUserName.TrimEnd().Equals(record.InputedUserName));
        Add(record);
    }

    public bool DeleteUser(string InputedUserName)
    {
        // Matching is exact, without trimming, and true is returned whether or not any entry
        // matched.
        RemoveAll(it => it.InputedUserName.Equals(InputedUserName));
        return true;
    }

    public void DeleteGuestUser()
    {
        RemoveAll(it => it.IsGuest());
    }

    public UserRecord? FindUserhistoryRecord(string InputedUserName)
    {
        var result = this.Where(record => record.InputedUserName == InputedUserName);
        if (result.Any())
        {
            return result.First();
        }

        return null;
    }

    public bool Exists(string InputedUserName)
    {
        return this.Any(record => record.InputedUserName == InputedUserName);
    }

    public bool Save(string Path)
    {
        try
        {
            // Null entries are dropped and the rest are copied, so the written file holds no null
            // records.
            var storage = new UserRecordHistoryStorage
            {
                ActiveUserName = ActiveUserName,
                Records = this.Select(record => record?.Clone())
                    .Where(record => record != null)
                    .Cast<UserRecord>()
                    .ToList()
            };

            JsonHelper.SaveJsonFileAllType(storage, Path, JsonOptions);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while building or writing is logged and reported as false instead of
            // being thrown.
            LogHelper.Quote.LogError(ex.ToString());
            return false;
        }
    }

    public void Load(string path)
    {
        // The list is emptied before reading, so an unreadable file leaves it empty; content that
        // deserializes to null also leaves it empty while ActiveUserName keeps its old value.
        Clear();
        var storage = JsonHelper.DeserializeObjectByString<UserRecordHistoryStorage>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        if (storage is null)
        {
            return;
        }

        ActiveUserName = storage.ActiveUserName ?? string.Empty;
        foreach (var record in storage.Records ?? Enumerable.Empty<UserRecord>())
        {
            if (record != null)
            {
                Add(record.Clone());
            }
        }
    }
}
