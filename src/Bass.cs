/*
 * Declares the native entry points of the BASS audio library. They cover output device setup and
 * selection, creating and feeding streams, play, pause and state queries, reading channel format,
 * position and sample data, and adding or removing DSP callbacks on a channel.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Weldebex.Radio;

static class Bass
{
    /// <summary>
    /// Every import binds to this one library name, which the loader resolves at runtime next to
    /// the executable or on the search path.
    /// </summary>
    const string Dll = "bass.dll";

    [DllImport(Dll)]
    public static extern bool BASS_Init(int device, int frequency, int flags,
        nint window, nint clsid);
    [DllImport(Dll)]
    public static extern bool BASS_SetDevice(int device);
    [DllImport(Dll)]
    public static extern int BASS_GetDevice();
    [DllImport(Dll)]
    public static extern bool BASS_GetDeviceInfo(int device, out Device info);
    [DllImport(Dll)]
    public static extern bool BASS_Free();
    [DllImport(Dll)]
    public static extern int BASS_ErrorGetCode();
    [DllImport(Dll)]
    public static extern int BASS_StreamCreate(int rate, int channels, uint flags,
        nint proc, nint user);
    [DllImport(Dll)]
    public static extern int BASS_StreamPutData(int channel, byte[] bytes, int length);
    [DllImport(Dll)]
    public static extern bool BASS_StreamFree(int channel);
    [DllImport(Dll)]
    public static extern bool BASS_ChannelPlay(int channel, bool restart);
    [DllImport(Dll)]
    public static extern bool BASS_ChannelPause(int channel);
    [DllImport(Dll)]
    public static extern int BASS_ChannelIsActive(int channel);
    [DllImport(Dll)]
    public static extern bool BASS_ChannelGetInfo(int channel, out ChannelInfo info);
    [DllImport(Dll)]
    public static extern long BASS_ChannelGetPosition(int channel, uint mode);
    [DllImport(Dll)]
    public static extern bool BASS_ChannelSetAttribute(int channel, int attr, float value);
    /// <summary>
    /// The Out attribute makes the marshaller copy what the native side wrote back into the managed
    /// float array.
    /// </summary>
    [DllImport(Dll)]
    public static extern int BASS_ChannelGetData(int channel, [Out] float[] buffer, uint mode);
    [DllImport(Dll)]
    public static extern int BASS_ChannelSetDSP(int channel, DspProcedure procedure,
        nint user, int priority);
    [DllImport(Dll)]
    public static extern bool BASS_ChannelRemoveDSP(int channel, int dsp);

    /// <summary>
    /// The native side holds a function pointer made from this delegate, so the caller must keep
    /// the delegate instance referenced while it is registered, or the garbage collector may
    /// reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void DspProcedure(int handle, int channel, nint buffer, int length,
        nint user);

    /// <summary>
    /// Field order and types mirror the native structure, so the out parameter is filled with the
    /// right layout; only Rate and Channels are exposed, and the rest just occupy their slots.
    /// </summary>
    public struct ChannelInfo
    {
        public int Rate, Channels;
        int flags, type, resolution, plugin, sample;
        nint fileName;
    }

    public struct Device
    {
        /// <summary>
        /// Name and Driver are raw pointers to native strings and must be converted with Marshal
        /// before use.
        /// </summary>
        public nint Name, Driver;
        public uint Flags;
    }
}
