using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Procedures;
