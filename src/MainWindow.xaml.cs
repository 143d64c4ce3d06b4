/*
 * Runs the launcher window: after it loads, it awaits a launcher self-update step, then patches
 * the game through PatchEngine while showing progress, checks that the game executable exists, and
 * then enables Play. A timer loops a 96-frame background animation for the window's whole life.
 * The _busy flag makes the refresh, settings and play actions refuse to run while an update step
 * is active, and _ready becomes true only after a patch run and the executable check both succeed.
 * Closing the window stops the animation and cancels both token sources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace DraveVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// At 60 ms per tick the 96 frames loop about every 5.76 seconds.
    /// </summary>
    private readonly DispatcherTimer _animation = new() { Interval = TimeSpan.FromMilliseconds(60) };
    /// <summary>
    /// Exists only while RefreshAsync runs; its finally disposes it and sets it to null, so Closing
    /// cancels it only during a patch.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Lives as long as the window and is cancelled on Closing, which ends the launcher update step
    /// early.
    /// </summary>
    private readonly CancellationTokenSource _launcherCancellation = new();
    private bool _ready, _busy;
    private int _frame;

    public MainWindow()
    {
        InitializeComponent();
        // Play stays disabled until RefreshAsync finishes successfully.
        btn_start.IsEnabled = false;
        newsBG.Visibility = Visibility.Visible;
        newsTitle.Text = "Are u ready?";
        newsType.Text = "DRANENEX";
        newsWriter.Text = "Ver.26.1";
        newsLinkLable.Visibility = Visibility.Hidden;
        btnNewsPrev.Visibility = Visibility.Hidden;
        btnNewsNext.Visibility = Visibility.Hidden;
        readyInfo.Visibility = Visibility.Hidden;

        _animation.Tick += (_, _) =>
        {
            // Wraps 0 to 95, so frame 95 becomes 0 and loads bg_00000.png through the five-digit
            // format.
            _frame = (_frame + 1) % 96;
            animanteBg.Source = new BitmapImage(new Uri($"pack://application:,,,/Resources/animate/bg_{_frame:00000}.png"));
        };
        _animation.Start();
        Loaded += async (_, _) =>
        {
            // Set so the settings button refuses to open during the launcher update step.
            _busy = true;
            bool applied;
            try
            {
                // The callback shows update messages in currentTitle. A true result means an
                // update was applied.
                applied = await LauncherUpdate.TryApplyAsync(message => currentTitle.Text = message, _launcherCancellation.Token);
            }
            finally
            {
                _busy = false;
            }
            // Once an update has been applied, the window closes without patching the game.
            if (applied)
            {
                Close();
                return;
            }
            // If Closing cancelled the token during the check, patching is skipped.
            if (_launcherCancellation.IsCancellationRequested) return;
            await RefreshAsync();
        };
        Closing += (_, _) =>
        {
            _animation.Stop();
            _launcherCancellation.Cancel();
            _cancellation?.Cancel();
        };
    }

    private async Task RefreshAsync()
    {
        // Guard against re-entry: a call made while a step is active returns at once.
        if (_busy) return;
        _busy = true;
        _ready = false;
        btn_start.IsEnabled = false;
        readyInfo.Visibility = Visibility.Hidden;
        fullTitle.Visibility = fullInfo.Visibility = Visibility.Visible;
        checkClientTitle.Visibility = checkClientInfo.Visibility = Visibility.Hidden;
        _cancellation = new CancellationTokenSource();
        // Progress<T> captures the UI synchronization context when it is created, so reports come
        // back on the UI thread where the controls may be set.
        var progress = new Progress<PatchProgress>(p =>
        {
            fullInfo.Text = $"{p.Full}%";
            // Clamps the percentage to 0..100 and scales it to a 579-pixel bar, so 50% gives a
            // width of 289.5.
            progressBarFull.Width = Math.Clamp(p.Full, 0, 100) * 579d / 100d;
            currentTitle.Text = $"{p.Status}: {p.Filename}";
            currentInfo.Text = $"{p.File}%";
            progressBarFile.Width = Math.Clamp(p.File, 0, 100) * 579d / 100d;
            progressBarFileBg.Visibility = Visibility.Visible;
            progressBarFile.Visibility = Visibility.Visible;
            progressBarFileMask.Visibility = Visibility.Visible;
            currentTitle.Visibility = Visibility.Visible;
            currentInfo.Visibility = Visibility.Visible;
        });
        try
        {
            await new PatchEngine().PatchAsync(progress, _cancellation.Token);
            var game = SafePaths.Resolve(Zen2Settings.GameDirectory, "Dranenex Ver.26.1.exe");
            // A patch that succeeds but leaves no executable is still treated as a failure.
            if (!File.Exists(game)) throw new FileNotFoundException("Game executable not found: Dranenex Ver.26.1.exe");
            _ready = true;
            btn_start.IsEnabled = true;
            readyInfo.Text = "DRANENEX is up to date. Press PLAY!";
            readyInfo.Visibility = Visibility.Visible;
            currentTitle.Visibility = Visibility.Hidden;
            currentInfo.Visibility = Visibility.Hidden;
            progressBarFileBg.Visibility = progressBarFile.Visibility = progressBarFileMask.Visibility = Visibility.Hidden;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // On any other failure Play stays disabled and the exception message is shown.
            readyInfo.Text = "Update failed. Restart the launcher to retry.";
            readyInfo.Visibility = Visibility.Visible;
            MessageBox.Show(e.Message, "DRANENEX - Update blocked", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Always clears the busy state and the token source, so a later refresh can run.
            _busy = false;
            _cancellation?.Dispose();
            _cancellation = null;
        }
    }

    private void BtnClose(object sender, MouseButtonEventArgs e) => Close();

    private void BtnConfig(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse event handled so it does not route on to parent elements.
        e.Handled = true;
        if (_busy)
        {
            MessageBox.Show("Please finish the update before opening the game settings.", "DRANENEX", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The game directory is also used as the working directory for the child process.
            var exe = SafePaths.Resolve(Zen2Settings.GameDirectory, "config.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("DRANENEX config.exe is missing. Restart the launcher to repair the client.");
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Zen2Settings.GameDirectory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DRANENEX - Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnMinimize(object sender, MouseButtonEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnHome(object sender, MouseButtonEventArgs e) => OpenSafeUrl("https://home.example/");
    private void BtnDiscord(object sender, MouseButtonEventArgs e) => OpenSafeUrl("https://discord.gg/invite-code");
    private void BtnVoteForCoins(object sender, MouseButtonEventArgs e)
        => MessageBox.Show("The official voting page is not configured yet.", "DRANENEX");

    #region | Nieużywane |
    private void btnNextNews(object sender, MouseButtonEventArgs e) { }
    private void btnPrevNews(object sender, MouseButtonEventArgs e) { }
    private void newsLink(object sender, MouseButtonEventArgs e) { }

    private void LinkOnRequestNavigate(object sender, RequestNavigateEventArgs e) => e.Handled = true;

    #endregion

    private void ImgBgMouseLeftDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be held down, so it is called only in that case.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void BtnStartMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks are ignored until a refresh succeeds and while any update step is running.
        if (!_ready || _busy) return;
        try
        {
            var exe = SafePaths.Resolve(Zen2Settings.GameDirectory, "Dranenex Ver.26.1.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("DRANENEX game client is missing. Run the update check again.");
            // The launcher closes only after Process.Start returns; if it throws, the window stays
            // open and shows the error.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Zen2Settings.GameDirectory, UseShellExecute = false });
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "DRANENEX", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void OpenSafeUrl(string address)
    {
        // Only absolute https addresses are handed to the shell; anything else is ignored without
        // notice.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

}
