/*
 * Access mode of a work resource; an unset value is Read.
 */
namespace SydeTor.Agent.Business;

public enum OperatorWorkResourceAccess
{
    Read,
    Write,
}
