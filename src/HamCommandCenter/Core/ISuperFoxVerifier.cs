/*
 * Checks a SuperFox signature frame and returns the verification result.
 */
namespace HamCommandCenter.Core;

public interface ISuperFoxVerifier
{
    SuperFoxVerifyResult Verify(SuperFoxSignature frame);
}
