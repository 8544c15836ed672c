/*
 * Enumerates four side-effect categories a service can have, from read-only to destructive.
 */
namespace SydeTor.Services;

public enum ServiceSideEffect
{
    ReadOnly,
    WritesLocal,
    ExternalSend,
    Destructive
}
