namespace HamCommandCenter.Core;

/// <summary>
/// The radio's audio as the slot engine sees it: receive samples at <see cref="SampleRate"/>
/// (12 or 48 kHz) and transmit samples at 12 kHz.
/// </summary>
public interface IFt8AudioIo
{
    int SampleRate { get; }

    /// <summary>A short description of the audio path for the status line.</summary>
    string Hint { get; }

    bool TryStart(out string error);
    void Stop();

    /// <summary>Receive samples into dest; may return 0 when nothing is ready yet.</summary>
    int Read(Span<short> dest, CancellationToken ct);

    void Write(ReadOnlySpan<short> pcm12k);

    /// <summary>Drops transmit audio already handed over but not yet played.</summary>
    void CancelTx();
}

/// <summary>The wall clock: real UTC and real waits.</summary>
public sealed class SystemFt8Clock : IFt8Clock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}

/// <summary>A PTT line that keys nothing, for receive-only use.</summary>
public sealed class NullFt8Ptt : IFt8Ptt
{
    public void Set(bool transmit) { }
}
