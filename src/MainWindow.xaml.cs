/*
 * Installs the application by unpacking a ZIP archive appended to the installer's own executable
 * into a per-user folder, then creating shortcuts and optionally launching the program. The
 * install click drives the whole sequence. It stops running copies, then finds the archive by
 * scanning the end of the executable for the ZIP end record. It extracts entries while updating
 * status and progress, and falls back to a loose ZIP file beside the installer when no embedded
 * archive is found or reading it fails. _installDir is shared state: the constructor and folder
 * picker set it, the install click re-reads it from the text box, and extraction and shortcut
 * creation resolve every path against it. SetStep repaints the four-step indicator as the sequence
 * advances and resets it on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace LanroTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Target folder. Every extracted path, the icon copy and both shortcuts resolve against
        /// it, so it must be final before extraction starts.
        /// </summary>
        private string _installDir;

        public MainWindow()
        {
            InitializeComponent();
            // The default target sits under LocalApplicationData, a per-user location.
            _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AlnoDor");
            TxtInstallPath.Text = _installDir;

            // Both images share one try, so a failure loading the logo also skips the sidebar
            // badge; the error is swallowed and the window still opens.
            try
            {
                var logo = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/logo.png", UriKind.Absolute));
                this.Icon = logo;
                ImgAppLogo.Source = logo;
                
                ImgSidebarBadge.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/sidebar_badge.png", UriKind.Absolute));
            }
            catch { }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog opens on the folder in the text box when that folder exists,
                // otherwise on LocalApplicationData. A failure to open it is shown as a warning
                // and leaves _installDir unchanged.
                var dialog = new OpenFolderDialog
                {
                    Title = "Selecciona la carpeta de instalación de Lumen & Logic",
                    InitialDirectory = Directory.Exists(TxtInstallPath.Text) ? TxtInstallPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                };

                if (dialog.ShowDialog() == true)
                {
                    // A "AlnoDor" subfolder is always appended, so installing never unpacks
                    // directly into the chosen folder.
                    _installDir = Path.Combine(dialog.FolderName, "AlnoDor");
                    TxtInstallPath.Text = _installDir;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error al seleccionar carpeta: " + ex.Message, "Lumen & Logic", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Disable UI controls during installation
            BtnInstall.IsEnabled = false;
            BtnCancel.IsEnabled = false;
            BtnBrowse.IsEnabled = false;
            TxtInstallPath.IsEnabled = false;

            // The text box wins over the picker's value, so a typed path is used exactly as typed,
            // without the AlnoDor subfolder the picker appends. Only an empty or whitespace entry
            // falls back to the default.
            _installDir = TxtInstallPath.Text.Trim();
            if (string.IsNullOrEmpty(_installDir))
            {
                _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AlnoDor");
            }

            try
            {
                // The steps and progress values mark phases: 5 while preparing, 10 to 85 during
                // extraction, 90 for shortcuts and 100 when done. The short delays let each phase
                // render.
                SetStep(2);
                TxtStatus.Text = "Preparando carpeta de instalación...";
                InstallProgress.Value = 5;
                await Task.Delay(250);

                // Kill running AlnoDor if any to prevent locked file errors
                foreach (var p in Process.GetProcessesByName("AlnoDor"))
                {
                    // Each running copy gets up to 1.5 s to exit after being killed, and any
                    // failure to kill or wait is ignored.
                    try
                    {
                        p.Kill();
                        p.WaitForExit(1500);
                    }
                    catch { }
                }

                // CreateDirectory does nothing if the folder exists, so installing over an earlier
                // install proceeds and extraction overwrites same-named files.
                Directory.CreateDirectory(_installDir);

                // The running executable carries the ZIP payload appended after its own image
                string currentExePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";

                // If neither the process path nor the main module yields a path, the embedded
                // attempt is skipped and lastError stays empty, which selects the "not found"
                // message below.
                bool extracted = false;
                string lastError = "";

                if (!string.IsNullOrEmpty(currentExePath) && File.Exists(currentExePath))
                {
                    try
                    {
                        // ReadWrite sharing lets the installer open its own executable while it is
                        // running.
                        using var exeStream = new FileStream(currentExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // A negative result means no end record led back to a valid local header.
                        // That case is recorded in lastError rather than thrown, so the loose-file
                        // fallback still runs.
                        long zipStart = FindZipStartOffset(exeStream);
                        if (zipStart >= 0)
                        {
                            using var offsetStream = new OffsetStream(exeStream, zipStart);
                            await ExtractZipStreamAsync(offsetStream);
                            extracted = true;
                        }
                        else
                        {
                            lastError = "No se detectó el bloque de datos ZIP dentro del ejecutable.";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure is kept as text so the fallback can still be tried; it
                        // surfaces only if the fallback finds nothing.
                        lastError = ex.Message;
                    }
                }

                if (!extracted)
                {
                    // Secondary method for development/testing: find local zip package
                    string[] possibleZips = new[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlnoDor-Setup.zip"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "downloads", "AlnoDor-Setup.zip"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "downloads", "AlnoDor-Setup.zip"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "licensing_server", "public", "downloads", "AlnoDor-Setup.zip")
                    };

                    string zipFilePath = "";
                    // Candidates are checked in order and the first existing file wins. Unlike the
                    // embedded attempt, errors while extracting it are not caught here and go
                    // straight to the outer handler.
                    foreach (var z in possibleZips)
                    {
                        if (File.Exists(z))
                        {
                            zipFilePath = z;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(zipFilePath))
                    {
                        using var fs = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        await ExtractZipStreamAsync(fs);
                        extracted = true;
                    }
                }

                if (!extracted)
                {
                    // An empty lastError means no embedded archive was located at all; otherwise
                    // the message carries the reason the embedded attempt failed.
                    throw new Exception(string.IsNullOrEmpty(lastError) 
                        ? "No se encontró el paquete de instalación en el ejecutable. Vuelve a descargarlo desde la web oficial."
                        : "Error durante la extracción: " + lastError);
                }

                // Ensure the icon is copied to the destination root folder so shortcuts can always locate it
                try
                {
                    // The icon is copied only when it is missing at the target, and failures are
                    // ignored. This must run before the shortcuts, because CreateShortcut looks
                    // for app.ico in the install folder.
                    string targetIconPath = Path.Combine(_installDir, "app.ico");
                    string localIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                    if (File.Exists(localIconPath) && !File.Exists(targetIconPath))
                    {
                        File.Copy(localIconPath, targetIconPath, true);
                    }
                }
                catch { }

                SetStep(3);
                TxtStatus.Text = "Creando accesos directos...";
                InstallProgress.Value = 90;
                await Task.Delay(300);

                // Shortcuts are created for this path whether or not the file exists; only the
                // launch step checks for it.
                string exePath = Path.Combine(_installDir, "AlnoDor.exe");

                // Create shortcuts if checked
                if (ChkDesktop.IsChecked == true)
                {
                    string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lumen & Logic.lnk");
                    CreateShortcut(desktopPath, exePath, _installDir);
                }

                if (ChkStartMenu.IsChecked == true)
                {
                    string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lumen & Logic.lnk");
                    CreateShortcut(startMenuPath, exePath, _installDir);
                }

                SetStep(4);
                InstallProgress.Value = 100;
                TxtStatus.Text = "¡Instalación completada con éxito!";
                await Task.Delay(600);

                // Launch if checked
                if (ChkLaunch.IsChecked == true && File.Exists(exePath))
                {
                    // UseShellExecute starts the program as a separate process in its own folder,
                    // and the installer then closes without waiting for it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = _installDir,
                        UseShellExecute = true
                    });
                }

                // Controls stay disabled on success because the window closes; only the catch
                // below re-enables them.
                this.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ocurrió un error al instalar:\n" + ex.Message, "Error de Instalación", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                BtnInstall.IsEnabled = true;
                BtnCancel.IsEnabled = true;
                BtnBrowse.IsEnabled = true;
                TxtInstallPath.IsEnabled = true;
                // Passing 1 repaints steps 2 to 4 as empty, returning the indicator to its
                // starting state for a retry.
                SetStep(1);
                TxtStatus.Text = "Error durante la instalación. Intente nuevamente.";
            }
        }

        /// <summary>
        /// Lights every step up to and including the given one; for example, SetStep(3) fills
        /// circles 1 to 3 and leaves 4 empty. Step 1 gets no border brush, so only steps 2 to 4
        /// switch borders. The brushes are rebuilt on each call.
        /// </summary>
        private void SetStep(int step)
        {
            var cyanBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00F0FF"));
            var grayBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3250"));
            var bgCircleEmpty = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0E1A2E"));
            var textMuted = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            var textDark = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#050B14"));

            // Step 1
            Step1Circle.Background = step >= 1 ? cyanBrush : bgCircleEmpty;
            Step1Num.Foreground = step >= 1 ? textDark : textMuted;
            Step1Txt.Foreground = step >= 1 ? cyanBrush : textMuted;

            // Step 2
            Step2Circle.Background = step >= 2 ? cyanBrush : bgCircleEmpty;
            Step2Circle.BorderBrush = step >= 2 ? cyanBrush : grayBorder;
            Step2Num.Foreground = step >= 2 ? textDark : textMuted;
            Step2Txt.Foreground = step >= 2 ? cyanBrush : textMuted;

            // Step 3
            Step3Circle.Background = step >= 3 ? cyanBrush : bgCircleEmpty;
            Step3Circle.BorderBrush = step >= 3 ? cyanBrush : grayBorder;
            Step3Num.Foreground = step >= 3 ? textDark : textMuted;
            Step3Txt.Foreground = step >= 3 ? cyanBrush : textMuted;

            // Step 4
            Step4Circle.Background = step >= 4 ? cyanBrush : bgCircleEmpty;
            Step4Circle.BorderBrush = step >= 4 ? cyanBrush : grayBorder;
            Step4Num.Foreground = step >= 4 ? textDark : textMuted;
            Step4Txt.Foreground = step >= 4 ? cyanBrush : textMuted;
        }

        /// <summary>
        /// Reads up to the last 70000 bytes. That is enough for the 22-byte end record plus the
        /// largest comment the ZIP format allows (65535 bytes). Scanning runs backward, so the
        /// record nearest the end is tried first. Returns where the archive begins within the
        /// stream, or -1.
        /// </summary>
        private static long FindZipStartOffset(Stream stream)
        {
            long streamLength = stream.Length;
            int size = (int)Math.Min(streamLength, 70000);
            long readPos = streamLength - size;

            stream.Seek(readPos, SeekOrigin.Begin);
            byte[] buffer = new byte[size];
            int read = stream.Read(buffer, 0, buffer.Length);

            byte[] signature = new byte[] { 0x50, 0x4B, 0x05, 0x06 };
            // Starting 22 bytes before the end keeps the fields read at i+12 and i+16 inside the
            // buffer; with fewer than 22 bytes read, the loop never runs.
            for (int i = read - 22; i >= 0; i--)
            {
                if (buffer[i] == signature[0] && buffer[i + 1] == signature[1] &&
                    buffer[i + 2] == signature[2] && buffer[i + 3] == signature[3])
                {
                    long eocdPos = readPos + i;
                    uint centralDirSize = BitConverter.ToUInt32(buffer, i + 12);
                    uint centralDirOffset = BitConverter.ToUInt32(buffer, i + 16);
                    // The archive's offsets count from its own first byte, so subtracting the
                    // directory's size and offset from the record's position gives where the
                    // archive starts in the file. For example, a record at 1,000,000 with
                    // directory size 2,000 and offset 500,000 gives 498,000.
                    long zipDataStart = eocdPos - centralDirSize - centralDirOffset;
                    if (zipDataStart >= 0)
                    {
                        stream.Seek(zipDataStart, SeekOrigin.Begin);
                        byte[] lfhSig = new byte[4];
                        // A match is accepted only if a local file header signature sits at the
                        // computed start. Otherwise the scan keeps moving backward, so stray
                        // signature bytes elsewhere in the executable are passed over.
                        if (stream.Read(lfhSig, 0, lfhSig.Length) == lfhSig.Length && lfhSig[0] == 0x50 && lfhSig[1] == 0x4B && lfhSig[2] == 0x03 && lfhSig[3] == 0x04)
                        {
                            return zipDataStart;
                        }
                    }
                }
            }
            return -1;
        }

        private async Task ExtractZipStreamAsync(Stream stream)
        {
            // This must run on the UI thread, because it writes TxtStatus and InstallProgress
            // directly.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            int total = archive.Entries.Count;
            int current = 0;

            // The root gets a trailing separator so that a sibling such as "AlnoDorX" does not
            // pass the prefix check below.
            string installRoot = Path.GetFullPath(_installDir);
            if (!installRoot.EndsWith(Path.DirectorySeparatorChar))
                installRoot += Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                current++;
                // Entries whose resolved path falls outside installRoot, such as names with ..
                // segments, are skipped without error and without a progress update.
                string destPath = Path.GetFullPath(Path.Combine(_installDir, entry.FullName));
                if (!destPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                    continue;

                // An empty Name marks a directory entry, which only creates the folder.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                TxtStatus.Text = "Instalando: " + entry.Name;
                // Progress maps extraction onto 10 to 85 percent. With 4 entries, the second gives
                // 10 + (int)(0.5 × 75) = 47. total cannot be zero here, since the loop body only
                // runs when entries exist.
                InstallProgress.Value = 10 + (int)((current / (double)total) * 75);
                entry.ExtractToFile(destPath, true);
                // Yielding after each file hands control back to the dispatcher, so status and
                // progress repaint between entries.
                await Task.Yield(); // Keep UI responsive
            }
        }

        /// <summary>
        /// Builds a .lnk file through the WScript.Shell COM object via late binding. If the object
        /// is unavailable or any step throws, no shortcut is written and the install carries on
        /// silently.
        /// </summary>
        private void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
        {
            try
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell == null) return;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = workingDir;
                shortcut.Description = "Lumen & Logic — Software de Proyección para Iglesias";
                
                string icoPath = Path.Combine(workingDir, "app.ico");
                if (File.Exists(icoPath))
                {
                    // The ",0" suffix selects the first icon in the file. The copied app.ico is
                    // preferred; otherwise the icon in the target executable is used.
                    shortcut.IconLocation = icoPath + ",0";
                }
                else
                {
                    shortcut.IconLocation = targetPath + ",0";
                }
                
                shortcut.Save();
            }
            catch { }
        }
    }
}
