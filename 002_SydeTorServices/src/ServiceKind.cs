/*
 * Enumerates five service kinds: Http, Llm, CSharp, Mcp and Builtin.
 */
namespace SydeTor.Services;

public enum ServiceKind
{
    Http,
    Llm,
    CSharp,
    Mcp,
    Builtin
}
