/*
 * Each capability is one bit, so sets can be combined with |; for example CompanyDiscovery |
 * EmailVerification is 1 + 32 = 33.
 */
using System;

namespace SydeTor.Agent.Prospecting;

[Flags]
public enum ProspectCapability
{
    None = 0,
    CompanyDiscovery = 1 << 0,
    CompanyEnrichment = 1 << 1,
    PersonDiscovery = 1 << 2,
    PersonEnrichment = 1 << 3,
    EmailDiscovery = 1 << 4,
    EmailVerification = 1 << 5,
    Technologies = 1 << 6,
    BuyingSignals = 1 << 7,
}
