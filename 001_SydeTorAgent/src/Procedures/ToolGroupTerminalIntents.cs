using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Culture;

namespace SydeTor.Agent.Procedures;
