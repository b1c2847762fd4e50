using System.Windows;

namespace Weldebex.Radio;

static class Program
{
    /// <summary>
    /// One instance per user session. A named mutex tells whether one runs, so the first launch
    /// never waits on a pipe; a later launch hands its media paths to the running one and exits.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        var paths = MediaLaunch.MediaPaths(args);
        using var instance = new Mutex(true, @"Local\WELDEBEX.Audiostation", out bool first);
        if (!first)
        {
            try { MediaLaunch.Send(paths).GetAwaiter().GetResult(); }
            catch (Exception ex) { Log.Write(ex); }
            return;
        }
        var application = new Application();
        var window = new PlayerWindow(new Store(), paths);
        using var listening = new CancellationTokenSource();
        _ = MediaLaunch.Receive(received => window.Dispatcher.InvokeAsync(() => { window.RaisePlayer(); window.OpenMedia(received); }), listening.Token);
        application.Run(window);
        listening.Cancel();
    }
}
