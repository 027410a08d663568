/*
 * Plain value types and enums for FT8, FT4 and Q65 decoding that use fixed byte buffers, raw
 * pointers and unmanaged Cdecl function pointers, so their fields must be read and written in an
 * unsafe context. Candidates, decode status, messages and waterfall describe a decode in progress,
 * while the Hcc hint and hit structs carry a 10-byte payload with frequency, time offset and
 * quality figures.
 */
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

public struct FtxCallsignHashInterface
{
    /// <summary>
    /// Both pointers use the Cdecl convention, so each target must be an unmanaged-callable
    /// function with exactly these parameter and return types.
    /// </summary>
    public unsafe delegate* unmanaged[Cdecl]<int, uint, byte*, byte> LookupHash;
    public unsafe delegate* unmanaged[Cdecl]<byte*, uint, void> SaveHash;
}

public struct FtxCandidate
{
    public short Score;
    public short TimeOffset;
    public short FreqOffset;
    public byte TimeSub;
    public byte FreqSub;
}

public struct FtxDecodeStatus
{
    public float Freq;
    public float Time;
    public int LdpcErrors;
    public ushort CrcExtracted;
    public ushort CrcCalculated;
}

public enum FtxField
{
    Unknown,
    None,
    Token,
    TokenWithArg,
    Call,
    Grid,
    Rst,
}

public enum FtxProtocol
{
    Ft4,
    Ft8,
    Q65,
}

public struct FtxMessage
{
    /// <summary>
    /// Ten raw payload bytes stored inline in the struct, not as a separate array.
    /// </summary>
    public unsafe fixed byte Payload[10];
    public ushort Hash;
}

public struct FtxMessageOffsets
{
    public FtxField Type0;
    public FtxField Type1;
    public FtxField Type2;
    public short Offset0;
    public short Offset1;
    public short Offset2;
}

public enum FtxMessageRc
{
    Ok,
    ErrorCallsign1,
    ErrorCallsign2,
    ErrorSuffix,
    ErrorGrid,
    ErrorType,
}

public enum FtxMessageType
{
    FreeText,
    Dxpedition,
    EuVhf,
    ArrlFd,
    Telemetry,
    Contesting,
    Standard,
    ArrlRtty,
    NonstdCall,
    Wwrof,
    Unknown,
}

public struct FtxWaterfall
{
    public int MaxBlocks;

    public int NumBlocks;

    public int NumBins;

    public int TimeOsr;

    public int FreqOsr;

    /// <summary>
    /// Only an address is stored, so whatever allocated the magnitude buffer must keep it alive
    /// while this struct is in use.
    /// </summary>
    public unsafe byte* Mag;

    public int BlockStride;

    public FtxProtocol Protocol;
}

/// <summary>
/// With Pack = 4 the 10 payload bytes, Kind and Age fill offsets 0 to 11, so FreqHz starts at 12,
/// Dt at 16, and the struct is 20 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct HccFt8Hint
{
    public unsafe fixed byte Payload[10];
    public byte Kind;
    public byte Age;
    public float FreqHz;
    public float Dt;
}

public struct HccFt8Hit
{
    /// <summary>
    /// A fixed 36-byte buffer for the message text, inline in the struct.
    /// </summary>
    public unsafe fixed byte Message[36];
    public float FreqHz;
    public float Dt;
    public int Snr;
    public int LdpcErrors;
    public unsafe fixed byte Payload[10];
}

public struct HccQ65Hit
{
    public unsafe fixed byte Message[36];
    public float FreqHz;
    public float Dt;
    public int Snr;
    public int QFlag;
    public int Navg;
    public float SyncScore;
    public unsafe fixed byte Payload[10];
}
