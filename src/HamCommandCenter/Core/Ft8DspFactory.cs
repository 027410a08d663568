namespace HamCommandCenter.Core;

/// <summary>
/// Создаёт встроенный декодер hcc_ft8.dll с частотой дискретизации 12 kHz.
/// Параметр jt9Path сохранён в сигнатуре и игнорируется.
/// </summary>
public static class Ft8DspFactory
{
    /// <summary>
    /// The arguments are ignored; every call returns a decoder with the default decode budget.
    /// </summary>
    public static IFt8Dsp Create(string myCall, string myGrid, bool contest = false, string? jt9Path = null)
        => new HccFt8Dsp(HccFt8Dsp.DefaultBudgetMs);
}
