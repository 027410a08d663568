/*
 * Declares the entry points of two native libraries and the loader that finds them: hcc_ft8 for
 * FT8/FT4 message packing, tone encoding, audio synthesis, slot decoding and the SuperFox
 * signature check, and hcc_q65 for the same kinds of work in Q65. Each wrapper's static
 * constructor installs one assembly-wide DllImport resolver before any of its extern methods runs.
 * When the runtime asks for either library, the resolver returns a handle that TryLoad has cached,
 * found first in DigiEngineHost.NativeDir and then by the default search from this assembly. Probe
 * and HccQ65Native.Available load a library ahead of time, so callers can check that it exists
 * without calling into it.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

/// <summary>P/Invoke wrapper of the native FT8/FT4 library hcc_ft8.</summary>
internal static unsafe class HccFt8Native
{
    /// <summary>
    /// The same string is the DllImport name, the key in Loaded and the name the resolver matches
    /// on. FileName builds the file name on disk from it.
    /// </summary>
    internal const string Lib = "hcc_ft8";

    /// <summary>
    /// A static constructor runs before the first call to any static member, so the resolver is in
    /// place before the runtime resolves hcc_ft8. Because the resolver covers the whole assembly,
    /// whichever wrapper is touched first installs it for both.
    /// </summary>
    static HccFt8Native() => Ft8LibNative.InstallResolver();

    /// <summary>The message's 77 bits into 10 bytes; non-zero when it cannot be packed as given.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft8_pack77", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Pack77([MarshalAs(UnmanagedType.LPStr)] string message, byte* packed);

    /// <summary>79 FT8 channel tones.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft8_encode_tones", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int EncodeTones(byte* packed, byte* itone);

    /// <summary>105 FT4 channel tones.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft4_encode_tones", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int EncodeTonesFt4(byte* packed, byte* itone);

    /// <summary>FT8 tones at an audio offset; returns the samples written.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft8_synthesize", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Synthesize(byte* itone, int audioHz, int sampleRate, short* pcm, int maxSamples);

    /// <summary>
    /// Takes the same parameters as Synthesize, and itone holds the FT4 tone sequence.
    /// </summary>
    [DllImport(Lib, EntryPoint = "hcc_ft4_synthesize", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SynthesizeFt4(byte* itone, int audioHz, int sampleRate, short* pcm, int maxSamples);

    /// <summary>Decodes one slot; returns the hits written, never more than maxHits.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ftx_decode", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodeFtx(short* pcm, int samples, int sampleRate, int protocol, float fMin,
        float fMax, HccFt8Hit* hits, int maxHits, int ldpcIters, int budgetMs);

    /// <summary>As <see cref="DecodeFtx"/>, with our call for a-priori decoding.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ftx_decode_ap", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodeFtxAp(short* pcm, int samples, int sampleRate, int protocol, float fMin,
        float fMax, HccFt8Hit* hits, int maxHits, int ldpcIters, int budgetMs,
        [MarshalAs(UnmanagedType.LPStr)] string myCall);

    /// <summary>As <see cref="DecodeFtxAp"/>, with memory hints.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ftx_decode_mem", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodeFtxMem(short* pcm, int samples, int sampleRate, int protocol, float fMin,
        float fMax, HccFt8Hit* hits, int maxHits, int ldpcIters, int budgetMs,
        [MarshalAs(UnmanagedType.LPStr)] string myCall, HccFt8Hint* hints, int hintCount, int decoys);

    /// <summary>FT8 only, with a budget.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft8_decode_pcm_budget", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodePcmBudget(short* pcm, int samples, int sampleRate, HccFt8Hit* hits,
        int maxHits, int ldpcIters, int budgetMs);

    /// <summary>FT8 only.</summary>
    [DllImport(Lib, EntryPoint = "hcc_ft8_decode_pcm", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodePcm(short* pcm, int samples, int sampleRate, HccFt8Hit* hits,
        int maxHits, int ldpcIters);

    /// <summary>0 signature good under the given public key, &gt;0 bad, &lt;0 native verification unavailable.</summary>
    [DllImport(Lib, EntryPoint = "hcc_sf_verify", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SuperFoxVerify(byte* payload, int payloadLen, byte* signature, int signatureLen,
        byte* publicKey, int publicKeyLen, byte* foxCall, int foxCallLen);
}

/// <summary>P/Invoke wrapper of the native Q65 library hcc_q65.</summary>
internal static unsafe class HccQ65Native
{
    internal const string Lib = "hcc_q65";

    /// <summary>
    /// This is the second caller of InstallResolver. Its guard turns the call into a no-op if
    /// HccFt8Native ran first.
    /// </summary>
    static HccQ65Native() => Ft8LibNative.InstallResolver();

    /// <summary>True when the library loads.</summary>
    internal static bool Available => Ft8LibNative.TryLoad(Lib);

    /// <summary>
    /// The returned handle is opaque to managed code. It is passed back as the avg argument of
    /// AvgClear, AvgFree and DecodePcmAvg.
    /// </summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_avg_new", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr AvgNew();

    [DllImport(Lib, EntryPoint = "hcc_q65_avg_clear", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AvgClear(IntPtr avg);

    [DllImport(Lib, EntryPoint = "hcc_q65_avg_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void AvgFree(IntPtr avg);

    /// <summary>Decodes one period together with the earlier periods held by avg.</summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_decode_avg", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodePcmAvg(short* pcm, int samples, int sampleRate, int periodSeconds,
        [MarshalAs(UnmanagedType.U1)] char letter, float fMin, float fMax, int rxHz, int fTolHz, int maxDriftHz,
        IntPtr avg, [MarshalAs(UnmanagedType.LPStr)] string myCall, [MarshalAs(UnmanagedType.LPStr)] string dxCall,
        HccQ65Hit* hits, int maxHits, int budgetMs);

    /// <summary>
    /// Takes the same arguments as DecodePcmAvg, minus the avg handle.
    /// </summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_decode_drift", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodePcmDrift(short* pcm, int samples, int sampleRate, int periodSeconds,
        [MarshalAs(UnmanagedType.U1)] char letter, float fMin, float fMax, int rxHz, int fTolHz, int maxDriftHz,
        [MarshalAs(UnmanagedType.LPStr)] string myCall, [MarshalAs(UnmanagedType.LPStr)] string dxCall,
        HccQ65Hit* hits, int maxHits, int budgetMs);

    /// <summary>
    /// Takes the same arguments as DecodePcmDrift, minus maxDriftHz.
    /// </summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_decode", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DecodePcm(short* pcm, int samples, int sampleRate, int periodSeconds,
        [MarshalAs(UnmanagedType.U1)] char letter, float fMin, float fMax, int rxHz, int fTolHz,
        [MarshalAs(UnmanagedType.LPStr)] string myCall, [MarshalAs(UnmanagedType.LPStr)] string dxCall,
        HccQ65Hit* hits, int maxHits, int budgetMs);

    [DllImport(Lib, EntryPoint = "hcc_q65_pack77", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Pack77([MarshalAs(UnmanagedType.LPStr)] string message, byte* payload);

    /// <summary>85 Q65 channel symbols.</summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_encode_tones", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int EncodeTones(byte* payload, byte* itone);

    /// <summary>
    /// The result depends only on periodSeconds and letter, the pair that Synthesize also takes.
    /// The sample rate is not an argument.
    /// </summary>
    [DllImport(Lib, EntryPoint = "hcc_q65_wave_samples", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int WaveSamples(int periodSeconds, [MarshalAs(UnmanagedType.U1)] char letter);

    [DllImport(Lib, EntryPoint = "hcc_q65_synthesize", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Synthesize(byte* itone, int periodSeconds, [MarshalAs(UnmanagedType.U1)] char letter,
        int audioHz, int sampleRate, short* pcm, int maxSamples);
}

/// <summary>Finds and loads the native libraries, from <see cref="DigiEngineHost.NativeDir"/> first.</summary>
public static class Ft8LibNative
{
    /// <summary>
    /// The lock is held across the whole of TryLoad, so checking Loaded, loading the library and
    /// storing the handle happen as one step. Loaded is a plain Dictionary and does not tolerate
    /// concurrent writers.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Holds only successful loads, keyed by the exact-case library name. A failed load is not
    /// remembered, so every later TryLoad for that name searches the disk again. Handles are never
    /// freed.
    /// </summary>
    static readonly Dictionary<string, IntPtr> Loaded = new(StringComparer.Ordinal);
    /// <summary>
    /// This flag is 0 until InstallResolver has registered the resolver and 1 after. It is an int
    /// so that Interlocked.Exchange can set it atomically.
    /// </summary>
    static int _resolver;

    /// <summary>True once hcc_ft8 has been loaded.</summary>
    public static bool WrapperLoaded { get; private set; }

    /// <summary>Loads hcc_ft8; false, never a throw, when it is absent.</summary>
    public static bool Probe() => WrapperLoaded = TryLoad(HccFt8Native.Lib);

    /// <summary>
    /// The explicit folder comes before the default search. For example, with NativeDir "/opt/hcc"
    /// on Linux, hcc_q65 is tried first as /opt/hcc/libhcc_q65.so. Only if that fails is it looked
    /// up through the runtime's normal probing for this assembly.
    /// </summary>
    internal static bool TryLoad(string name)
    {
        lock (Gate)
        {
            // The first handle found stays in use even if NativeDir changes later.
            if (Loaded.ContainsKey(name)) return true;
            // NativeDir is read on every call, so changing it affects only libraries not yet
            // loaded.
            var dir = DigiEngineHost.NativeDir;
            // Both attempts share the out variable h. Whichever attempt succeeds leaves its handle
            // in h for the line below.
            if ((!string.IsNullOrEmpty(dir) && NativeLibrary.TryLoad(Path.Combine(dir, FileName(name)), out var h))
                || NativeLibrary.TryLoad(name, typeof(Ft8LibNative).Assembly, null, out h))
            {
                Loaded[name] = h;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Builds the platform file name. For example, hcc_ft8 becomes hcc_ft8.dll on Windows,
    /// libhcc_ft8.dylib on macOS, and libhcc_ft8.so on any other system.
    /// </summary>
    static string FileName(string name) => OperatingSystem.IsWindows() ? name + ".dll"
        : OperatingSystem.IsMacOS() ? "lib" + name + ".dylib" : "lib" + name + ".so";

    /// <summary>Points the DllImports at the handles <see cref="TryLoad"/> found.</summary>
    internal static void InstallResolver()
    {
        // Exchange returns the old value, so only the first caller sees 0 and registers the
        // resolver. SetDllImportResolver throws if a resolver is already set for the assembly, and
        // both static constructors reach this line.
        if (Interlocked.Exchange(ref _resolver, 1) == 1) return;
        // The `is` pattern binds tighter than &&, so TryLoad runs only for the two known names.
        // Returning IntPtr.Zero, for any other name or for a failed load, makes the runtime fall
        // back to its default probing. If that also fails, the extern call throws
        // DllNotFoundException.
        NativeLibrary.SetDllImportResolver(typeof(Ft8LibNative).Assembly, (name, _, _) =>
            name is HccFt8Native.Lib or HccQ65Native.Lib && TryLoad(name) ? Loaded[name] : IntPtr.Zero);
    }
}
