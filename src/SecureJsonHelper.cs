/*
 * Saves objects as JSON wrapped with a SHA-256 hash and reports on load whether the file still
 * matches that hash. The hash covers the serialized data, the file's name, the machine name and
 * the SECRET constant, so Save and LoadWithStatus must both derive it through ComputeHash. A file
 * edited by hand, renamed or copied to another machine gives HashMismatch. LoadWithStatus reports
 * every outcome as a LoadStatus, and Load returns only the data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// JSON dosyalarını güvenli şekilde okur/yazar
    /// SHA256 checksum ile makine-bazlı bütünlük kontrolü
    /// </summary>
    public static class SecureJsonHelper
    {
        /// <summary>
        /// Appended as the last part of the hash input, so changing it makes every previously saved
        /// file load as HashMismatch.
        /// </summary>
        private const string SECRET = "<SECURE_KEY_PLACEHOLDER>";
        
        /// <summary>
        /// Güvenli JSON kaydetme (hash ile)
        /// </summary>
        public static void Save<T>(string filePath, T data)
        {
            try
            {
                var wrapper = new SecureWrapper<T>
                {
                    Data = data,
                    Hash = ComputeHash(data, filePath)
                };

                // Dizini oluştur
                var directory = Path.GetDirectoryName(filePath);
                // A bare file name gives an empty directory, which means the current directory, so
                // nothing is created.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(wrapper, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, so I/O and serialization errors
                // reach the caller unchanged.
                throw; // Üst katman handle eder
            }
        }

        /// <summary>
        /// Güvenli JSON okuma (hash kontrolü ile)
        /// </summary>
        public static LoadResult<T> LoadWithStatus<T>(string filePath) where T : class
        {
            // Every return path sets Status explicitly, and Data is set only on success.
            var result = new LoadResult<T>();

            try
            {
                if (!File.Exists(filePath))
                {
                    result.Status = LoadStatus.FileNotFound;
                    return result;
                }

                SecureWrapper<T>? wrapper;
                // Both read failures and JSON failures in this block are reported as ParseError
                // rather than UnknownError.
                try
                {
                    var json = File.ReadAllText(filePath);
                    wrapper = JsonSerializer.Deserialize<SecureWrapper<T>>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
                catch
                {
                    result.Status = LoadStatus.ParseError;
                    return result;
                }

                if (wrapper == null)
                {
                    result.Status = LoadStatus.ParseError;
                    return result;
                }

                // A file that parses but has no Data value, or has "Data": null, also counts as
                // ParseError.
                if (wrapper.Data == null)
                {
                    result.Status = LoadStatus.ParseError;
                    return result;
                }

                // Hash kontrolü
                var currentHash = ComputeHash(wrapper.Data, filePath);
                // This is an ordinal string comparison, so it relies on both hashes being the
                // lowercase hex form that ComputeHash returns.
                if (wrapper.Hash != currentHash)
                {
                    result.Status = LoadStatus.HashMismatch;
                    return result;
                }

                result.Data = wrapper.Data;
                result.Status = LoadStatus.Success;
                return result;
            }
            catch (Exception)
            {
                result.Status = LoadStatus.UnknownError;
                return result;
            }
        }

        /// <summary>
        /// Basit versiyon - null döner hata durumunda
        /// </summary>
        public static T? Load<T>(string filePath) where T : class
        {
            // Every status other than Success gives null here, so the caller cannot tell a missing
            // file from a tampered one.
            var result = LoadWithStatus<T>(filePath);
            return result.Data;
        }

        /// <summary>
        /// SHA256 hash hesapla ve küçük harfli hex string olarak döndür
        /// </summary>
        private static string ComputeHash<T>(T data, string filePath)
        {
            try
            {
                var json = JsonSerializer.Serialize(data);
                var machineId = Environment.MachineName;
                var fileName = Path.GetFileName(filePath);
                // Because "|" separates the parts, renaming "cameras.json" to "cams.json" changes
                // the hash even when the data is the same.
                var combined = $"{json}|{fileName}|{machineId}|{SECRET}";

                using (var sha256 = SHA256.Create())
                {
                    // BitConverter returns text such as "AB-01-…"; removing the dashes and
                    // lowering the case gives 64 lowercase hex characters.
                    return BitConverter.ToString(
                        sha256.ComputeHash(Encoding.UTF8.GetBytes(combined))
                    ).Replace("-", "").ToLower();
                }
            }
            catch
            {
                // Any exception while hashing is swallowed here and turns into an empty string.
                return string.Empty;
            }
        }

        /// <summary>
        /// Load işleminin sonucunu temsil eden sınıf
        /// </summary>
        public class LoadResult<T>
        {
            public T? Data { get; set; }
            public LoadStatus Status { get; set; }

            /// <summary>
            /// The enum's default value is Success, so a newly created LoadResult reports success
            /// until Status is set.
            /// </summary>
            public bool IsSuccess => Status == LoadStatus.Success;

            public string GetErrorMessage(string fileName)
            {
                // Success and any unlisted value fall to the default arm and give an empty
                // message.
                return Status switch
                {
                    LoadStatus.FileNotFound => $"'{fileName}' dosyası bulunamadı.",
                    LoadStatus.HashMismatch => $"⚠️ '{fileName}' dosyası yetkisiz olarak değiştirilmiş!\n\n" +
                                                 $"Güvenlik ihlali tespit edildi. Dosyayı silin ve yeniden oluşturun.\n" +
                                                 $"Sorun devam ederse yetkili satıcınızla iletişime geçin.",
                    LoadStatus.ParseError => $"'{fileName}' dosyası bozuk veya geçersiz format içeriyor.\n" +
                                               "Dosyayı silin ve yeniden oluşturun.",
                    LoadStatus.UnknownError => $"'{fileName}' dosyası okunurken beklenmeyen bir hata oluştu.\n" +
                                                $"Yetkili satıcınızla iletişime geçin.",
                    _ => string.Empty
                };
            }
        }

        /// <summary>
        /// Sets the shape of the file on disk: a Data object next to its Hash string.
        /// </summary>
        private class SecureWrapper<T>
        {
            public T? Data { get; set; }
            public string Hash { get; set; } = string.Empty;
        }

        public enum LoadStatus
        {
            Success,
            FileNotFound,
            HashMismatch,
            ParseError,
            UnknownError
        }
    }
}
