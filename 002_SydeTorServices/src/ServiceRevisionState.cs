/*
 * The lifecycle states a service revision can be in.
 */
namespace SydeTor.Services;

public enum ServiceRevisionState
{
    Candidate,
    Active,
    Superseded,
    Rejected
}
