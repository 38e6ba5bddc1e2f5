/*
 * Shows a WPF setup window built from embedded XAML, lets the user choose an install folder and
 * options, then runs a backend installer silently and checks what it left behind. Main reads
 * embedded metadata, parses options, builds Setup, and Run shows the window and returns resultCode
 * as the process exit code. The constructor wires the buttons to Install, Browse, ToggleOptions
 * and Launch. Install validates the folder with ValidateDirectory, builds the command line with
 * Arguments, waits for the backend off the UI thread, then calls VerifyInstalled. ExistingInstall
 * sets existingMachine, which later forces an all-users install and picks the registry hive that
 * verification reads. In test mode, one option captures PNGs of each visual state and another runs
 * the install and writes a JSON report.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalriLor {
    public sealed class Setup {
        private readonly Stopwatch elapsed = new Stopwatch();
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private readonly Metadata meta;
        private readonly Options options;
        private readonly Window window;
        private bool installing;
        /// <summary>
        /// Starts at 1, so closing the window before a verified install or a finished preview makes
        /// Run, and so Main, return 1; Install stores the backend exit code here, then 0 on
        /// success.
        /// </summary>
        private int resultCode = 1;
        /// <summary>
        /// Set only after verification passes; from then on the primary button launches the app
        /// instead of installing again.
        /// </summary>
        private bool completed;
        /// <summary>
        /// True when ExistingInstall found the location under HKLM; it makes the install all-users
        /// even without the AllUsers option and makes VerifyInstalled read HKLM.
        /// </summary>
        private bool existingMachine;
        private string installedDirectory;
        /// <summary>
        /// Animation runs only when Windows client-area animation is on and the ReduceMotion option
        /// is off; Reveal, StartSweep and the preview report all read this.
        /// </summary>
        private bool Motion { get { return SystemParameters.ClientAreaAnimation && !options.ReduceMotion; } }
        public Setup(Metadata metadata, Options flags) {
            meta = metadata; options = flags;
            using (var s = Resource("Setup.xaml")) window = (Window)XamlReader.Load(s);
            // For preview or QA runs the window is placed far off-screen, kept out of the taskbar
            // and not activated, so it still lays out and renders for capture without being seen.
            if (meta.TestMode && (options.Preview != null || options.QaReport != null)) {
                window.ShowInTaskbar = false; window.ShowActivated = false;
                window.WindowStartupLocation = WindowStartupLocation.Manual; window.Left = -10000; window.Top = -10000;
            }
            // OnLoad caching decodes the image during EndInit, which lets the resource stream be
            // disposed right after; Freeze then makes the bitmap immutable.
            var icon = new BitmapImage(); icon.BeginInit(); icon.CacheOption = BitmapCacheOption.OnLoad;
            using (var brand = Resource("Brand.png")) { icon.StreamSource = brand;
            icon.EndInit(); } icon.Freeze(); Find<Image>("BrandImage").Source = icon;
            // Folder precedence: the Directory option, then a registered install location, then
            // LocalAppData\Programs\WelteVik; AllUsers swaps only that last default for Program
            // Files\WelteVik.
            var installed = ExistingInstall();
            var initialDirectory = options.Directory ?? installed ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WelteVik");
            if (options.AllUsers && installed == null && options.Directory == null) {
                initialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelteVik");
            }
            Find<TextBox>("DirectoryInput").Text = initialDirectory;
            Find<TextBox>("DirectoryInput").TextChanged += delegate { UpdatePath(); };
            Find<CheckBox>("DesktopCheck").IsChecked = !options.NoDesktop;
            Text("PageTitle", installed == null ? "欢迎使用 WelteVik" : "升级你的 WelteVik");
            Text("ModeLabel", options.AllUsers || existingMachine ? "安装到所有 Windows 账户 · 需要管理员权限" : "安装到当前 Windows 账户");
            // Example: InstalledBytes of 209715200 (200 MiB) plus the 64 MiB margin gives 264 MiB,
            // shown as "264 MB"; ValidateDirectory checks free space against the same sum.
            Text("SpaceLabel", "需预留 " + Math.Ceiling((meta.InstalledBytes + 64L * 1048576) / 1048576.0) + " MB 可用空间");
            Text("VersionLabel", "WelteVik " + meta.Version + "  ·  Windows 64 位");
            Find<Button>("OptionsButton").Click += delegate { ToggleOptions(); };
            Find<Button>("BrowseButton").Click += delegate { Browse(); };
            // Repeat clicks while installing return false at once because Install checks the
            // installing flag first.
            Find<Button>("PrimaryButton").Click += async delegate {
                if (completed) { Launch(); return; }
                await Install();
            };
            Find<Button>("FinishButton").Click += delegate { window.Close(); };
            Find<Button>("CloseButton").Click += delegate { window.Close(); };
            Find<Button>("MinimizeButton").Click += delegate { window.WindowState = WindowState.Minimized; };
            Find<Border>("DragArea").MouseLeftButtonDown += delegate { if (Mouse.LeftButton == MouseButtonState.Pressed) window.DragMove(); };
            // Closing is cancelled while the backend runs; the close button is also disabled then,
            // but Alt+F4 or the taskbar would still reach this handler.
            window.Closing += delegate(object sender, CancelEventArgs e) {
                if (installing) { e.Cancel = true; ShowError("安装正在进行，请等待完成后关闭。你可以先最小化窗口。"); }
            };
            timer.Interval = TimeSpan.FromSeconds(1);
            // Reads the stopwatch that Install restarts, so the label counts from the start of
            // each attempt.
            timer.Tick += delegate { Text("ElapsedLabel", "已用时 " + (int)elapsed.Elapsed.TotalSeconds + " 秒 · 请稍候"); };
            window.Loaded += async delegate {
                // TextChanged only fires on later edits, so the summary is filled once here from
                // the initial text.
                UpdatePath();
                if (meta.TestMode && options.Preview != null) { await Preview(); return; }
                // QA run: installs only if the parent check passes, and always writes the report,
                // including ok false, the exit code and whatever error text is showing.
                if (meta.TestMode && options.QaReport != null) {
                    if (!ValidParent()) ShowError("安装父进程核验失败。");
                    var ok = ValidParent() && await Install();
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.QaReport)));
                    File.WriteAllText(options.QaReport, new JavaScriptSerializer().Serialize(new {
                        ok, exitCode = resultCode, directory = installedDirectory, version = meta.Version,
                        existingMachine, elapsedMs = elapsed.ElapsedMilliseconds, message = Find<TextBlock>("ErrorText").Text
                    }));
                    window.Close();
                    return;
                }
                // Normal run without a valid parent disables the primary button; Install repeats
                // the check anyway outside test mode.
                if (!ValidParent()) { ShowError("请从 WelteVik 安装包启动安装程序。"); Find<Button>("PrimaryButton").IsEnabled = false; }
            };
        }
        /// <summary>
        /// Looks in HKCU, then HKLM (64-bit view) for InstallLocation under Software\RegistryId;
        /// AllUsers skips HKCU and CurrentUser skips HKLM. The first non-blank value wins and sets
        /// existingMachine; when nothing is found it returns null and leaves existingMachine
        /// unchanged.
        /// </summary>
        private string ExistingInstall() {
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
                if (options.AllUsers && hive == RegistryHive.CurrentUser) continue;
                if (options.CurrentUser && hive == RegistryHive.LocalMachine) continue;
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey("Software\\" + meta.RegistryId)) {
                    var location = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(location)) { existingMachine = hive == RegistryHive.LocalMachine; return location; }
                }
            }
            return null;
        }
        /// <summary>
        /// Passes only if the process with ParentPid is running the Backend file, comparing full
        /// paths case-insensitively; an exited process, denied access to MainModule or a bad path
        /// all give false.
        /// </summary>
        private bool ValidParent() {
            if (string.IsNullOrWhiteSpace(options.Backend) || options.ParentPid <= 0) return false;
            try { using (var p = Process.GetProcessById(options.ParentPid)) return Path.GetFullPath(p.MainModule.FileName).Equals(Path.GetFullPath(options.Backend), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        private void UpdatePath() { var value = Find<TextBox>("DirectoryInput").Text; Text("PathSummary", value); Find<TextBlock>("PathSummary").ToolTip = value; }
        /// <summary>
        /// Only opening animates; the button label flips between its expand and collapse texts.
        /// </summary>
        private void ToggleOptions() { var panel = Find<Border>("OptionsPanel"); var open = panel.Visibility != Visibility.Visible; panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed; Find<Button>("OptionsButton").Content = open ? "收起安装选项  ↑" : "自定义安装  ↓"; if (open) Reveal(panel, true); }
        /// <summary>
        /// If the chosen folder is not already named WelteVik, a WelteVik subfolder is appended:
        /// D:\Apps becomes D:\Apps\WelteVik, while D:\Apps\WelteVik\ is kept. The dialog starts at
        /// the current text only if that folder exists.
        /// </summary>
        private void Browse() { using (var dialog = new System.Windows.Forms.FolderBrowserDialog()) { dialog.Description = "选择 WelteVik 的安装文件夹"; var current = Find<TextBox>("DirectoryInput").Text; if (Directory.Exists(current)) dialog.SelectedPath = current; if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) { var selected = dialog.SelectedPath; if (!Path.GetFileName(selected.TrimEnd('\\')).Equals("WelteVik", StringComparison.OrdinalIgnoreCase)) selected = Path.Combine(selected, "WelteVik"); Find<TextBox>("DirectoryInput").Text = selected; } } }
        /// <summary>
        /// Returns the full path without a trailing separator, or throws with a message the UI
        /// shows. Quotes, CR, LF and NUL are refused, and the path is appended unquoted after /D=
        /// in Arguments.
        /// </summary>
        public static string ValidateDirectory(string text, Metadata metadata, string existing) {
            if (string.IsNullOrWhiteSpace(text) || !Path.IsPathRooted(text) || text.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0) throw new ArgumentException("请选择有效的完整安装路径。");
            var full = Path.GetFullPath(text).TrimEnd(Path.DirectorySeparatorChar);
            // Length below 4 rejects drive roots: C:\ normalizes and trims to "C:", length 2,
            // while C:\a (length 4) passes. UNC paths are refused.
            if (full.Length < 4 || full.Length > 220 || full.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("请选择本机磁盘中的文件夹，路径长度需小于 220 个字符。");
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            if (full.Equals(windows, StringComparison.OrdinalIgnoreCase) || full.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("不能安装到 Windows 系统目录。");
            // Only exact matches are refused, so Program Files itself fails but Program
            // Files\WelteVik passes.
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
                if (full.Equals(Environment.GetFolderPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("请在所选位置建立独立的 WelteVik 文件夹。");
            // A non-empty folder is accepted only when it is the registered install and still
            // holds both the executable and resources\app.asar, so an upgrade can reuse it.
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any()) {
                var isExisting = existing != null && full.Equals(Path.GetFullPath(existing).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(full, metadata.Executable)) && File.Exists(Path.Combine(full, "resources", "app.asar"));
                if (!isExisting) throw new ArgumentException("该文件夹已有其他文件，请选择空文件夹，避免覆盖现有内容。");
            }
            // A drive that is not ready, such as an empty card reader, is reported the same way as
            // one without enough space.
            var drive = new DriveInfo(Path.GetPathRoot(full));
            if (!drive.IsReady || drive.AvailableFreeSpace < metadata.InstalledBytes + 64L * 1048576) throw new IOException("目标磁盘空间不足，请更改安装位置或释放空间。");
            return full;
        }
        /// <summary>
        /// Example: ("C:\X\WelteVik", false, true, false, false) gives "/S /currentuser
        /// /D=C:\X\WelteVik"; /D= always comes last, so the path may contain spaces.
        /// </summary>
        public static string Arguments(string path, bool machine, bool desktop, bool updated, bool forceRun) {
            return "/S " + (machine ? "/allusers" : "/currentuser") + (desktop ? "" : " --no-desktop-shortcut")
                + (updated ? " --updated --keep-shortcuts" : "") + (forceRun ? " --force-run" : "") + " /D=" + path;
        }
        /// <summary>
        /// Returns true only after VerifyInstalled passes. Checks that throw before installing is
        /// set change only the error text. On any failure the catch turns a 0 result into 1, so a
        /// backend that exited 0 but failed verification still reports 1.
        /// </summary>
        private async Task<bool> Install() {
            if (installing) return false;
            try {
                if (!meta.TestMode && !ValidParent()) throw new InvalidOperationException("请从 WelteVik 安装包启动安装程序。");
                // ExistingInstall is read again here, so existingMachine reflects the registry at
                // the moment of install rather than at window creation.
                installedDirectory = ValidateDirectory(Find<TextBox>("DirectoryInput").Text, meta, ExistingInstall());
                if (!File.Exists(options.Backend)) throw new FileNotFoundException("安装包已移动或不可用，请重新打开安装包。");
                var tempDrive = new DriveInfo(Path.GetPathRoot(Path.GetTempPath()));
                // The temp drive needs twice the backend file size plus 64 MiB; for a 100 MiB
                // backend that is 264 MiB free.
                if (tempDrive.AvailableFreeSpace < new FileInfo(options.Backend).Length * 2L + 64L * 1048576) throw new IOException("系统临时磁盘空间不足，请释放空间后重试。");
                // Set only after all prechecks, so the finally block is the single place that
                // clears it and re-enables the buttons.
                installing = true;
                Error(false); Panels("ProgressPanel");
                var button = Find<Button>("PrimaryButton"); button.Content = "正在安装…"; button.IsEnabled = false; Find<Button>("CloseButton").IsEnabled = false;
                elapsed.Restart(); timer.Start(); StartSweep();
                var start = new ProcessStartInfo(options.Backend, Arguments(installedDirectory,
                    options.AllUsers || existingMachine, Find<CheckBox>("DesktopCheck").IsChecked == true, options.Updated, options.ForceRun))
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(options.Backend)
                };
                // The wait runs on a pool thread so the window keeps painting; the await resumes
                // on the UI thread, where the following Text calls must run.
                var exitCode = await Task.Run(() => { using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; } });
                resultCode = exitCode;
                Text("StageLabel", "正在核验安装结果");
                // Exit codes 0 and 3010 count as success, and 3010 swaps in the restart-needed
                // subtitle; 1223 gets a message about the cancelled administrator prompt.
                if (resultCode != 0 && resultCode != 3010) throw new IOException(resultCode == 1223
                    ? "管理员授权已取消。你可以重试或选择当前账户的安装位置。"
                    : "安装未完成（代码 " + resultCode + "）。请关闭正在运行的 WelteVik 后重试。");
                await Task.Run(() => VerifyInstalled());
                // resultCode becomes 0 even after 3010, so Run reports plain success.
                completed = true; resultCode = 0; Panels("SuccessPanel");
                Text("PageTitle", "WelteVik 已安装"); Text("PageSubtitle", exitCode == 3010 ? "安装完成，部分更改将在重启后生效。" : "你的专业工作空间已准备就绪。");
                Text("InstalledPath", installedDirectory); Find<TextBlock>("InstalledPath").ToolTip = installedDirectory;
                button.Content = "立即体验  →"; Find<Button>("FinishButton").Visibility = Visibility.Visible; return true;
            } catch (Exception error) { resultCode = resultCode == 0 ? 1 : resultCode; Panels("ReadyPanel"); ShowError(error.Message); Find<Button>("PrimaryButton").Content = "重新安装"; return false; }
            finally { installing = false; timer.Stop(); elapsed.Stop(); StopSweep(); Find<Button>("PrimaryButton").IsEnabled = true; Find<Button>("CloseButton").IsEnabled = true; }
        }
        private void VerifyInstalled() {
            var main = new[] { meta.Executable, "resources\\app.asar", "Uninstall " + Path.GetFileNameWithoutExtension(meta.Executable) + ".exe" };
            foreach (var relative in main) if (!File.Exists(Path.Combine(installedDirectory, relative))) throw new IOException("安装文件不完整，请重试安装。");
            var installedVersion = FileVersionInfo.GetVersionInfo(Path.Combine(installedDirectory, meta.Executable));
            Version versionFromFile, expected;
            if (!Version.TryParse(installedVersion.ProductVersion, out versionFromFile) || !Version.TryParse(meta.Version, out expected)
                || versionFromFile.Major != expected.Major || versionFromFile.Minor != expected.Minor || versionFromFile.Build != expected.Build)
                throw new IOException("安装版本核验失败，请重新下载安装包。");
            // InstallLocation must equal the validated folder ignoring case; the hive follows the
            // same all-users choice passed to the backend.
            using (var baseKey = RegistryKey.OpenBaseKey(options.AllUsers || existingMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey("Software\\" + meta.RegistryId))
                if (key == null || !string.Equals(key.GetValue("InstallLocation") as string, installedDirectory, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("安装登记未完成，请重试安装。");
            // DisplayVersion in the Uninstall entry must match meta.Version exactly, case
            // included.
            using (var baseKey = RegistryKey.OpenBaseKey(options.AllUsers || existingMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + meta.RegistryId))
                if (key == null || !string.Equals(key.GetValue("DisplayVersion") as string, meta.Version, StringComparison.Ordinal))
                    throw new IOException("安装版本登记不一致，请重试安装。");
        }
        /// <summary>
        /// Starts the app through the shell with the install folder as working directory; the
        /// window closes only if the start did not throw.
        /// </summary>
        private void Launch() { try { Process.Start(new ProcessStartInfo(Path.Combine(installedDirectory, meta.Executable)) { UseShellExecute = true, WorkingDirectory = installedDirectory }); window.Close(); } catch (Exception error) { ShowError("无法启动应用：" + error.Message); } }
        private void Error(bool show) { Find<Border>("ErrorPanel").Visibility = show ? Visibility.Visible : Visibility.Collapsed; }
        private void ShowError(string message) { Text("ErrorText", message); Error(true); }
        /// <summary>
        /// Exactly one of the three panels is visible afterwards, and it fades in.
        /// </summary>
        private void Panels(string name) { foreach (var panel in new[] { "ReadyPanel", "ProgressPanel", "SuccessPanel" }) Find<StackPanel>(panel).Visibility = panel == name ? Visibility.Visible : Visibility.Collapsed; Reveal(Find<StackPanel>(name), true); }
        /// <summary>
        /// The fade always runs, 180 ms or 100 ms without motion; the 6-pixel upward slide runs
        /// only with motion and spatial set, and it replaces the element's RenderTransform.
        /// </summary>
        private void Reveal(FrameworkElement element, bool spatial) {
            if (element == null) return;
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Motion ? 180 : 100)));
            if (Motion && spatial) {
                var transform = new TranslateTransform(); element.RenderTransform = transform;
                transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }
        /// <summary>
        /// Without motion the sweep becomes a static half-opaque bar 384 wide. With motion, the
        /// cast requires the XAML to give ProgressSweep a TranslateTransform, which it then slides
        /// from -100 to 384 every 1.2 s.
        /// </summary>
        private void StartSweep() {
            if (!Motion) { Find<Border>("ProgressSweep").Width = 384; Find<Border>("ProgressSweep").Opacity = .5; return; }
            ((TranslateTransform)Find<Border>("ProgressSweep").RenderTransform).BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-100, 384, TimeSpan.FromMilliseconds(1200)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        /// <summary>
        /// Passing null removes the animation, so X returns to its base value.
        /// </summary>
        private void StopSweep() { ((TranslateTransform)Find<Border>("ProgressSweep").RenderTransform).BeginAnimation(TranslateTransform.XProperty, null); }
        /// <summary>
        /// Waits 220 ms so the 180 ms reveal animations finish, then renders Frame at 820×560 times
        /// scale with DPI 96×scale: scale 1.5 gives 1230×840 at 144 DPI.
        /// </summary>
        private async Task Capture(string directory, string name, double scale) {
            await Task.Delay(220); window.UpdateLayout();
            var frame = Find<Border>("Frame");
            var bitmap = new RenderTargetBitmap((int)(820 * scale), (int)(560 * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(frame); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var output = File.Create(Path.Combine(directory, name + ".png"))) encoder.Save(output);
        }
        /// <summary>
        /// Each step sets the look of one state directly, captures it, then undoes it before the
        /// next, so the order matters. The count of 13 in preview.json is the nine named captures
        /// plus the four scales.
        /// </summary>
        private async Task Preview() {
            var directory = Path.GetFullPath(options.Preview); Directory.CreateDirectory(directory);
            await Capture(directory, "01-welcome", 1);
            var hover = Find<Button>("PrimaryButton"); hover.Background = (Brush)window.Resources["AccentHover"];
            await Capture(directory, "09-hover", 1); hover.ClearValue(Button.BackgroundProperty);
            var surface = (Border)hover.Template.FindName("ButtonSurface", hover);
            surface.RenderTransform = new ScaleTransform(.985, .985);
            await Capture(directory, "10-pressed", 1); surface.RenderTransform = new ScaleTransform();
            ToggleOptions();
            await Capture(directory, "02-options", 1); ToggleOptions();
            Find<Button>("PrimaryButton").Focus(); await Capture(directory, "03-keyboard-focus", 1);
            Find<Button>("PrimaryButton").IsEnabled = false; await Capture(directory, "04-disabled", 1);
            Find<Button>("PrimaryButton").IsEnabled = true; Panels("ProgressPanel");
            Find<Button>("PrimaryButton").Content = "正在安装…"; Find<Button>("PrimaryButton").IsEnabled = false;
            StartSweep(); await Capture(directory, "05-installing", 1); StopSweep();
            Panels("ReadyPanel"); Find<Button>("PrimaryButton").Content = "重新安装"; Find<Button>("PrimaryButton").IsEnabled = true;
            ShowError("目标磁盘空间不足，请更改安装位置或释放空间。"); await Capture(directory, "06-error", 1);
            Error(false); Panels("SuccessPanel"); Text("PageTitle", "WelteVik 已安装");
            Text("PageSubtitle", "你的专业工作空间已准备就绪。"); Text("InstalledPath", Find<TextBox>("DirectoryInput").Text);
            Find<Button>("PrimaryButton").Content = "立即体验  →"; Find<Button>("FinishButton").Visibility = Visibility.Visible;
            await Capture(directory, "07-complete", 1);
            // Invariant culture keeps the file name as 1.25 instead of 1,25 on cultures with a
            // comma decimal separator.
            foreach (var scale in new[] { .75, 1.25, 1.5, 2.0 }) await Capture(directory, "08-scale-" + scale.ToString(CultureInfo.InvariantCulture), scale);
            File.WriteAllText(Path.Combine(directory, "preview.json"), new JavaScriptSerializer().Serialize(new
            { ok = true, markup = "WPF production XAML", version = meta.Version, reduceMotion = !Motion, states = 13 }));
            resultCode = 0; window.Close();
        }
        /// <summary>
        /// Shrinks the window to fit the work area with a 16-pixel margin, blocks in a new
        /// Application loop until the window closes, then returns resultCode.
        /// </summary>
        public int Run() {
            var area = SystemParameters.WorkArea;
            window.Width = Math.Min(window.Width, area.Width - 16); window.Height = Math.Min(window.Height, area.Height - 16);
            new Application().Run(window);
            return resultCode;
        }
        [STAThread]
        public static int Main(string[] args) {
            try {
                // Leaving this switch false keeps WPF rescaling the window when it moves to a
                // monitor with a different DPI.
                AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
                Metadata metadata;
                using (var input = Resource("Metadata.json")) using (var reader = new StreamReader(input))
                    metadata = new JavaScriptSerializer().Deserialize<Metadata>(reader.ReadToEnd());
                // Any exception while loading metadata, parsing options or building the window
                // ends in a message box and exit code 1.
                return new Setup(metadata, Options.Parse(args)).Run();
            } catch (Exception error) { MessageBox.Show("无法启动安装程序：" + error.Message, "WelteVik", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
        }
        /// <summary>
        /// Resources are looked up by bare name; GetManifestResourceStream returns null when there
        /// is no match.
        /// </summary>
        private static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
        /// <summary>
        /// FindName returns null for an unknown name; a wrong type throws InvalidCastException.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
        private void Text(string name, string value) { Find<TextBlock>(name).Text = value; }
    }
}
