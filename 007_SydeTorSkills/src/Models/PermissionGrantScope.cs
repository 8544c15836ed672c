/*
 * Three grant scopes; Once is zero, so it is the default value.
 */
namespace SydeTor.Skills.Models;

public enum PermissionGrantScope
{
    Once,
    Conversation,
    Always
}
