/*
 * Holds the sequencer's settings with their defaults, such as 5 retries, a 6-minute watchdog and
 * 1500 Hz transmit audio. Ft8TxPlan is the result built for each decode: whether to arm, halt or
 * transmit this slot, plus the message, audio frequency and reason.
 */
namespace HamCommandCenter.Core;

public sealed class Ft8SequencerOptions
{
    
public bool AnswerAll { get; set; }

public Ft8OpMode OpMode { get; set; }


public string MyCall { get; set; } = "";


public string MyGrid { get; set; } = "";

public string Activity { get; set; } = "DX";


public bool AutoSeq { get; set; } = true;


public bool SkipTx1 { get; set; } = true;


public bool TxEven { get; set; } = true;

public int MaxRetries { get; set; } = 5;


public int WatchdogMinutes { get; set; } = 6;

public bool HoldTx { get; set; }

public int HoundCallHz { get; set; } = Ft8Expedition.HoundCallHz;

public int DefaultTxHz { get; set; } = 1500;

/// <summary>
/// Slot length in milliseconds. The default of 15000 is one 15 s FT8 period.
/// </summary>
public int SlotMs { get; set; } = 15000;

public string Mode { get; set; } = "FT8";

public Ft8CallPick CallPick { get; set; }
}

public sealed class Ft8TxPlan
{
    public bool ArmTx { get; init; }

    public bool HaltTx { get; init; }

    public bool TransmitThisSlot { get; init; }

    public string Message { get; init; } = "";

    public int TxIndex { get; init; }


    public int AudioHz { get; init; }


    public bool QsyWaterfall { get; init; }

    public string Reason { get; init; } = "";

    public int AssignedHz { get; init; }
}
