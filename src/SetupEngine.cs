using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace GalmeNix
{
    internal static class SetupEngine
    {
        private const string ProductName = "DraleRel EEG";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DraleRel";

        public static Dictionary<string, string> ReadValues(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        public static string ChannelSource(string source, string channel)
        {
            return source.TrimEnd('/') + "/" + channel + "/";
        }

        public static SetupRelease ReadRelease(string source, string channel)
        {
            Dictionary<string, string> values = ReadValues(ReadText(source + "release.txt"));
            SetupRelease release = new SetupRelease();
            values.TryGetValue("version", out release.Version);
            values.TryGetValue("package", out release.Package);
            values.TryGetValue("sha256", out release.Sha256);
            if (string.IsNullOrEmpty(release.Version) || string.IsNullOrEmpty(release.Package) || string.IsNullOrEmpty(release.Sha256))
                throw new InvalidDataException("Описание выпуска " + source + "release.txt неполное.");
            release.Size = ReadSize(values);
            release.Channel = channel;
            release.Source = source;
            return release;
        }

        public static SetupComponent ReadComponent(string source, string name)
        {
            Dictionary<string, string> values = ReadValues(ReadText(source + name + ".txt"));
            SetupComponent component = new SetupComponent();
            component.Name = name;
            values.TryGetValue("version", out component.Version);
            values.TryGetValue("path", out component.Path);
            values.TryGetValue("sha256", out component.Sha256);
            component.Size = ReadSize(values);
            return component;
        }

        public static string Fetch(string source, string path, long size, string sha256, string directory, Action<long> progress, CancellationToken cancel)
        {
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, Path.GetFileName(path));
            WebRequest request = WebRequest.Create(source + path);
            using (cancel.Register(request.Abort))
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(file))
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, count);
                    total += count;
                    if (progress != null)
                        progress(total);
                }
            }
            Verify(file, size, sha256);
            return file;
        }

        public static string FormatSize(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " МБ";
        }

        public static bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static string DefaultTargetFor(bool perUser)
        {
            if (perUser)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DraleRel");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DraleRel");
        }

        public static string InstalledLocation(bool perUser)
        {
            using (RegistryKey key = Root(perUser).OpenSubKey(UninstallKey))
            {
                return key == null ? null : key.GetValue("InstallLocation") as string;
            }
        }

        public static void Install(SetupRequest request, Action<string> log)
        {
            log("Установка " + ProductName + " " + request.Version + " (" + request.Channel + ") в " + request.Target);
            Verify(request.Package, request.PackageSize, request.PackageSha256);
            Extract(request.Package, request.Target);
            log("Файлы программы распакованы.");
            if (!string.IsNullOrEmpty(request.Component))
            {
                Verify(request.Component, request.ComponentSize, request.ComponentSha256);
                Extract(request.Component, Path.Combine(request.Target, "postgresql"));
                log("PostgreSQL " + request.ComponentVersion + " установлен.");
            }
            string setup = Path.Combine(request.Target, "DraleRelSetup.exe");
            File.Copy(request.SetupCopy, setup, true);
            string[] shortcuts = Shortcuts(request.PerUser);
            string program = Path.Combine(request.Target, "DraleRel.exe");
            if (request.Desktop)
                WriteShortcut(shortcuts[0], program, log);
            if (request.StartMenu)
                WriteShortcut(shortcuts[1], program, log);
            if (request.Register)
            {
                using (RegistryKey key = Root(request.PerUser).CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", ProductName);
                    key.SetValue("DisplayVersion", request.Version);
                    key.SetValue("InstallLocation", request.Target);
                    key.SetValue("UninstallString", "\"" + setup + "\" --uninstall" + (request.PerUser ? " --per-user" : string.Empty));
                }
                log("Программа зарегистрирована в списке установленных.");
            }
            log(ProductName + " " + request.Version + " установлен.");
        }

        public static void Uninstall(string target, Action<string> log)
        {
            Uninstall(target, false, log);
        }

        public static void Uninstall(string target, bool perUser, Action<string> log)
        {
            if (log == null)
                log = delegate(string line) { };
            foreach (string shortcut in Shortcuts(perUser))
            {
                if (File.Exists(shortcut))
                    File.Delete(shortcut);
            }
            log("Ярлыки удалены.");
            Root(perUser).DeleteSubKeyTree(UninstallKey, false);
            log("Регистрация удалена.");
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            log("Папка " + target + " удалена. Базы данных, исследования, настройки и лицензии сохранены.");
        }

        private static string ReadText(string address)
        {
            using (WebResponse response = WebRequest.Create(address).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static long ReadSize(Dictionary<string, string> values)
        {
            string text;
            long size;
            values.TryGetValue("size", out text);
            long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out size);
            return size;
        }

        private static void Verify(string file, long size, string sha256)
        {
            if (new FileInfo(file).Length != size)
                throw new InvalidDataException("Размер файла " + Path.GetFileName(file) + " не совпадает с опубликованным.");
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty);
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма SHA-256 файла " + Path.GetFileName(file) + " не совпадает с опубликованной.");
            }
        }

        private static void Extract(string archive, string directory)
        {
            string root = Path.GetFullPath(Path.Combine(directory, "."));
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Файл " + entry.FullName + " в пакете указывает за пределы папки " + directory + ".");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(path, true);
                }
            }
        }

        private static RegistryKey Root(bool perUser)
        {
            return perUser ? Registry.CurrentUser : Registry.LocalMachine;
        }

        private static string[] Shortcuts(bool perUser)
        {
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(perUser ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.CommonDesktopDirectory), ProductName + ".url"),
                Path.Combine(Environment.GetFolderPath(perUser ? Environment.SpecialFolder.Programs : Environment.SpecialFolder.CommonPrograms), ProductName + ".url")
            };
        }

        private static void WriteShortcut(string path, string program, Action<string> log)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(program).AbsoluteUri + "\r\n", new UTF8Encoding(false));
            log("Ярлык создан: " + path);
        }
    }
}
