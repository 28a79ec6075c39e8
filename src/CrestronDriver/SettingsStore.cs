/*
 * Saves and loads the system roster as JSON through a string key-value license store. Each value
 * is UTF-8 encoded, Base64 encoded and split into parts of at most 1000 characters. The parts sit
 * under numbered keys, with a separate "_n" key holding the part count. Every key carries a prefix
 * derived from a hash of the instance id, so instances sharing the store keep separate keys. Read
 * and write failures are logged and swallowed: loading yields whatever HmSystem.FromJson makes of
 * null, and saving leaves the store as far as it got.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// The whole roster as one JSON blob, stored in parts through the store the
    /// driver already had, so the roster survives a restart of the driver process.
    /// </summary>
    internal sealed class SettingsStore
    {
        /// <summary>
        /// Public limit on key length. LongestKey gives the length of the longest key a save will
        /// write, for comparison with it.
        /// </summary>
        public const int MaxKeyLength = 32;
        private const int PartSize = 1000;

        private readonly ILicenseStore _store;
        private readonly string _prefix;
        private readonly Action<string> _log;

        public SettingsStore(ILicenseStore store, string instanceId, Action<string> log)
        {
            _store = store;
            // The prefix is "ZH", then 8 hex characters, then "_", which is 11 characters in all.
            _prefix = "ZH" + ShortHash(instanceId) + "_";
            _log = log;
        }

        public HmSystem LoadSystem()
        {
            return HmSystem.FromJson(Get("system"));
        }

        public void SaveSystem(HmSystem system)
        {
            Set("system", system == null ? null : system.ToJson());
        }

        private string Get(string name)
        {
            try
            {
                string count = _store.Get(_prefix + name + "_n");
                int parts;
                // A missing, non-numeric, zero or negative count all read as no stored value.
                if (string.IsNullOrEmpty(count) || !int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out parts) || parts <= 0)
                    return null;
                StringBuilder joined = new StringBuilder();
                for (int i = 0; i < parts; i++)
                {
                    string piece = _store.Get(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture));
                    // A single missing part voids the whole value, rather than returning a
                    // truncated Base64 string.
                    if (piece == null) return null;
                    joined.Append(piece);
                }
                // A corrupt Base64 string throws here, and the catch below turns that into null.
                return Encoding.UTF8.GetString(Convert.FromBase64String(joined.ToString()));
            }
            catch (Exception ex)
            {
                if (_log != null) _log("Leitura de '" + name + "' falhou: " + ex.Message);
                return null;
            }
        }

        private void Set(string name, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    // An empty or null value is recorded as a count of 0. Old part keys are not
                    // rewritten.
                    _store.Set(_prefix + name + "_n", "0");
                    return;
                }
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                // This is ceiling division. For example, 2500 encoded characters give 3 parts of
                // 1000, 1000 and 500.
                int count = (encoded.Length + PartSize - 1) / PartSize;
                for (int i = 0; i < count; i++)
                    _store.Set(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture),
                        encoded.Substring(i * PartSize, Math.Min(PartSize, encoded.Length - i * PartSize)));
                // The count is written after all parts, so a read only sees the new count once
                // every part it names is stored.
                _store.Set(_prefix + name + "_n", count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                if (_log != null) _log("Gravacao de '" + name + "' falhou: " + ex.Message);
            }
        }

        /// <summary>Short hex hash of the instance id, used in the key prefix.</summary>
        private static string ShortHash(string id)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id ?? string.Empty));
                // Only the first 4 hash bytes are used. They render as 8 lowercase hex digits,
                // with BitConverter's dashes stripped out.
                return BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        internal int LongestKey(int parts)
        {
            // This is the key of the last part, which is index parts minus 1, floored at 0. For
            // example, 3 parts give the key ending "system_2", which is 11 + 8 = 19 characters.
            return (_prefix + "system_" + Math.Max(parts - 1, 0).ToString(CultureInfo.InvariantCulture)).Length;
        }
    }
}
