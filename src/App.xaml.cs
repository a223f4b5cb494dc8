using Microsoft.UI.Xaml;

namespace TheCortexMDiff;

/// <summary>
/// The application: opens the main window and hands it the two files named on the command line.
/// </summary>
public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();

        // The first argument is the executable; file A and file B follow it.
        if (Environment.GetCommandLineArgs() is [_, var fileA, var fileB, ..])
            _window.LoadFiles(fileA, fileB);
    }
}
