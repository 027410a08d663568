/*
 * Receives trace notes as free-form kind and detail strings.
 */
namespace HamCommandCenter.Core;

public interface IFt8QsoTrace
{
    void Note(string kind, string detail);
}
