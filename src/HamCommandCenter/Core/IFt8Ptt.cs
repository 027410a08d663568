/*
 * Keys the transmitter on with true and off with false.
 */
namespace HamCommandCenter.Core;

public interface IFt8Ptt
{
    void Set(bool transmit);
}
