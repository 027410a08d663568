/*
 * Clock abstraction giving the current UTC time and a cancellable delay.
 */
namespace HamCommandCenter.Core;

public interface IFt8Clock
{
    DateTimeOffset UtcNow { get; }
    Task Delay(TimeSpan delay, CancellationToken ct);
}
