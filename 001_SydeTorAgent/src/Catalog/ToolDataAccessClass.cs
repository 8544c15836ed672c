/*
 * Classifies what external data a tool reaches, from none upward.
 */
namespace SydeTor.Agent.Catalog;

public enum ToolDataAccessClass
{
    None = 0,
    Communication = 1,
    VerifiedNonCommunicationExternal = 2,
    UnclassifiedExternal = 3,
}
