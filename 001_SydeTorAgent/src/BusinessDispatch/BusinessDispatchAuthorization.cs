/*
 * Carries the tenant, action and fingerprint that identify a completed dispatch.
 */
using System.Security.Cryptography;
using SydeTor.Agent.Business;

namespace SydeTor.Agent.BusinessDispatch;

public sealed record BusinessDispatchCompletionIdentity(int TenantId, Guid ActionId, string Fingerprint);
