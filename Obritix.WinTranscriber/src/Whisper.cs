using System.Runtime.InteropServices;

namespace Obritix.WinTranscriber;

// P/Invoke surface for the whisper.cpp native library (whisper.dll) and ggml.
//
// whisper_full_default_params_by_ref(sampling) returns a heap pointer the caller owns and
// must release with whisper_free_params.
internal static class Whisper
{
    private const string Lib = "whisper";

    /// <summary>
    /// Matches the native greedy sampling enum value; beam search would be a different value.
    /// </summary>
    public const int SamplingGreedy = 0;

    [DllImport("ggml", EntryPoint = "ggml_backend_load_all", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ggml_backend_load_all();

    [DllImport(Lib, EntryPoint = "whisper_init_from_file", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr whisper_init_from_file(byte[] pathUtf8);

    [DllImport(Lib, EntryPoint = "whisper_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void whisper_free(IntPtr ctx);

    // Returns a struct pointer that must be freed with whisper_free_params.
    [DllImport(Lib, EntryPoint = "whisper_full_default_params_by_ref", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr whisper_full_default_params_by_ref(int strategy);

    [DllImport(Lib, EntryPoint = "whisper_free_params", CallingConvention = CallingConvention.Cdecl)]
    public static extern void whisper_free_params(IntPtr paramsPtr);

    // The whole params struct is passed by value, so WhisperFullParams must keep the exact
    // field order of the native header — field names alone don't guard the ABI.
    [DllImport(Lib, EntryPoint = "whisper_full", CallingConvention = CallingConvention.Cdecl)]
    public static extern int whisper_full(IntPtr ctx, WhisperFullParams parameters, float[] samples, int nSamples);

    [DllImport(Lib, EntryPoint = "whisper_full_n_segments", CallingConvention = CallingConvention.Cdecl)]
    public static extern int whisper_full_n_segments(IntPtr ctx);

    [DllImport(Lib, EntryPoint = "whisper_full_get_segment_text", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr whisper_full_get_segment_text(IntPtr ctx, int iSegment);
}

// whisper_full_params, field-for-field from whisper.h with LayoutKind.Sequential,
// 8-byte packing. Every pointer/size_t field is IntPtr/nuint (8 bytes on x64) and every C bool
// is `byte` — not C#'s `bool`, which P/Invoke marshals as a 4-byte value by default and
// would break this struct's byte layout.
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct WhisperFullParams
{
    public int Strategy;
    public int NThreads;
    public int NMaxTextCtx;
    public int OffsetMs;
    public int DurationMs;

    public byte Translate;
    public byte NoContext;
    public byte NoTimestamps;
    public byte SingleSegment;
    public byte PrintSpecial;
    public byte PrintProgress;
    public byte PrintRealtime;
    public byte PrintTimestamps;

    public byte TokenTimestamps;
    /// <summary>
    /// Padding sits before this float, after TokenTimestamps, exactly as in C; it is never declared
    /// explicitly.
    /// </summary>
    public float TholdPt;
    public float TholdPtsum;
    public int MaxLen;
    public byte SplitOnWord;
    public int MaxTokens;

    public byte DebugMode;
    public int AudioCtx;
    public byte TdrzEnable;
    public IntPtr SuppressRegex;
    public IntPtr InitialPrompt;
    public byte CarryInitialPrompt;
    public IntPtr PromptTokens;
    public int PromptNTokens;
    public IntPtr Language;
    public byte DetectLanguage;
    public byte SuppressBlank;
    public byte SuppressNst;

    public float Temperature;
    public float MaxInitialTs;
    public float LengthPenalty;
    public float TemperatureInc;
    public float EntropyThold;
    public float LogprobThold;
    public float NoSpeechThold;

    public int GreedyBestOf;
    public int BeamSize;
    public float BeamPatience;

    public IntPtr NewSegmentCallback;
    public IntPtr NewSegmentCallbackUserData;
    public IntPtr ProgressCallback;
    public IntPtr ProgressCallbackUserData;
    public IntPtr EncoderBeginCallback;
    public IntPtr EncoderBeginCallbackUserData;
    public IntPtr AbortCallback;
    public IntPtr AbortCallbackUserData;
    public IntPtr LogitsFilterCallback;
    public IntPtr LogitsFilterCallbackUserData;
    public IntPtr GrammarRules;
    /// <summary>
    /// nuint matches size_t at native width.
    /// </summary>
    public nuint NGrammarRules;
    public nuint IStartRule;
    public float GrammarPenalty;

    public byte Vad;
    public IntPtr VadModelPath;
    /// <summary>
    /// Embedded by value, not as a pointer, so its size and field order count toward the outer
    /// layout too.
    /// </summary>
    public WhisperVadParams VadParams;
}

/// <summary>
/// Default packing is enough here, since every field is 4 bytes and no padding arises.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WhisperVadParams
{
    public float Threshold;
    public int MinSpeechDurationMs;
    public int MinSilenceDurationMs;
    public float MaxSpeechDurationS;
    public int SpeechPadMs;
    public float SamplesOverlap;
}
