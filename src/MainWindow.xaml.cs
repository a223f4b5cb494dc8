using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using TheCortexMDiff.Models;
using TheCortexMDiff.Services;
using TheCortexMDiff.Views;
using Microsoft.UI.Dispatching;

namespace TheCortexMDiff;

public sealed partial class MainWindow : Window
{
    private string _filepathA = string.Empty;
    private string _filepathB = string.Empty;
    private string _lastDisasmA = string.Empty;
    private string _lastDisasmB = string.Empty;
    private CancellationTokenSource? _cts;

    public MainWindow()
    {
        InitializeComponent();
        this.Title = "TheCortexMDiff";
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(AppTitleBar);

        this.AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 700));

        this.AppWindow.SetIcon("Assets/TheCortexMDiff.ico");

        SetupKeyboardShortcuts();

        this.Closed += MainWindow_Closed;

        ((FrameworkElement)this.Content).Loaded += (_, _) =>
        {
            if (!Disassembler.IsObjdumpAvailable())
            {
                ShowError("arm-none-eabi-objdump not found.\n\nInstall with:\nscoop install gcc-arm-none-eabi\nor download from https://developer.arm.com/downloads/-/gnu-rm\nand ensure the bin folder is in PATH.");
            }
        };
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void SetupKeyboardShortcuts()
    {
        AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control, (_, _) => OpenFileA_Click(null, null!));
        AddAccelerator(VirtualKey.O, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, (_, _) => OpenFileB_Click(null, null!));
        AddAccelerator(VirtualKey.D, VirtualKeyModifiers.Control, (_, _) => NextDiff_Click(null, null!));
        AddAccelerator(VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, (_, _) => PrevDiff_Click(null, null!));
        AddAccelerator(VirtualKey.F5, VirtualKeyModifiers.None, (_, _) => Reload_Click(null, null!));
        AddAccelerator(VirtualKey.M, VirtualKeyModifiers.Control, (_, _) => OpenMeld_Click(null, null!));
    }

    private void AddAccelerator(VirtualKey key, VirtualKeyModifiers mods, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> handler)
    {
        var accel = new KeyboardAccelerator { Key = key, Modifiers = mods };
        accel.Invoked += handler;
        RootGrid.KeyboardAccelerators.Add(accel);
    }

    // ==================== File Open ====================

    private async void OpenFileA_Click(object? sender, RoutedEventArgs e)
    {
        await OpenFileAsync(1);
    }

    private async void OpenFileB_Click(object? sender, RoutedEventArgs e)
    {
        await OpenFileAsync(2);
    }

    private async Task OpenFileAsync(int slot)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        picker.FileTypeFilter.Add(".elf");
        picker.FileTypeFilter.Add(".hex");
        picker.FileTypeFilter.Add(".ihex");
        picker.FileTypeFilter.Add(".bin");
        picker.FileTypeFilter.Add(".axf");
        picker.FileTypeFilter.Add(".o");
        picker.FileTypeFilter.Add(".out");
        picker.FileTypeFilter.Add("*");
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            LoadFile(slot, file.Path);
        }
    }

    private void LoadFile(int slot, string filepath)
    {
        if (slot == 1)
            _filepathA = filepath;
        else
            _filepathB = filepath;

        OpenABtn.Content = $"A: {DisplayName(_filepathA, _filepathB, 1)}";
        OpenBBtn.Content = $"B: {DisplayName(_filepathA, _filepathB, 2)}";
        ToolTipService.SetToolTip(OpenABtn, _filepathA);
        ToolTipService.SetToolTip(OpenBBtn, _filepathB);

        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
        {
            _ = RunDiffAsync();
        }
    }

    /// <summary>
    /// Returns the display name for a slot, disambiguating by path when the
    /// filename alone is identical. Walks pathA and pathB backwards from the
    /// filename looking for the first differing path component; that
    /// component becomes the `[parent]` prefix.
    ///   A: C:/work/build_en/app.elf , B: C:/work/build_no/app.elf
    ///     → "[build_en] app.elf" / "[build_no] app.elf"
    /// </summary>
    private static string DisplayName(string pathA, string pathB, int slot)
    {
        string p = slot == 1 ? pathA : pathB;
        string other = slot == 1 ? pathB : pathA;
        if (string.IsNullOrEmpty(p))
            return "(none)";

        string name = Path.GetFileName(p);
        if (string.IsNullOrEmpty(other) ||
            !string.Equals(name, Path.GetFileName(other), StringComparison.OrdinalIgnoreCase))
            return name;

        string[] partsA = pathA.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        string[] partsB = pathB.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        int idxA = partsA.Length - 2;
        int idxB = partsB.Length - 2;
        while (idxA >= 0 && idxB >= 0 &&
               string.Equals(partsA[idxA], partsB[idxB], StringComparison.OrdinalIgnoreCase))
        {
            idxA--;
            idxB--;
        }
        var parts = slot == 1 ? partsA : partsB;
        int idx = slot == 1 ? idxA : idxB;
        if (idx >= 0)
            return $"[{parts[idx]}] {name}";
        return name;
    }

    // ==================== Diff ====================

    private async Task RunDiffAsync()
    {
        // Cancel previous operation
        var previous = _cts;
        _cts = new CancellationTokenSource();
        previous?.Cancel();
        previous?.Dispose();
        var ct = _cts.Token;

        DiffView.Clear();
        MeldBtn.IsEnabled = false;
        SetLoadingState(true, "Disassembling file A…");

        string pathA = _filepathA;
        string pathB = _filepathB;
        var instructionSet = (InstructionSet)InstructionSetCombo.SelectedIndex;
        var diffAlgo = (DiffAlgorithm)DiffAlgoCombo.SelectedIndex;
        var addrStrip = (AddressStripping)AddrStripCombo.SelectedIndex;

        try
        {
            // Disassemble A
            var resultA = await Task.Run(() => Disassembler.Disassemble(pathA, instructionSet), ct);
            ct.ThrowIfCancellationRequested();

            if (!resultA.Success)
            {
                ShowError(resultA.Error);
                return;
            }

            SetLoadingState(true, "Disassembling file B…");

            // Disassemble B
            var resultB = await Task.Run(() => Disassembler.Disassemble(pathB, instructionSet), ct);
            ct.ThrowIfCancellationRequested();

            if (!resultB.Success)
            {
                ShowError(resultB.Error);
                return;
            }

            SetLoadingState(true, "Computing diff…");

            // Compute diff
            var diff = await Task.Run(() => TextDiff.Compute(resultA.Text, resultB.Text, diffAlgo, addrStrip), ct);
            ct.ThrowIfCancellationRequested();

            // Update UI on UI thread
            _lastDisasmA = resultA.Text;
            _lastDisasmB = resultB.Text;
            DiffView.DisplayDiff(diff);
            SetLoadingState(false, "");
            MeldBtn.IsEnabled = true;

            string instructionSetLabel = instructionSet switch { InstructionSet.CortexM => "Cortex-M (Thumb)", InstructionSet.AutoDetect => "Auto-detect", InstructionSet.ARM => "ARM", _ => "" };
            string algoLabel = diffAlgo switch { DiffAlgorithm.Default => "Default", DiffAlgorithm.Minimal => "Minimal", DiffAlgorithm.SpeedLargeFiles => "Speed (large files)", _ => "" };
            string nameShortA = DisplayName(_filepathA, _filepathB, 1);
            string nameShortB = DisplayName(_filepathA, _filepathB, 2);

            SubtitleText.Text = diff.HasChanges
                ? $"{nameShortA} vs {nameShortB} — {instructionSetLabel} — {algoLabel} — {diff.AddedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} added, {diff.RemovedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)} removed"
                : $"{nameShortA} vs {nameShortB} — {instructionSetLabel} — {algoLabel} — Files are identical";
        }
        catch (OperationCanceledException)
        {
            // Cancelled — no UI update needed
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void SetLoadingState(bool loading, string message = "")
    {
        LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        LoadingSpinner.IsActive = loading;
        LoadingText.Text = message;
        ErrorOverlay.Visibility = Visibility.Collapsed;

        OpenABtn.IsEnabled = !loading;
        OpenBBtn.IsEnabled = !loading;
        InstructionSetCombo.IsEnabled = !loading;
        DiffAlgoCombo.IsEnabled = !loading;
        AddrStripCombo.IsEnabled = !loading;
    }

    private void ShowError(string message)
    {
        SetLoadingState(false, "");
        ErrorOverlay.Visibility = Visibility.Visible;
        ErrorText.Text = message;
    }

    // ==================== Navigation / Drag-Drop ====================

    private void NextDiff_Click(object? sender, RoutedEventArgs e) => DiffView.ScrollToNextChange();

    private void PrevDiff_Click(object? sender, RoutedEventArgs e) => DiffView.ScrollToPreviousChange();

    private void Reload_Click(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
        {
            LoadFiles(_filepathA, _filepathB);
        }
    }

    private void Settings_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
            _ = RunDiffAsync();
    }

    private void OpenMeld_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_lastDisasmA) || string.IsNullOrEmpty(_lastDisasmB))
            return;

        string tempDir = Path.GetTempPath();
        string nameA = DisplayName(_filepathA, _filepathB, 1);
        string nameB = DisplayName(_filepathA, _filepathB, 2);
        string tempA = Path.Combine(tempDir, $"cortexmdiff_meld_{nameA}.s");
        string tempB = Path.Combine(tempDir, $"cortexmdiff_meld_{nameB}.s");

        try
        {
            File.WriteAllText(tempA, _lastDisasmA);
            File.WriteAllText(tempB, _lastDisasmB);

            var psi = new ProcessStartInfo
            {
                FileName = "meld",
                Arguments = $"\"{tempA}\" \"{tempB}\"",
                UseShellExecute = true
            };
            Process.Start(psi)?.Dispose();
        }
        catch
        {
            // Silently fail if meld not installed
        }
    }

    private void ContentArea_DragOver(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    private async void ContentArea_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        if (items.Count >= 2)
        {
            LoadFiles(items[0].Path, items[1].Path);
        }
        else if (items.Count == 1)
        {
            var pos = e.GetPosition(sender as UIElement);
            double half = ((FrameworkElement)sender!).ActualWidth / 2;
            int slot = pos.X < half ? 1 : 2;
            LoadFile(slot, items[0].Path);
        }
    }

    public void LoadFiles(string fileA, string fileB)
    {
        _filepathA = fileA;
        _filepathB = fileB;
        OpenABtn.Content = $"A: {DisplayName(_filepathA, _filepathB, 1)}";
        OpenBBtn.Content = $"B: {DisplayName(_filepathA, _filepathB, 2)}";
        ToolTipService.SetToolTip(OpenABtn, _filepathA);
        ToolTipService.SetToolTip(OpenBBtn, _filepathB);

        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
        {
            _ = RunDiffAsync();
        }
    }

    private async void About_Click(object? sender, RoutedEventArgs e)
    {
        string config = "Release";
#if DEBUG
        config = "Debug";
#endif
        var exePath = Assembly.GetExecutingAssembly().Location;
        var buildTime = File.GetLastWriteTimeUtc(exePath);
        string buildStr = buildTime.ToString("yyyy-MM-dd HH:mm:ss UTC", System.Globalization.CultureInfo.InvariantCulture);

        var attrs = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>();
        string gitCommit = attrs.FirstOrDefault(a => a.Key == "GitCommit")?.Value ?? "unknown";
        string gitBranch = attrs.FirstOrDefault(a => a.Key == "GitBranch")?.Value ?? "unknown";

        var dialog = new ContentDialog
        {
            Title = "About TheCortexMDiff",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TheCortexMDiff", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                    new TextBlock { Text = "Version 0.2.0" },
                    new TextBlock { Text = "ARM Cortex-M firmware comparison tool.\nDisassembles and diffs ELF, Intel HEX, and raw binary files.", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Alex Sample", Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] },
                    new TextBlock { Text = "© 2026 Alex Sample" },
                    new TextBlock { Text = "License: MIT" },
                    new TextBlock
                    {
                        Text = $"Runtime: {RuntimeInformation.FrameworkDescription}\nBuild: {config}\nBuilt: {buildStr}\nCommit: {gitCommit} ({gitBranch})",
                        FontSize = 11,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        IsTextSelectionEnabled = true
                    }
                }
            },
            CloseButtonText = "OK",
            XamlRoot = this.Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
