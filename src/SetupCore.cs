/*
 * Defines plain data records for a release, a component and an install request, and lets a request
 * round-trip through a text file. Save writes a schema marker line, then one key=value line per
 * field, where each value is Base64 of its UTF-8 bytes. Load parses the text with
 * SetupEngine.ReadValues, rejects a wrong schema and decodes each field back. Booleans travel as
 * "1"/"0" and sizes as invariant-culture digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalmeNix
{
    internal sealed class SetupRelease
    {
        public string Version;
        public string Package;
        public string Sha256;
        public string Channel;
        public string Source;
        public long Size;
    }

    internal sealed class SetupComponent
    {
        public string Name;
        public string Version;
        public string Path;
        public string Sha256;
        public long Size;
    }

    internal sealed class SetupRequest
    {
        public string Action = "install";
        public string Target;
        public string Package;
        public string PackageSha256;
        public string Version;
        public string Component;
        public string ComponentSha256;
        public string ComponentVersion;
        public string SetupCopy;
        public string Log;
        public string Channel;
        public long PackageSize;
        public long ComponentSize;
        /// <summary>
        /// These true defaults hold only for a new instance; Load sets each flag to false unless
        /// its stored value is exactly "1".
        /// </summary>
        public bool Desktop = true;
        public bool StartMenu = true;
        public bool Register = true;
        public bool PerUser;

        public void Save(string path)
        {
            // The schema line is written unencoded, because Load compares it as raw text rather
            // than through Get.
            List<string> lines = new List<string>(new[] { "schema=DRALEREL_SETUP_REQUEST_1" });
            Add(lines, "action", Action); Add(lines, "target", Target); Add(lines, "package", Package);
            Add(lines, "packageSha256", PackageSha256); Add(lines, "packageSize", PackageSize.ToString(CultureInfo.InvariantCulture));
            Add(lines, "version", Version); Add(lines, "channel", Channel); Add(lines, "component", Component);
            Add(lines, "componentSha256", ComponentSha256); Add(lines, "componentSize", ComponentSize.ToString(CultureInfo.InvariantCulture));
            Add(lines, "componentVersion", ComponentVersion); Add(lines, "setupCopy", SetupCopy); Add(lines, "log", Log);
            Add(lines, "desktop", Desktop ? "1" : "0"); Add(lines, "startMenu", StartMenu ? "1" : "0");
            Add(lines, "register", Register ? "1" : "0"); Add(lines, "perUser", PerUser ? "1" : "0");
            // UTF8Encoding(false) writes no byte-order mark; Load reads with Encoding.UTF8, which
            // would also accept one.
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        public static SetupRequest Load(string path)
        {
            Dictionary<string, string> values = SetupEngine.ReadValues(File.ReadAllText(path, Encoding.UTF8));
            string schema;
            // A missing schema key or any other marker value makes the whole file fail with
            // InvalidDataException before any field is read.
            if (!values.TryGetValue("schema", out schema) || schema != "DRALEREL_SETUP_REQUEST_1")
                throw new InvalidDataException("Неверный файл задания установки.");
            SetupRequest request = new SetupRequest();
            // A missing action becomes an empty string here, not the "install" default.
            request.Action = Get(values, "action"); request.Target = Get(values, "target");
            request.Package = Get(values, "package"); request.PackageSha256 = Get(values, "packageSha256");
            request.Version = Get(values, "version"); request.Channel = Get(values, "channel");
            request.Component = Get(values, "component"); request.ComponentSha256 = Get(values, "componentSha256");
            request.ComponentVersion = Get(values, "componentVersion"); request.SetupCopy = Get(values, "setupCopy");
            request.Log = Get(values, "log");
            // NumberStyles.None accepts only plain digits, so "-5" or " 12" fail, and TryParse
            // then leaves the size at 0.
            long.TryParse(Get(values, "packageSize"), NumberStyles.None, CultureInfo.InvariantCulture, out request.PackageSize);
            long.TryParse(Get(values, "componentSize"), NumberStyles.None, CultureInfo.InvariantCulture, out request.ComponentSize);
            request.Desktop = Get(values, "desktop") == "1"; request.StartMenu = Get(values, "startMenu") == "1";
            request.Register = Get(values, "register") == "1"; request.PerUser = Get(values, "perUser") == "1";
            return request;
        }

        private static void Add(List<string> lines, string key, string value)
        {
            // Base64 keeps '=' and line breaks inside values from breaking the line format; for
            // example "ab" is stored as "YWI=". Null is saved as empty, so it loads back as "".
            lines.Add(key + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }
        private static string Get(Dictionary<string, string> values, string key)
        {
            string encoded;
            // Missing and empty entries both yield an empty string, while malformed Base64 makes
            // Convert.FromBase64String throw FormatException.
            if (!values.TryGetValue(key, out encoded) || string.IsNullOrEmpty(encoded))
                return string.Empty;
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
    }
}
