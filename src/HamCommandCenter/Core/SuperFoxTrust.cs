/*
 * Lists four trust states for SuperFox results.
 */
namespace HamCommandCenter.Core;

public enum SuperFoxTrust
{
    /// <summary>
    /// First member is zero, so it is the default value.
    /// </summary>
    Unknown,
    Verified,
    Failed,
    NoKey
}
