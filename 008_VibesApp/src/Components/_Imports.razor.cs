/*
 * Declares global using directives, so every file in the project can use these System, ASP.NET
 * Core component, layout and model namespaces without its own using lines.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Json;
global using System.Threading;
global using System.Threading.Tasks;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Routing;
global using Microsoft.AspNetCore.Components.Web;
global using Vibes.App.Components.Layout;
global using SydeTor.Vibes.Models;

namespace Vibes.App.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
