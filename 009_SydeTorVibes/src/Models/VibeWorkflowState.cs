using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models
{
    /// <summary>
    /// Defines a state in a finite-state machine workflow.
    /// </summary>
    public class VibeWorkflowState
    {
        /// <summary>Unique state Name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether this is the starting state.</summary>
        public bool IsInitial { get; set; }

        /// <summary>Whether this is an approval/finish state.</summary>
        public bool IsApproved { get; set; }

        /// <summary>List of valid target states from this state.</summary>
        public List<string> Next { get; set; } = new();
    }
}
