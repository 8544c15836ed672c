/*
 * Names the write kinds a governed mutation may request: create, update or upsert.
 */
using System.Security.Cryptography;

namespace SydeTor.Agent.GovernedMutations;

public enum GovernedMutationOperation { Create, Update, Upsert }
