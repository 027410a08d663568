/*
 * Contract for a digital mode: parse its spec, configure the decoder, synthesize transmit audio.
 */
namespace HamCommandCenter.Core;

public interface IDigiMode
{
    string Family { get; }
    DigiModeSpec Parse(string text);
    void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec);
    short[] Synthesize(string message, int audioHz, DigiModeSpec spec);
}
