/*
 * Keeps the app's user settings in a JSON file under the roaming application data folder, loading
 * it once in the constructor and rewriting the whole file on every change. The constructor seeds
 * defaults, overlays every value found in the file, and creates and saves a random host key when
 * none is stored. Set takes only the listed keys from a patch, saves, and returns Snapshot: a copy
 * of the stored values plus fixed app facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace QuavoLin.QuickSupport
{
    internal class Settings
    {
        /// <summary>
        /// These are the only keys Set may change. hostKey is not among them, so a patch can never
        /// overwrite it.
        /// </summary>
        static readonly string[] Allowed = { "relayUrl", "displayName", "language", "lastId", "deviceToken" };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        readonly string file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "dorveVex QuickSupport", "settings.json");
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Settings()
        {
            // An environment override of the relay wins over the stored value.
            values["relayUrl"] = Environment.GetEnvironmentVariable("QUAVOLIN_RELAY_URL") ?? "wss://relay.dorvevex.com";
            values["displayName"] = "";
            values["language"] = "";
            values["lastId"] = "";
            values["deviceToken"] = "";
            bool hasKey = false;
            try
            {
                // Any read or parse failure, including a null result from Deserialize, falls to
                // the catch below and leaves the defaults in place.
                foreach (var kv in Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)))
                {
                    if (kv.Key == "hostKey") hasKey = true;
                    if (kv.Key == "relayUrl" && Environment.GetEnvironmentVariable("QUAVOLIN_RELAY_URL") != null)
                        continue;
                    // Every key in the file is kept, not just the known ones. A value that is not
                    // a string becomes an empty string.
                    values[kv.Key] = kv.Value as string ?? "";
                }
            }
            catch (Exception) { }   // missing or corrupted

            // hasKey guards the lookup, because values has no hostKey entry until the file
            // supplies one. A stored but empty key is replaced as well.
            if (!hasKey || string.IsNullOrEmpty(values["hostKey"] as string))
            {
                byte[] bytes = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                // 24 random bytes give 48 lowercase hex characters.
                values["hostKey"] = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                Save();
            }
        }

        public Dictionary<string, object> Snapshot()
        {
            var result = new Dictionary<string, object>(values);
            // These fixed entries overwrite any stored key of the same name.
            result["billingUrl"] = "";
            result["apiUrl"] = "";
            result["appVersion"] = Program.Version;
            result["platform"] = "win32";
            result["website"] = "https://dorvevex.com";
            result["accounts"] = false;
            result["mode"] = "quick";
            result["capture"] = "display";
            result["systemLanguage"] = Program.SystemLanguage;
            return result;
        }

        public Dictionary<string, object> Set(object patch)
        {
            var dict = patch as Dictionary<string, object>;
            if (dict != null)
                foreach (var key in Allowed)
                    if (dict.ContainsKey(key))
                    {
                        var v = dict[key];
                        // Non-string values are stored in string form (for example 5 becomes "5"),
                        // and null becomes empty.
                        values[key] = v == null ? "" : Convert.ToString(v);
                    }
            // The file is saved even when patch is not a dictionary, and the caller still gets a
            // fresh snapshot.
            Save();
            return Snapshot();
        }

        void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The whole dictionary, hostKey included, is written each time. Errors are
                // ignored, so after a failed write the change exists only in memory.
                File.WriteAllText(file, Json.Serialize(values));
            }
            catch (Exception) { }
        }
    }
}
