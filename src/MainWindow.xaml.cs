/*
 * Drives the installer window: it loads the settings file, builds a list of install steps from the
 * ticked check boxes, and runs them one by one while a progress bar counts them. The static
 * constructor fills appSettings, and the instance constructor refuses to open without it. Each
 * step gets download URLs from appSettings and uses a shared set of helpers: HTTP downloads, zip
 * extraction under a target folder, SteamCMD runs and line edits to text config files. An MP3
 * player built into the window shares the same progress bar, and the installing flag keeps the two
 * from fighting over it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using WindowsShortcutFactory;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace Installer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Holds the settings read by the static constructor. It stays null if no settings file
        /// could be found or written, and every step reads its URLs from here by key.
        /// </summary>
        internal static KeyValueConfigurationCollection appSettings;

        /// <summary>
        /// Pairs the text shown in the progress label with the work to run on a pool thread.
        /// </summary>
        class Step
        {
            public string Label { get; set; }
            public Func<Task> Action { get; set; }

            public Step(string label, Func<Task> action)
            {
                Label = label;
                Action = action;
            }

            /// <summary>
            /// Builds the label from the check box text, so "Install X" is shown as "Installing X"
            /// and "Create X" as "Creating X".
            /// </summary>
            public Step(CheckBox checkBox, Func<Task> action)
            {
                Label = ((string) checkBox.Content).Replace("Install ", "Installing ").Replace("Create ", "Creating ");
                Action = action;
            }
        }

        /// <summary>
        /// Set only while install_Click runs, so the music monitor and seeking leave the progress
        /// bar alone.
        /// </summary>
        private bool installing = false;

        /// <summary>
        /// Runs once, before the first window is built, so the instance constructor can test
        /// whether appSettings was set.
        /// </summary>
        static MainWindow()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // If no settings file sits next to the executable, the embedded default is written out
            // and the file is opened again. If the file is still missing, appSettings stays null.
            if (!config.HasFile)
            {
                File.WriteAllBytes(config.FilePath, Properties.Resources.AppConfig);

                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (!config.HasFile)
                {
                    return;
                }
            }

            appSettings = config.AppSettings.Settings;
        }

        public MainWindow()
        {
            // With no settings every step would fail, so the window shows an error and closes
            // before loading its XAML.
            if (appSettings == null)
            {
                MessageBox.Show(this, "Failed to extract configuration!");
                Close();
                return;
            }

            InitializeComponent();
        }

        /// <summary>
        /// Ticking the download option hides the panel for choosing an existing SteamCMD path. The
        /// null check skips the change if the panel field has not been set yet, as can happen while
        /// the XAML is still loading.
        /// </summary>
        private void steamcmd_Checked(object sender, RoutedEventArgs e)
        {
            if (steamcmdPanel != null)
            {
                steamcmdPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void steamcmd_Unchecked(object sender, RoutedEventArgs e)
        {
            if (steamcmdPanel != null)
            {
                steamcmdPanel.Visibility = Visibility.Visible;
            }
        }

        private void selectInstallDir_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Select a directory where HLDS and CrossPlay will be installed",
                SelectedPath = installDir.Text
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                installDir.Text = dialog.SelectedPath;
            }
        }

        private void steamcmdPath_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new OpenFileDialog
            {
                FileName = steamcmdPath.Text,
                Filter = "SteamCMD|steamcmd.exe"
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                steamcmdPath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Writes each entry whose full name starts with prefix under targetDir and replaces files
        /// already there. With the default empty prefix, every entry matches.
        /// </summary>
        private static void ExtractAndOverwrite(ZipArchive archive, string targetDir, string prefix = "")
        {
            var baseDir = Path.GetFullPath(targetDir);

            // The trailing separator makes the prefix test below match whole folder names only, so
            // a folder such as "C:\gameX" does not pass as being inside "C:\game".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            foreach (var file in archive.Entries)
            {
                if (!file.FullName.StartsWith(prefix))
                {
                    continue;
                }

                var path = Path.GetFullPath(Path.Combine(targetDir, file.FullName));

                // Adding a separator to the entry path lets an entry that resolves to the base
                // folder itself pass. An entry such as "../x.dll" resolves outside the base folder
                // and aborts the whole extraction.
                if (!(path + Path.DirectorySeparatorChar).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Archive entry \"{file.FullName}\" resolves outside of \"{baseDir}\"!");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // Zero-length entries, such as folder entries, only get their parent folders
                // created. No file is written for them.
                if (file.Length <= 0)
                {
                    continue;
                }

                file.ExtractToFile(path, overwrite: true);
            }
        }

        /// <summary>
        /// Reads the archive straight from the HTTP response stream, without a temporary file.
        /// </summary>
        private static async Task DownloadAndUnZip(string url, string targetDir, string prefix = "")
        {
            using (var httpClient = new HttpClient())
            using (var httpStream = await httpClient.GetStreamAsync(url))
            using (var archive = new ZipArchive(httpStream))
            {
                ExtractAndOverwrite(archive, targetDir, prefix);
            }
        }

        /// <summary>
        /// Polls every 100 ms and yields between checks instead of blocking until exit. Exit codes
        /// 0 and 7 are accepted, and any other code throws, which fails the whole install.
        /// </summary>
        private static async Task RunSteamCMD(string steamcmd, string commandLine)
        {
            var startInfo = new ProcessStartInfo(steamcmd, commandLine) { UseShellExecute = false };

            using (var process = Process.Start(startInfo))
            {
                while (!process.WaitForExit(100))
                {
                    await Task.Yield();
                }

                if (process.ExitCode != 0 && process.ExitCode != 7)
                {
                    throw new InvalidOperationException($"SteamCMD exited with code {process.ExitCode}!");
                }
            }
        }

        private static async Task DownloadFile(string url, string targetFile)
        {
            using (var httpClient = new HttpClient())
            using (var httpStream = await httpClient.GetStreamAsync(url))
            using (var fileStream = File.Create(targetFile))
            {
                await httpStream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Replaces the first line that starts with "gamedll " with one that points at dll, keeping
        /// the lines around it in order. If no such line exists, every line is kept and the new
        /// line goes at the end. The file must already exist, so the game has to be installed
        /// first.
        /// </summary>
        private static void PatchLiblistGam(string installPath, string game, string dll)
        {
            var file = Path.Combine(installPath, game, "liblist.gam");
            var lines = File.ReadAllLines(file);

            var topLines = lines.TakeWhile(l => !l.StartsWith("gamedll "));
            var bottomLines = lines.SkipWhile(l => !l.StartsWith("gamedll ")).Skip(1);

            File.WriteAllLines(file, topLines.Append($"gamedll \"{dll}\"").Concat(bottomLines));
        }

        /// <summary>
        /// Only entries under "addons/" are taken from the archive, and they go into the game
        /// folder.
        /// </summary>
        private static async Task InstallMetamod(string installPath, string game)
        {
            var target = Path.Combine(installPath, game);
            await DownloadAndUnZip(appSettings["metamod"].Value, target, "addons/");
        }

        /// <summary>
        /// Appends line only if no exact copy of it is there, so running the steps again adds no
        /// duplicates. If the file is missing, it is created holding only this line.
        /// </summary>
        private static void AddLine(string file, string line)
        {
            var lines = File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();

            if (lines.Contains(line))
            {
                return;
            }

            File.WriteAllLines(file, lines.Append(line));
        }

        /// <summary>
        /// Metamod has to be extracted first, because its plugins.ini is edited next and
        /// liblist.gam is pointed at its DLL.
        /// </summary>
        private static async Task InstallJkBotti(string installPath, string game)
        {
            await InstallMetamod(installPath, game);

            var target = Path.Combine(installPath, game, "addons");
            await DownloadAndUnZip(appSettings["jk_botti"].Value, target);

            AddLine(Path.Combine(installPath, game, "addons", "metamod", "plugins.ini"), "win32 addons/jk_botti/dlls/jk_botti_mm.dll");

            PatchLiblistGam(installPath, game, "addons/metamod/metamod.dll");
        }

        private static async Task InstallReGameDll(string installPath, string game)
        {
            await DownloadFile(appSettings["mp.dll"].Value, Path.Combine(installPath, game, "dlls", "mp.dll"));
            await DownloadFile(appSettings["mp.pdb"].Value, Path.Combine(installPath, "mp.pdb"));
        }

        /// <summary>
        /// Disables the whole window while it runs, and the finally block turns it back on whatever
        /// happens.
        /// </summary>
        private async void install_Click(object sender, RoutedEventArgs e)
        {
            installing = true;

            IsEnabled = false;

            var steps = new List<Step>();

            void addStep(CheckBox checkBox, Func<Task> action)
            {
                if (checkBox.IsChecked == true)
                {
                    steps.Add(new Step(checkBox, action));
                }
            }

            try
            {
                Directory.CreateDirectory(installDir.Text);

                if (steamcmd.IsChecked == true)
                {
                    steamcmdPath.Text = Path.Combine(installDir.Text, "steamcmd", "steamcmd.exe");
                }

                // Text box values are copied into locals because the step lambdas run on pool
                // threads and must not read WPF controls there.
                var steamcmdExe = steamcmdPath.Text;
                var installPath = installDir.Text;

                // Steps run in the order they are added. SteamCMD comes first because the game
                // steps call it, and the games come before the steps that patch their folders.
                addStep(steamcmd, async () =>
                {
                    await DownloadAndUnZip(appSettings["steamcmd"].Value, Path.GetDirectoryName(steamcmdExe));
                    await RunSteamCMD(steamcmdExe, "+quit");
                });

                foreach (var checkBox in new[] { valve, gearbox, dmc, cstrike, czero })
                {
                    // The check box name is passed to SteamCMD as the mod name, so each game box
                    // must be named after its mod folder.
                    var gameName = checkBox.Name;

                    addStep(checkBox, async () =>
                    {
                        await RunSteamCMD(steamcmdExe, $"+force_install_dir \"{installPath}\" +login anonymous +app_set_config 90 mod {gameName} +app_update 90 -beta steam_legacy validate +quit");
                    });
                }

                addStep(valveBots, async () => await InstallJkBotti(installPath, "valve"));
                addStep(gearboxBots, async () => await InstallJkBotti(installPath, "gearbox"));

                addStep(cstrikeDll, async () => await InstallReGameDll(installPath, "cstrike"));
                addStep(czeroDll, async () => await InstallReGameDll(installPath, "czero"));

                addStep(rehlds, async () =>
                {
                    await DownloadFile(appSettings["swds.dll"].Value, Path.Combine(installPath, "swds.dll"));
                    await DownloadFile(appSettings["swds.pdb"].Value, Path.Combine(installPath, "swds.pdb"));
                });

                addStep(crossplay, async () =>
                {
                    using (var memoryStream = new MemoryStream(Properties.Resources.CrossPlayZip))
                    using (var archive = new ZipArchive(memoryStream))
                    {
                        ExtractAndOverwrite(archive, Path.Combine(installPath, "crossplay"));
                    }
                });

                // Needs the crossplay step to have run first, because modules.ini and liblist.gam
                // refer to files from that archive. The embedded archive is read again to register
                // each .amxx file name in plugins.ini.
                addStep(crossplayAmxx, async () =>
                {
                    await InstallMetamod(installPath, "crossplay");

                    AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "config.ini"), "gamedll dlls/crossplay.dll");

                    await DownloadAndUnZip(appSettings["amxmodx"].Value, Path.Combine(installPath, "crossplay"));

                    AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "plugins.ini"), "win32 addons/amxmodx/dlls/amxmodx_mm.dll");
                    PatchLiblistGam(installPath, "crossplay", "addons/metamod/metamod.dll");
                    AddLine(Path.Combine(installPath, "crossplay", "addons", "amxmodx", "configs", "modules.ini"), @">..\..\..\dlls\crossplay.dll");

                    using (var memoryStream = new MemoryStream(Properties.Resources.CrossPlayZip))
                    using (var archive = new ZipArchive(memoryStream))
                    {
                        foreach (var amxxFile in archive.Entries.Where(entry => entry.Name.EndsWith(".amxx")))
                        {
                            AddLine(Path.Combine(installPath, "crossplay", "addons", "amxmodx", "configs", "plugins.ini"), amxxFile.Name);
                        }
                    }
                });

                addStep(crossfastdl, async () =>
                {
                    await DownloadAndUnZip(appSettings["crossfastdl"].Value, Path.Combine(installPath, "crossfastdl"));
                });

                addStep(shortcut, async () =>
                {
                    using (var shortcut = new WindowsShortcut
                    {
                        Path = Path.Combine(installPath, "crossplay", "Launcher.exe"),
                        WorkingDirectory = Path.Combine(installPath, "crossplay"),
                        Description = "Retroserve.example CrossPlay launcher"
                    })
                    {
                        shortcut.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Retroserve.example CrossPlay.lnk"));
                    }
                });

                progress.Visibility = Visibility.Visible;
                // The bar starts at 1 and gains one after each step, so with 3 steps the label
                // reads "1 / 3", "2 / 3" and "3 / 3", and the bar ends at 4, its maximum.
                progressBar.Maximum = steps.Count + 1;
                progressBar.Value = 1;

                foreach (var step in steps)
                {
                    progressText.Content = $"{progressBar.Value} / {steps.Count}\t{step.Label}";
                    await Task.Run(step.Action);
                    progressBar.Value++;
                }

                MessageBox.Show(this, "Done!");
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps. Steps already done are not undone.
                MessageBox.Show(this, ex.ToString(), "Install failed!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                progress.Visibility = Visibility.Collapsed;

                installing = false;
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses reflection to find non-public instance fields whose type is exactly T, which skips
        /// subclasses, and drops any that are still null.
        /// </summary>
        private IEnumerable<T> GetControls<T>()
        {
            return GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(T))
                .Select(f => (T) f.GetValue(this))
                .Where(c => c != null);
        }

        /// <summary>
        /// Unticking the download option also fires steamcmd_Unchecked, so the path panel
        /// reappears.
        /// </summary>
        private void deselect_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in GetControls<CheckBox>())
            {
                c.IsChecked = false;
            }
        }

        private void select_Click(object sender, RoutedEventArgs e)
        {
            foreach (var c in GetControls<CheckBox>())
            {
                c.IsChecked = true;
            }
        }

        /// <summary>
        /// The player objects are created on first use and reused for the window's whole life, so
        /// pausing and resuming keep the playback position.
        /// </summary>
        private WaveOutEvent outputDevice;
        private Stream audioStream;
        private Mp3FileReader audioFile;

        private void music_Click(object sender, RoutedEventArgs e)
        {
            if (outputDevice == null)
            {
                outputDevice = new WaveOutEvent();
            }

            if (audioStream == null)
            {
                audioStream = new MemoryStream(Properties.Resources.Music);
            }

            if (audioFile == null)
            {
                audioFile = new Mp3FileReader(audioStream);
            }

            // A click while playing pauses. A click while paused falls through to Play and
            // resumes. Only a stopped player is rewound and set up again.
            if (outputDevice.PlaybackState == PlaybackState.Playing)
            {
                outputDevice.Pause();
                return;
            }

            if (outputDevice.PlaybackState == PlaybackState.Stopped)
            {
                audioFile.Position = 0;
                outputDevice.Init(audioFile);

                string songName = "";

                // Reads the ID3v2 tag from the embedded MP3 to get the label text. Without a tag,
                // the label stays empty.
                using (var mp3Stream = new Id3.Mp3(Properties.Resources.Music, Id3.Mp3Permissions.Read))
                {
                    var tag = mp3Stream.GetTag(Id3.Id3TagFamily.Version2X);

                    if (tag != null)
                    {
                        songName = $"{tag.Artists} — {tag.Title}";
                    }
                }

                // The monitor waits until Play below has started, then updates the bar every 100
                // ms until playback stops; pausing does not end the loop. Dispatcher.Invoke moves
                // each update to the UI thread, and updates are skipped while an install is using
                // the bar.
                Task.Run(async () =>
                {
                    while (outputDevice.PlaybackState == PlaybackState.Stopped)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(0.1));
                    }

                    while (outputDevice.PlaybackState != PlaybackState.Stopped)
                    {
                        if (!installing)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                progress.Visibility = Visibility.Visible;
                                progressText.Content = songName;
                                progressBar.Maximum = audioFile.Length;
                                progressBar.Value = audioFile.Position;
                            });
                        }

                        await Task.Delay(TimeSpan.FromSeconds(0.1));
                    }

                    if (!installing)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            progress.Visibility = Visibility.Collapsed;
                        });
                    }
                });
            }

            outputDevice.Play();
        }

        /// <summary>
        /// Clicking the bar seeks the song, except during an install, when the bar shows install
        /// progress.
        /// </summary>
        private void progressBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (installing)
            {
                return;
            }

            double x = e.GetPosition(progressBar).X;

            if (x < 0)
            {
                x = 0;
            }
            
            if (x > progressBar.ActualWidth)
            {
                x = progressBar.ActualWidth;
            }

            // Maps the click position to a byte offset. On a bar 200 wide, a click at x = 50 gives
            // 0.25 × audioFile.Length.
            audioFile.Position = (long) ((x / progressBar.ActualWidth) * audioFile.Length);
        }
    }
}
