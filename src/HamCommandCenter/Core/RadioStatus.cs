namespace HamCommandCenter.Core;

/// <summary>The radio-facing status the sequencer and the host fill.</summary>
public sealed class RadioStatus
{
    public ulong DialFrequencyHz { get; set; }
    public string Mode { get; set; } = "";
    public string TxMode { get; set; } = "";
    public string DeCall { get; set; } = "";
    public string DeGrid { get; set; } = "";
    public string DxCall { get; set; } = "";
    public string DxGrid { get; set; } = "";
    public string Report { get; set; } = "";
    public string TxMessage { get; set; } = "";
    public bool TxEnabled { get; set; }
    public bool Transmitting { get; set; }
    public bool Decoding { get; set; }
    public bool TxFirst { get; set; }
    public int TxDf { get; set; }
    public int RxDf { get; set; }
    public byte SpecialOp { get; set; }
    public uint TrPeriod { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientVersion { get; set; } = "";
}

/// <summary>A remembered station that called us.</summary>
public sealed class HunterCaller
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public int Snr { get; init; }

    /// <summary>Slots since it was heard.</summary>
    public int Age { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }

    /// <summary>The grid the position comes from, "" without one.</summary>
    public string Pos { get; init; } = "";
}
