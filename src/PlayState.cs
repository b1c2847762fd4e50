/*
 * Named states a playback session can report, from Idle through Finished.
 */
namespace Weldebex.Radio;

enum PlayState
{
    Idle,
    Connecting,
    Playing,
    Buffering,
    Reconnecting,
    Paused,
    Failed,
    Finished
}
