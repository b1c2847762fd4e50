using System;

namespace Weldebex.Radio;

/// <summary>Current playback state snapshot.</summary>
internal sealed record AudioStatus(
    PlayState State,
    string Url = "",
    string Codec = "",
    int Rate = 0,
    int Channels = 0,
    int Bitrate = 0,
    string Track = "",
    double BufferMs = 0,
    int Error = 0,
    TimeSpan? Duration = null);

/// <summary>Output playback device descriptor.</summary>
internal sealed record OutputDevice(int Index, string Name, string Id);
