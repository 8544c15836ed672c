namespace SydeTor.Agent.Business;

/// <summary>How a resource rule projects its target: from a SHA-256 identity template, or as a source born fresh by the work.</summary>
public enum OperatorWorkResourceProjectionKind
{
    Sha256Template,
    FreshOriginalSourceBirth,
}
