/*
 * Exposes the application's help topics as one read-only list.
 */
using System.Collections.Generic;

namespace SydeTor.Agent.Runtime;

public interface IApplicationHelpCatalog
{
    IReadOnlyList<ApplicationHelpTopic> Topics { get; }
}
