/*
 * Backs the settings page. The constructor copies current values from App.Config into the
 * controls, and each change handler writes the new value straight back to App.Config. When the
 * page opens it checks the configured blacklist folder, creating the blacklist file there or
 * falling back to the default folder. Choosing another folder makes the blacklist service rebuild
 * its path and reload. Other handlers play the chosen scan sound and open the blacklist file in
 * its associated program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using LinkTo.Configuration;
using LinkTo.Model;
using LinkTo.Services;
using Serilog;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ScanSound = LinkTo.Services.ScanSound;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LinkTo.View;

public partial class Settings : System.Windows.Controls.Page
{
    /// <summary>
    /// Each transfer mode appears exactly once, which LoadScanOptions relies on when it matches the
    /// configured mode with SingleOrDefault.
    /// </summary>
    private readonly List<ScanTagOptions> _scanTagOptions = new()
    {
        new ScanTagOptions(TransferMode.None, "Display only"),
        new ScanTagOptions(TransferMode.Clipboard, "Copy to clipboard"),
        new ScanTagOptions(TransferMode.SendKeys, "Transfer to application"),
        new ScanTagOptions(TransferMode.NamedPipe, "Send over a named pipe"),
    };

    public Settings()
    {
        InitializeComponent();

        TransferFormatStatus();
        LoadAudio();
        BatchModeStatus();
        NamedPipeStatus();
        LoadPower();
        ValidateBlacklistPath();
        // The items must be in place before LoadScanOptions selects one of them.
        ScanOptionsListComboBox.ItemsSource = _scanTagOptions;
        LoadScanOptions();
    }

    /// <summary>
    /// A valid folder is shown and gets an empty blacklist file if it has none. An invalid folder
    /// shows a warning and switches to the default folder. Errors while creating the file are only
    /// logged.
    /// </summary>
    private void ValidateBlacklistPath()
    {
        var blacklistFilePath = App.Config.BlacklistFilePath;
        if (IsValidPath(blacklistFilePath))
        {
            BlackListFileFolderPathLabel.Text = blacklistFilePath;

            var blacklistFile = System.IO.Path.Combine(blacklistFilePath,
                ApplicationDefaultSettings.BlacklistFileName);

            if (!System.IO.File.Exists(blacklistFile))
            {
                try
                {
                    System.IO.File.Create(blacklistFile).Close();
                }
                catch (Exception exc)
                {
                    Log.Logger.Error(exc, "Error creating blacklist file");
                }
            }
        }
        else
        {
            System.Windows.MessageBox.Show("The provided Blacklist file location is Invalid. An alternate default location has been set by the application",
                "Blacklist", MessageBoxButton.OK, MessageBoxImage.Warning);
            CreateBlacklistFileInDefaultPath();
        }
    }

    /// <summary>
    /// On failure the config keeps the invalid path and only the log records it. A blacklist file
    /// already in the default folder is kept as it is.
    /// </summary>
    private void CreateBlacklistFileInDefaultPath()
    {
        var blacklistFilePath = System.IO.Path.Combine(ApplicationDefaultSettings.DefaultBlacklistPath, ApplicationDefaultSettings.BlacklistFileName);
        try
        {
            System.IO.File.Open(blacklistFilePath, FileMode.OpenOrCreate).Close();
            App.Config.BlacklistFilePath = ApplicationDefaultSettings.DefaultBlacklistPath;
            BlackListFileFolderPathLabel.Text = ApplicationDefaultSettings.DefaultBlacklistPath;
        }
        catch (Exception exc)
        {
            Log.Logger.Error(exc, "Error creating blacklist file");
        }
    }

    [GeneratedRegex(@"^[a-zA-Z]:\\$")]
    private static partial Regex DriveCheck();

    /// <summary>
    /// Accepts only rooted paths on an existing drive. The first three characters must be a drive
    /// root such as C:\, and the rest must contain no invalid path characters and none of : ? *.
    /// For example, D:\Lists passes if drive D exists, C: is too short, and \\server\share fails
    /// the drive check.
    /// </summary>
    private static bool IsValidPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 ||
            !DriveCheck().IsMatch(path.Substring(0, 3)))
        {
            return false;
        }

        var strTheseAreInvalidFileNameChars = new string(System.IO.Path.GetInvalidPathChars());
        strTheseAreInvalidFileNameChars += @":?*";

        var containsABadCharacter =
            new Regex("[" + Regex.Escape(strTheseAreInvalidFileNameChars) + "]");
        if (containsABadCharacter.IsMatch(path.Substring(3, path.Length - 3)))
        {
            return false;
        }

        var driveLetterWithColonAndSlash = System.IO.Path.GetPathRoot(path);
        // DriveInfo names have the form "C:\", which is what GetPathRoot returns for these paths;
        // drive letters are compared without regard to case, as the regex accepts either.
        return System.IO.DriveInfo.GetDrives().Any(x => string.Equals(x.Name, driveLetterWithColonAndSlash, StringComparison.OrdinalIgnoreCase));
    }

    private void LoadAudio()
    {
        // Lists every ScanSound value, so a new enum member appears here without further changes.
        AudioComboBox.ItemsSource = Enum.GetValues(typeof(ScanSound)).Cast<ScanSound>();
        AudioComboBox.SelectedItem = App.Config.OnRead.AudioIndicator;
    }

    private void AudioComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AudioComboBox.SelectedItem is ScanSound selectedSound)
        {
            App.Config.OnRead.AudioIndicator = selectedSound;
        }

        // Runs even when the selection is not a ScanSound, so the button always follows the
        // configured sound. None disables it.
        AudioButton.IsEnabled = App.Config.OnRead.AudioIndicator != ScanSound.None;
    }

    private async void AudioPlay_Click(object sender, RoutedEventArgs e)
    {
        // Errors are caught and logged here because an async void handler has no caller to pass
        // them to.
        try
        {
            await SoundEffect.PlaySoundAsync(App.Config.OnRead.AudioIndicator);
        }
        catch (Exception exc)
        {
            Log.Logger.Error(exc, "Error playing sound");
        }
    }

    private void TransferFormatStatus()
    {
        TransferFormat.Text = App.Config.OnRead.TransferFormat;
    }

    private void BatchMode_OnClick(object sender, RoutedEventArgs e)
    {
        // An indeterminate (null) check state counts as off.
        App.Config.OnRead.UseBatchMode = BatchModeToggle.IsChecked.HasValue && BatchModeToggle.IsChecked.Value;
        BatchModeStatus();
    }

    private void BatchModeStatus()
    {
        BatchModeToggle.IsChecked = App.Config.OnRead.UseBatchMode;
        // Shows OrangeRed when on and Gray when off.
        BatchModeToggle.Background = BatchModeToggle.IsChecked.HasValue && BatchModeToggle.IsChecked.Value ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.Gray;
    }

    private void NamedPipeStatus()
    {
        PipeName.Text = App.Config.OnRead.NamedPipeName;
    }

    private async void OpenBrowseFolderDialog_OnClick(object sender, RoutedEventArgs e)
    {
        var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
        var res = folderBrowserDialog.ShowDialog();
        if (res == System.Windows.Forms.DialogResult.OK)
        {
            if (!string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
            {
                BlackListFileFolderPathLabel.Text = folderBrowserDialog.SelectedPath;
                App.Config.BlacklistFilePath = folderBrowserDialog.SelectedPath;
               
                // The folder is stored first because the service rebuilds its path from the
                // configuration. It then creates the file if missing and reloads the dictionary.
                BlacklistService.InitializeBlacklist();
                await BlacklistService.LoadAsync();
            }
        }
    }

    private void OpenBlacklistFile_OnClick(object sender, RoutedEventArgs e)
    {
        // Falls back to the default folder when no folder is configured. If the file is missing,
        // nothing happens.
        var blacklistFile = System.IO.Path.Combine(App.Config.BlacklistFilePath ?? ApplicationDefaultSettings.DefaultBlacklistPath,
            ApplicationDefaultSettings.BlacklistFileName);

        if (System.IO.File.Exists(blacklistFile))
        {
            try
            {
                // Shell execute opens the file with the program associated with its extension.
                Process.Start(new ProcessStartInfo(blacklistFile) { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                Log.Logger.Error(exc, "Unable to open blacklist file");
            }
        }
    }

    private void LoadPower()
    {
        // Offers 21 through 30, the same range the reader service accepts when it sets power.
        PowerComboBox.ItemsSource = Enumerable.Range(21, 10).ToArray();
        PowerComboBox.SelectedItem = App.Config.RfidReader.Power;
    }

    private void PowerComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedvalue = PowerComboBox.SelectedItem;
        if (selectedvalue != null)
        {
            // The cast relies on the items being the ints set in LoadPower.
            App.Config.RfidReader.Power = (int)selectedvalue;
        }
    }

    private void TransferFormat_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        App.Config.OnRead.TransferFormat = TransferFormat.Text;
    }

    private void PipeName_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        App.Config.OnRead.NamedPipeName = PipeName.Text;
    }

    public void LoadScanOptions()
    {
        ScanOptionsListComboBox.SelectedItem =
            _scanTagOptions.SingleOrDefault(option => option.Value == App.Config.OnRead.TransferMode);
    }

    private void ScanOptionsListComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedValue is a TransferMode only when the box's value path points at the option's
        // value. Otherwise the configuration is left unchanged.
        if (ScanOptionsListComboBox.SelectedValue is TransferMode selectedTransferMode)
        {
            App.Config.OnRead.TransferMode = selectedTransferMode;
        }
    }
}
