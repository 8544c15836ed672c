/*
 * A synchronous yes-or-no check on whether a single term is suppressed.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextTermSuppressionPolicy
{
    bool IsSuppressedTerm(string term);
}
