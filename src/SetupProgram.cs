/*
 * Runs a Windows setup program in one of several modes chosen by command-line switches: a WPF
 * wizard, an unattended install, an uninstall, or rendering wizard pages to PNG files.
 * Machine-wide work is handed to a second copy of the same executable, started with the runas
 * verb. The two processes share a temporary folder that holds a saved request and a log file. The
 * child appends progress lines to the log and reports a failure as a line starting with "ERROR: ";
 * the parent polls the log, forwards the lines and turns the error into an exception. Uninstall
 * first relaunches a copy of the executable from the temp folder, and that copy confirms and
 * performs the removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalmeNix {
  internal static class SetupProgram {
    /// <summary>
    /// Win32 error code that the runas launch reports when the administrator prompt is declined;
    /// RunElevated turns it into a readable message.
    /// </summary>
    private const int ErrorCancelled = 1223;

    [STAThread]
    private static int Main(string[] args) {
      var options = Parse(args);
      var channel = "stable";
      // The channel is fixed to stable; --source only replaces the base address passed to
      // ChannelSource.
      var source = SetupEngine.ChannelSource(Value(options, "source") ?? "https://packages.example", channel);
      try {
        // Switches are checked in this order and the first one present wins, so --uninstall
        // --quiet goes to StartUninstall, not Quiet.
        if (options.ContainsKey("elevated")) return Elevated(Value(options, "elevated"));
        if (options.ContainsKey("uninstall-from-temp")) return UninstallFromTemp(Value(options, "uninstall-from-temp"), options.ContainsKey("quiet"), options.ContainsKey("per-user"));
        if (options.ContainsKey("uninstall")) return StartUninstall(options.ContainsKey("quiet"), options.ContainsKey("per-user"));
        if (options.ContainsKey("quiet")) return Quiet(options, source, channel);
        if (options.ContainsKey("render")) return Render(Value(options, "render"), source, channel);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var window = new SetupWindow(source, channel);
        // Release data starts loading once the window is loaded; the returned task is not awaited
        // here.
        window.Loaded += delegate { window.LoadReleaseAsync(); };
        return app.Run(window);
      } catch (Exception e) {
        // In quiet mode an error goes to standard error with exit code 1 instead of a message box.
        if (options.ContainsKey("quiet")) { Console.Error.WriteLine(e.Message); return 1; }
        MessageBox.Show(e.Message, "Установка DraleRel", MessageBoxButton.OK, MessageBoxImage.Error);
        return 1;
      }
    }

    /// <summary>
    /// Runs an install or uninstall request with the rights it needs and passes progress lines to
    /// log. Per-user requests run in this process. Otherwise the request is saved into a fresh temp
    /// folder and run here if this process is already elevated, or else by an elevated child
    /// started with --elevated.
    /// </summary>
    internal static void RunElevated(SetupRequest request, Action<string> log) {
      if (request.PerUser) {
        // A null log becomes a no-op so the engine can call it unconditionally.
        log = log ?? delegate {};
        if (request.Action == "uninstall") SetupEngine.Uninstall(request.Target, true, log);
        else SetupEngine.Install(request, log);
        return;
      }
      var transfer = Path.Combine(Path.GetTempPath(), "GalmeNix-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(transfer);
      var requestPath = Path.Combine(transfer, "request.txt");
      // The log path is set before Save so that the child writes its progress to the file Relay
      // reads.
      request.Log = Path.Combine(transfer, "setup.log");
      request.Save(requestPath);
      try {
        // When already elevated the request runs directly with no child; the finally block still
        // deletes the transfer folder.
        if (SetupEngine.IsElevated()) {
          if (request.Action == "uninstall") SetupEngine.Uninstall(request.Target, log);
          else SetupEngine.Install(request, log);
          return;
        }
        Process process;
        try {
          process = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--elevated \"" + requestPath + "\"") { UseShellExecute = true, Verb = "runas", WorkingDirectory = transfer });
        } catch (System.ComponentModel.Win32Exception e) {
          if (e.NativeErrorCode == ErrorCancelled) throw new InvalidOperationException("Не получено подтверждение администратора Windows.");
          throw;
        }
        if (process == null) throw new InvalidOperationException("Не удалось запустить установку с правами администратора.");
        using (process) {
          long offset = 0;
          string failure = null;
          // Every 300 ms, complete lines added since offset are forwarded while the child runs.
          while (!process.WaitForExit(300)) {
            offset = Relay(request.Log, offset, log, ref failure);
          }
          // After exit, a short pause and a final Relay pick up lines written just before the
          // child ended.
          Thread.Sleep(150);
          Relay(request.Log, offset, log, ref failure);
          // A relayed ERROR line supplies the message; without one, the exit code is reported.
          if (process.ExitCode != 0) throw new InvalidOperationException(failure ?? ("Установка завершилась с ошибкой " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + "."));
        }
      } finally {
        // Cleanup errors are ignored so they cannot replace the install result or its exception.
        try { Directory.Delete(transfer, true); } catch (Exception) {}
      }
    }

    /// <summary>
    /// Reads the log from offset and returns the offset just past the last newline read. Each
    /// complete non-blank line goes to log, and the text after an "ERROR: " prefix goes to failure
    /// instead. A trailing partial line waits for the next call: with offset 10, length 25 and the
    /// last newline at index 11 of the read bytes, it returns 22. A missing file or an IOException
    /// returns offset unchanged.
    /// </summary>
    private static long Relay(string path, long offset, Action<string> log, ref string failure) {
      if (!File.Exists(path)) return offset;
      try {
        // The share flags let the file be opened while the child still appends to it.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
          if (stream.Length <= offset) return offset;
          stream.Seek(offset, SeekOrigin.Begin);
          var bytes = new byte[stream.Length - offset];
          var count = stream.Read(bytes, 0, bytes.Length);
          int end = Array.LastIndexOf(bytes, (byte)10, count - 1);
          if (end < 0) return offset;
          foreach (var line in Encoding.UTF8.GetString(bytes, 0, end + 1).Split('\n')) {
            var text = line.Trim('\r', ' ');
            if (text.Length == 0) continue;
            // Error lines are not logged, and a later ERROR line replaces an earlier one.
            if (text.StartsWith("ERROR: ", StringComparison.Ordinal)) failure = text.Substring(7);
            else if (log != null) log(text);
          }
          return offset + end + 1;
        }
      } catch (IOException) { return offset; }
    }

    /// <summary>
    /// Entry point of the elevated child. It runs the saved request, appends progress lines to
    /// request.Log, and returns exit code 0 on success or 1 on failure.
    /// </summary>
    private static int Elevated(string requestPath) {
      var request = SetupRequest.Load(requestPath);
      Action<string> write = delegate (string line) {
        // Write failures are swallowed so that a logging problem does not abort the install.
        try { File.AppendAllText(request.Log, line + "\n", new UTF8Encoding(false)); } catch (Exception) {}
      };
      try {
        if (request.Action == "uninstall") SetupEngine.Uninstall(request.Target, request.PerUser, write);
        else SetupEngine.Install(request, write);
        return 0;
      } catch (Exception e) {
        // Line breaks are replaced with spaces so the whole message stays on one ERROR line that
        // Relay reads as the failure text.
        write("ERROR: " + e.Message.Replace("\r", " ").Replace("\n", " "));
        return 1;
      }
    }

    /// <summary>
    /// Copies this executable to a uniquely named file in the temp folder and starts that copy with
    /// --uninstall-from-temp, passing on quiet and per-user. It returns 0 at once without waiting,
    /// and throws when InstalledLocation gives no folder.
    /// </summary>
    private static int StartUninstall(bool quiet, bool perUser) {
      var target = SetupEngine.InstalledLocation(perUser);
      if (String.IsNullOrEmpty(target)) throw new InvalidOperationException("Установленный DraleRel не найден.");
      var temp = Path.Combine(Path.GetTempPath(), "DraleRel-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
      File.Copy(Assembly.GetExecutingAssembly().Location, temp, true);
      var info = new ProcessStartInfo(temp, "--uninstall-from-temp \"" + target + "\"" + (quiet ? " --quiet" : "") + (perUser ? " --per-user" : "")) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
      Process.Start(info);
      return 0;
    }

    /// <summary>
    /// Runs in the temp copy. Unless quiet, it asks for confirmation, and a No answer returns 0
    /// with nothing removed. It then uninstalls through RunElevated with no log callback and
    /// reports the outcome in a message box.
    /// </summary>
    private static int UninstallFromTemp(string target, bool quiet, bool perUser) {
      if (!quiet && MessageBox.Show("Удалить DraleRel EEG из папки\n" + target + "?\n\nБазы данных, исследования, настройки и лицензии не удаляются.", "Удаление DraleRel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return 0;
      try {
        RunElevated(new SetupRequest { Action = "uninstall", Target = target, PerUser = perUser }, null);
        if (!quiet) MessageBox.Show("DraleRel EEG удалён. Базы, исследования, настройки и лицензии сохранены.", "Удаление DraleRel", MessageBoxButton.OK, MessageBoxImage.Information);
        return 0;
      } catch (Exception e) {
        if (!quiet) MessageBox.Show("DraleRel не удалён.\n\n" + e.Message, "Удаление DraleRel", MessageBoxButton.OK, MessageBoxImage.Warning);
        return 1;
      }
    }

    /// <summary>
    /// Unattended install: reads the channel's release, fetches the package into a fixed temp
    /// folder, and installs it without desktop or Start menu shortcuts. Progress lines go to the
    /// console and, with --log, are also appended to that file.
    /// </summary>
    private static int Quiet(Dictionary<string, string> options, string source, string channel) {
      var perUser = options.ContainsKey("per-user");
      // Without --target only a per-user install gets a default folder; a machine-wide quiet
      // install must name one.
      var target = Value(options, "target") ?? (perUser ? SetupEngine.DefaultTargetFor(true) : null);
      var logPath = Value(options, "log");
      Action<string> write = delegate (string line) { Console.WriteLine(line); if (!String.IsNullOrEmpty(logPath)) File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false)); };
      if (String.IsNullOrEmpty(target)) throw new ArgumentException("Не указан --target.");
      var release = SetupEngine.ReadRelease(source, channel);
      write("Версия " + release.Version + " (" + channel + "), пакет " + SetupEngine.FormatSize(release.Size));
      var directory = Path.Combine(Path.GetTempPath(), "GalmeNixQuiet");
      var package = SetupEngine.Fetch(source, release.Package, release.Size, release.Sha256, directory, null, CancellationToken.None);
      // Register stays on unless --no-register is given; SetupCopy records the path of this
      // executable.
      var request = new SetupRequest { Target = target, Package = package, PackageSha256 = release.Sha256, PackageSize = release.Size, Version = release.Version, Channel = channel, Desktop = false, StartMenu = false, Register = !options.ContainsKey("no-register"), SetupCopy = Assembly.GetExecutingAssembly().Location, PerUser = perUser };
      // With --component, the postgresql component is fetched too and attached to the request.
      if (options.ContainsKey("component")) {
        var component = SetupEngine.ReadComponent(source, "postgresql");
        request.Component = SetupEngine.Fetch(source, component.Path, component.Size, component.Sha256, directory, null, CancellationToken.None);
        request.ComponentSha256 = component.Sha256;
        request.ComponentSize = component.Size;
        request.ComponentVersion = component.Version;
      }
      SetupEngine.Install(request, write);
      return 0;
    }

    /// <summary>
    /// Renders six wizard pages to PNG files, one off-screen window per page, and appends each
    /// page's size and drawn bounds to bounds.txt. Pages 0 to 3 are saved as setup-page-1 to
    /// setup-page-4, and pages 4 and 5 as setup-page-1-me and setup-page-2-me.
    /// </summary>
    private static int Render(string directory, string source, string channel) {
      Directory.CreateDirectory(directory);
      // Explicit shutdown keeps the application running while windows are opened and closed in the
      // loop.
      var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
      for (int page = 0; page < 6; page++) {
        // Left -4000 puts the shown window, which still gets laid out, outside the visible screen.
        var window = new SetupWindow(source, channel) { ShowActivated = false, Left = -4000, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        window.Show();
        window.PrepareForRender(page);
        window.UpdateLayout();
        var content = (FrameworkElement)window.Content;
        content.Measure(new Size(content.ActualWidth, content.ActualHeight));
        content.Arrange(new Rect(0, 0, content.ActualWidth, content.ActualHeight));
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        // The window background is painted first because rendering the content alone would leave
        // it out.
        using (var drawing = visual.RenderOpen()) drawing.DrawRectangle(window.Background, null, new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
        bitmap.Render(visual);
        bitmap.Render(content);
        var drawn = VisualTreeHelper.GetDescendantBounds(content);
        File.AppendAllText(Path.Combine(directory, "bounds.txt"), "page " + (page + 1).ToString(CultureInfo.InvariantCulture) + ": window " + content.ActualWidth.ToString("0", CultureInfo.InvariantCulture) + "x" + content.ActualHeight.ToString("0", CultureInfo.InvariantCulture) + ", drawn " + drawn.Left.ToString("0", CultureInfo.InvariantCulture) + "," + drawn.Top.ToString("0", CultureInfo.InvariantCulture) + " " + drawn.Width.ToString("0", CultureInfo.InvariantCulture) + "x" + drawn.Height.ToString("0", CultureInfo.InvariantCulture) + "\r\n", Encoding.UTF8);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var name = page < 4 ? "setup-page-" + (page + 1).ToString(CultureInfo.InvariantCulture) : "setup-page-" + (page - 3).ToString(CultureInfo.InvariantCulture) + "-me";
        using (var output = File.Create(Path.Combine(directory, name + ".png"))) encoder.Save(output);
        window.Close();
      }
      app.Shutdown();
      return 0;
    }

    /// <summary>
    /// Collects --name switches into a case-insensitive map. A switch takes the next argument as
    /// its value unless that argument also starts with --, in which case its value is empty. Other
    /// arguments are skipped, and a repeated switch keeps its last value. For example, --quiet
    /// --target D:\App gives quiet = "" and target = D:\App.
    /// </summary>
    private static Dictionary<string, string> Parse(string[] args) {
      var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < args.Length; i++) {
        if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
        var key = args[i].Substring(2);
        var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
        options[key] = value;
      }
      return options;
    }

    /// <summary>
    /// Returns null for a missing, empty or whitespace value, so callers can fall back with ??.
    /// </summary>
    private static string Value(Dictionary<string, string> options, string key) {
      string value;
      return options.TryGetValue(key, out value) && !String.IsNullOrWhiteSpace(value) ? value : null;
    }
  }
}
