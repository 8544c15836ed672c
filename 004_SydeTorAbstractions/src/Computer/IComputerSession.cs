namespace SydeTor.Abstractions.Computer;

/// <summary>
/// A live computer-use session (a browser or desktop the computer tools act on). Tool catalogs
/// hold the current session so tools that need a screen can find it.
/// </summary>
public interface IComputerSession
{
}
