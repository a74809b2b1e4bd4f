/*
 * Keeps one set of DVR connection settings in a single JSON file under the user's application-data
 * folder, read and written through SecureJsonHelper. Save packs the arguments into DvrSettingsData
 * for the helper, and Load turns every failure into null. Each member uses the same fixed path, so
 * no setup call is needed first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HikvisionDVRViewer
{
    public static class DvrSettingsManager
    {
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SafeAlarmAI");

        public static readonly string DVR_SETTINGS_FILE = Path.Combine(
            AppDataFolder, "dvr_settings.json");

        public class DvrSettingsData
        {
            public string IpAddress { get; set; }
            public string Port { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public int StoreId { get; set; }
            public string StoreName { get; set; }
            public string Brand { get; set; }
            public string SubBrand { get; set; }
        }

        /// <summary>
        /// Creates the folder only when it is missing, so the helper's write can succeed on a first
        /// run.
        /// </summary>
        private static void EnsureAppDataFolder()
        {
            if (!Directory.Exists(AppDataFolder))
                Directory.CreateDirectory(AppDataFolder);
        }

        public static DvrSettingsData? Load()
        {
            try
            {
                EnsureAppDataFolder();
                if (!File.Exists(DVR_SETTINGS_FILE))
                    return null;

                // HashMismatch gets its own check but returns null like any other failed status,
                // so callers cannot tell a mismatched file from a missing one.
                var loadResult = SecureJsonHelper.LoadWithStatus<DvrSettingsData>(DVR_SETTINGS_FILE);
                if (loadResult.Status == SecureJsonHelper.LoadStatus.HashMismatch)
                {
                    return null;
                }
                if (!loadResult.IsSuccess)
                    return null;

                return loadResult.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The store and brand fields are optional and default to 0 and empty strings. Any
        /// exception turns into false instead of reaching the caller.
        /// </summary>
        public static bool Save(string ip, string port, string username, string password, int storeId = 0, string storeName = "", string brand = "", string subBrand = "")
        {
            try
            {
                EnsureAppDataFolder();
                var data = new DvrSettingsData
                {
                    IpAddress = ip,
                    Port = port,
                    Username = username,
                    Password = password,
                    StoreId = storeId,
                    StoreName = storeName,
                    Brand = brand,
                    SubBrand = subBrand
                };

                SecureJsonHelper.Save(DVR_SETTINGS_FILE, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares only the IP, port, username and password, using ordinal string equality. The
        /// store and brand fields are ignored, and a missing or unreadable file counts as
        /// different.
        /// </summary>
        public static bool IsSameAsStored(string ip, string port, string username, string password)
        {
            try
            {
                var stored = Load();
                if (stored == null) return false;

                return stored.IpAddress == ip &&
                       stored.Port == port &&
                       stored.Username == username &&
                       stored.Password == password;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only that the file exists, so this can be true while Load returns null.
        /// </summary>
        public static bool HasSavedSettings()
        {
            return File.Exists(DVR_SETTINGS_FILE);
        }

        /// <summary>
        /// Delete failures are swallowed, so the file may still exist afterwards.
        /// </summary>
        public static void Delete()
        {
            try
            {
                if (File.Exists(DVR_SETTINGS_FILE))
                    File.Delete(DVR_SETTINGS_FILE);
            }
            catch (Exception)
            {
            }
        }
    }
}
