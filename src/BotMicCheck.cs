using System;
using System.Runtime.InteropServices;

namespace RepoBots;

/// <summary>
/// Reads which physical microphone Windows would hand a call right now, and compares
/// microphone names.
/// </summary>
internal static class BotMicCheck
{
    private static bool _done;
    private static string _result;

    // ----- the microphone Windows would give a call -------------------------------------------

    // Asks the wave mapper for its preferred input device.
    private const uint DrvmMapperPreferredGet = 0x2015u; // DRVM_MAPPER_PREFERRED_GET

    [DllImport("winmm.dll", EntryPoint = "waveInMessage")]
    private static extern int waveInMessage(nint hwi, uint msg, out int dw1, out int dw2);

    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCaps", CharSet = CharSet.Unicode)]
    private static extern int waveInGetDevCaps(nuint deviceId, ref WaveInCaps caps, int size);

    public static bool Done => _done;
    public static string Result => _result;

    /// <summary>Reads the Windows default microphone once.</summary>
    public static void Start()
    {
        // Runs at most once, even if the read fails; Result stays null then.
        if (_done) return;
        _done = true;
        try
        {
            // Device handle -1 addresses the wave mapper; a nonzero return means no preferred
            // device, and Result stays null.
            if (waveInMessage(new IntPtr(-1), DrvmMapperPreferredGet, out int deviceId, out _) != 0) return;
            var caps = default(WaveInCaps);
            if (waveInGetDevCaps(new UIntPtr((uint)deviceId), ref caps, Marshal.SizeOf(typeof(WaveInCaps))) == 0
                && !string.IsNullOrEmpty(caps.szPname))
                _result = caps.szPname.Trim();
        }
        catch (Exception e)
        {
            Plugin.Log.LogInfo("Voice commands: couldn't read the Windows default mic (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Whether two device names are the SAME device.
    /// </summary>
    /// <remarks>
    /// winmm truncates every device name to its first 31 characters, so names are compared
    /// by prefix rather than for equality.
    /// </remarks>
    public static bool SameMic(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        a = a.Trim();
        b = b.Trim();
        // Either name may be the truncated one, so a prefix match in either direction counts,
        // ignoring case.
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Device names that mean a virtual cable wearing a microphone's clothes.
    /// </summary>
    public static bool LooksVirtual(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        var n = name.ToLowerInvariant();
        return n.Contains("voicemod") || n.Contains("steam streaming") || n.Contains("virtual")
            || n.Contains("vb-audio") || n.Contains("cable output") || n.Contains("oculus");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        /// <summary>
        /// 32 UTF-16 chars including the terminator, which is why names stop at 31 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }
}
