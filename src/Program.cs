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
        PlayerWindow? window = null;
        using var listening = new CancellationTokenSource();
        // Listening starts before the window loads the store, so a launch in that time is not
        // lost: its paths wait in the dispatcher's queue, which runs only once Run has the window.
        _ = MediaLaunch.Receive(received => application.Dispatcher.InvokeAsync(() => { window!.RaisePlayer(); window.OpenMedia(received); }), listening.Token);
        window = new PlayerWindow(new Store(), paths);
        application.Run(window);
        listening.Cancel();
    }
}
