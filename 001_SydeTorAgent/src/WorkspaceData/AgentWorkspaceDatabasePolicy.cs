/*
 * Static rules that check a workspace-database caller's identity context and grants, plus
 * database, table, field and row names, table schemas, read requests and row payloads. Each check
 * throws a validation or access exception at the first broken rule instead of returning an error.
 * ValidateDatabaseCreate and Authorize call ValidateContext first, so every identity and grant is
 * re-checked before any permission decision. ValidateSchema, ValidateRead and ValidateRow share
 * the private ValidateValue type check. OperationFingerprint and CanonicalFields turn inputs into
 * stable strings, and the class keeps no state between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.WorkspaceData;

/// <summary>Testable authorization, schema, operation, and normalization rules for workspace records.</summary>
public static class AgentWorkspaceDatabasePolicy
{
    /// <summary>
    /// Bounds both the field list of a schema and the number of keys in a row payload.
    /// </summary>
    public const int MaximumFieldCount = 32;
    /// <summary>
    /// ValidateSlug applies this one limit to database, table and field names alike.
    /// </summary>
    public const int MaximumDatabaseSlugLength = 63;
    /// <summary>
    /// Also caps tenant, profile and agent identity strings in ValidateIdentity.
    /// </summary>
    public const int MaximumRowIdLength = 128;
    public const int MaximumReadLimit = 100;
    /// <summary>
    /// 65,536 characters, compared with the summed key lengths and raw JSON value lengths of a row,
    /// not with a serialized document.
    /// </summary>
    public const int MaximumRowJsonLength = 64 * 1024;

    public static void ValidateContext(AgentWorkspaceDatabaseAccessContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ValidateIdentity(context.TenantId, nameof(context.TenantId));
        ValidateIdentity(context.ProfileId, nameof(context.ProfileId));
        ValidateIdentity(context.AgentId, nameof(context.AgentId));
        // A null list is rejected, but an empty list passes, and then the agent can reach only
        // databases it owns.
        if (context.Memberships is null) throw new AgentWorkspaceDatabaseValidationException("Workspace memberships are required.");
        foreach (var grant in context.Memberships)
        {
            ValidateIdentity(grant.TenantId, nameof(grant.TenantId));
            ValidateIdentity(grant.ProfileId, nameof(grant.ProfileId));
            ValidateIdentity(grant.OwnerAgentId, nameof(grant.OwnerAgentId));
            ValidateSlug(grant.DatabaseSlug, "database");
            ValidateIdentity(grant.MemberAgentId, nameof(grant.MemberAgentId));
            // Tenant and profile must match exactly, case included, while agent ids elsewhere are
            // compared ignoring case.
            if (!string.Equals(grant.TenantId, context.TenantId, StringComparison.Ordinal) || !string.Equals(grant.ProfileId, context.ProfileId, StringComparison.Ordinal))
                throw new AgentWorkspaceDatabaseAccessException("Workspace membership grant belongs to a different tenant or profile.");
            // A grant from an owner to itself is rejected, and so is write without read, so
            // CanWrite always implies CanRead for a grant that passes.
            if (string.Equals(grant.OwnerAgentId, grant.MemberAgentId, StringComparison.OrdinalIgnoreCase) || (!grant.CanRead && grant.CanWrite))
                throw new AgentWorkspaceDatabaseValidationException("Workspace membership grant is invalid.");
        }
        // Grants are duplicates when all five key parts match ignoring case, so members "Agent-A"
        // and "agent-a" on the same database count as one grant given twice.
        if (context.Memberships.GroupBy(x => (x.TenantId, x.ProfileId, x.OwnerAgentId, x.DatabaseSlug, x.MemberAgentId), StringTupleComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new AgentWorkspaceDatabaseValidationException("Workspace memberships contain duplicate grants.");
    }

    /// <summary>
    /// The first character must be a-z and the last must not be a hyphen, with only a-z, 0-9 and
    /// hyphens in between. For example "notes-v2" passes, "2notes" fails on the first character,
    /// "notes-" fails on the last, and "Notes" fails on case.
    /// </summary>
    public static void ValidateSlug(string? slug, string kind)
    {
        if (string.IsNullOrWhiteSpace(slug) || slug.Length > MaximumDatabaseSlugLength ||
            !((slug[0] is >= 'a' and <= 'z') && slug.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') && slug[^1] != '-'))
            throw new AgentWorkspaceDatabaseValidationException($"{kind} name must be a lower-case slug using letters, digits, and interior hyphens only.");
    }

    public static void ValidateOperationId(Guid operationId)
    {
        // Any non-empty Guid passes; only the all-zero value is refused.
        if (operationId == Guid.Empty) throw new AgentWorkspaceDatabaseValidationException("A stable non-empty operation id is required.");
    }

    public static void ValidateDatabaseCreate(AgentWorkspaceDatabaseAccessContext context, string databaseSlug, AgentWorkspaceDatabaseVisibility visibility, Guid operationId)
    {
        ValidateContext(context);
        ValidateSlug(databaseSlug, "Database");
        ValidateOperationId(operationId);
        // Enum.IsDefined rejects integers cast to the enum that are not declared members.
        if (!Enum.IsDefined(visibility)) throw new AgentWorkspaceDatabaseValidationException("Database visibility is invalid.");
        // Private creation needs no grant. Shared creation needs a CanCreateShared and CanRead
        // grant in which the caller is the owner, the slug matches, and the member is a different
        // agent.
        if (visibility == AgentWorkspaceDatabaseVisibility.Shared && !context.Memberships.Any(grant => grant.CanCreateShared && grant.CanRead && string.Equals(grant.TenantId, context.TenantId, StringComparison.Ordinal) && string.Equals(grant.ProfileId, context.ProfileId, StringComparison.Ordinal) && string.Equals(grant.OwnerAgentId, context.AgentId, StringComparison.OrdinalIgnoreCase) && string.Equals(grant.DatabaseSlug, databaseSlug, StringComparison.OrdinalIgnoreCase) && !string.Equals(grant.MemberAgentId, context.AgentId, StringComparison.OrdinalIgnoreCase)))
            throw new AgentWorkspaceDatabaseAccessException("Shared database creation requires a host-supplied membership grant for this database name.");
    }

    /// <summary>
    /// Returns Private when the caller owns the database and Shared when access comes through a
    /// grant; it throws instead of returning false.
    /// </summary>
    public static AgentWorkspaceDatabaseVisibility Authorize(AgentWorkspaceDatabaseAccessContext context, AgentWorkspaceDatabaseHandle database, bool write)
    {
        ValidateContext(context);
        ArgumentNullException.ThrowIfNull(database);
        ValidateIdentity(database.OwnerAgentId, nameof(database.OwnerAgentId));
        ValidateSlug(database.DatabaseSlug, "Database");
        // Owners pass before any grant lookup, so the write flag never limits an owner.
        if (string.Equals(context.AgentId, database.OwnerAgentId, StringComparison.OrdinalIgnoreCase)) return AgentWorkspaceDatabaseVisibility.Private;
        // Because ValidateContext already rejected grants that are equal ignoring case, at most
        // one grant can match here.
        var grant = context.Memberships.FirstOrDefault(grant =>
            string.Equals(grant.TenantId, context.TenantId, StringComparison.Ordinal) &&
            string.Equals(grant.ProfileId, context.ProfileId, StringComparison.Ordinal) &&
            string.Equals(grant.OwnerAgentId, database.OwnerAgentId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(grant.DatabaseSlug, database.DatabaseSlug, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(grant.MemberAgentId, context.AgentId, StringComparison.OrdinalIgnoreCase));
        // Reads need CanRead; writes need CanWrite as well.
        if (grant is null || !grant.CanRead || (write && !grant.CanWrite)) throw new AgentWorkspaceDatabaseAccessException("The current agent has no grant for this workspace database operation.");
        return AgentWorkspaceDatabaseVisibility.Shared;
    }

    public static void ValidateSchema(AgentWorkspaceTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ValidateSlug(schema.TableSlug, "Table");
        // Between 1 and 32 fields; a null or empty list fails this same check.
        if (schema.Fields is null || schema.Fields.Count is < 1 or > MaximumFieldCount) throw new AgentWorkspaceDatabaseValidationException($"A table must define between 1 and {MaximumFieldCount} fields.");
        foreach (var field in schema.Fields)
        {
            if (field is null) throw new AgentWorkspaceDatabaseValidationException("Table fields cannot be null.");
            ValidateSlug(field.Name, "Field");
            if (!Enum.IsDefined(field.Type)) throw new AgentWorkspaceDatabaseValidationException($"Field '{field.Name}' has an unsupported type.");
        }
        // Names must be unique ignoring case, the same comparison ValidateRow and ValidateRead use
        // when they look fields up.
        if (schema.Fields.GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new AgentWorkspaceDatabaseValidationException("Table field names must be unique, ignoring case.");
    }

    public static void ValidateRead(int limit, AgentWorkspaceRowFilter? filter, AgentWorkspaceTableSchema schema)
    {
        // The limit must be in 1..100; the filter is checked only when one is given.
        if (limit is < 1 or > MaximumReadLimit) throw new AgentWorkspaceDatabaseValidationException($"Read limit must be between 1 and {MaximumReadLimit}.");
        if (filter is null) return;
        if (!Enum.IsDefined(filter.Operator)) throw new AgentWorkspaceDatabaseValidationException("Filter operator is unsupported.");
        // The filter names its field ignoring case.
        var field = schema.Fields.FirstOrDefault(value => string.Equals(value.Name, filter.FieldName, StringComparison.OrdinalIgnoreCase));
        if (field is null) throw new AgentWorkspaceDatabaseValidationException("Filter field is not in the table schema.");
        // Contains is meaningful only for strings, so it is limited to Text fields.
        if (filter.Operator == AgentWorkspaceFilterOperator.Contains && field.Type != AgentWorkspaceFieldType.Text)
            throw new AgentWorkspaceDatabaseValidationException("Contains filters are available only for text fields.");
        // The filter value passes the same type check as a stored value, so an Integer field
        // accepts 5 but rejects "5".
        ValidateValue(field, filter.Value);
    }

    public static void ValidateRow(AgentWorkspaceTableSchema schema, IReadOnlyDictionary<string, JsonElement> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // This cheap count check runs before any per-field work.
        if (fields.Count > MaximumFieldCount) throw new AgentWorkspaceDatabaseValidationException("Row payload exceeds the bounded workspace data limit.");
        // Key case is ignored here, so keys that differ only in case, such as "Title" and "title",
        // are treated as duplicates.
        if (fields.Keys.Any(string.IsNullOrWhiteSpace)) throw new AgentWorkspaceDatabaseValidationException("Row field names cannot be empty.");
        if (fields.Keys.GroupBy(name => name, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new AgentWorkspaceDatabaseValidationException("Row contains duplicate field names.");
        foreach (var field in fields)
        {
            // A key with no schema field rejects the whole row, so unknown keys are never stored.
            var value = schema.Fields.FirstOrDefault(candidate => string.Equals(candidate.Name, field.Key, StringComparison.OrdinalIgnoreCase))
                ?? throw new AgentWorkspaceDatabaseValidationException($"Row field '{field.Key}' is not in the table schema.");
            ValidateValue(value, field.Value);
        }
        // Required fields must be present; optional fields may be left out.
        foreach (var required in schema.Fields.Where(field => field.Required))
            if (!fields.Keys.Contains(required.Name, StringComparer.OrdinalIgnoreCase)) throw new AgentWorkspaceDatabaseValidationException($"Required row field '{required.Name}' is missing.");
        // Each pair adds its key length plus its raw JSON text length, so "title" with value "hi"
        // adds 5 + 4 = 9, the quotes included.
        if (fields.Sum(pair => pair.Key.Length + pair.Value.GetRawText().Length) > MaximumRowJsonLength)
            throw new AgentWorkspaceDatabaseValidationException("Row payload exceeds the bounded workspace data limit.");
    }

    public static void ValidateRowId(string? rowId)
    {
        // Accepts up to 128 characters with no control characters and no '/' or '\\'.
        if (string.IsNullOrWhiteSpace(rowId) || rowId.Length > MaximumRowIdLength || rowId.Any(character => char.IsControl(character) || character is '/' or '\\'))
            throw new AgentWorkspaceDatabaseValidationException("Row id must be a non-empty local identifier, not a path.");
    }

    /// <summary>
    /// Joins the parts with '\n', writes null parts as "&lt;null&gt;", then hashes the UTF-8 bytes
    /// with SHA-256 into 64 lower-case hex characters.
    /// </summary>
    public static string OperationFingerprint(params string?[] parts)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', parts.Select(part => part ?? "<null>"))))).ToLowerInvariant();

    /// <summary>
    /// Sorts keys ignoring case, lower-cases and JSON-escapes each key, and keeps values as raw
    /// text. For example Title "x" and age 3 become {"age":3,"title":"x"} whatever order the keys
    /// arrived in.
    /// </summary>
    public static string CanonicalFields(IReadOnlyDictionary<string, JsonElement> fields)
        => "{" + string.Join(",", fields.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => JsonSerializer.Serialize(pair.Key.ToLowerInvariant()) + ":" + pair.Value.GetRawText())) + "}";

    private static void ValidateValue(AgentWorkspaceFieldDefinition field, JsonElement value)
    {
        // Any type not listed below falls to the default arm and is rejected.
        var valid = field.Type switch
        {
            AgentWorkspaceFieldType.Text => value.ValueKind == JsonValueKind.String,
            AgentWorkspaceFieldType.Integer => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            AgentWorkspaceFieldType.Decimal => value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out _),
            AgentWorkspaceFieldType.Boolean => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            AgentWorkspaceFieldType.DateTime => value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _),
            _ => false,
        };
        if (!valid) throw new AgentWorkspaceDatabaseValidationException($"Value for field '{field.Name}' does not match its declared type {field.Type}.");
    }

    private static void ValidateIdentity(string? value, string fieldName)
    {
        // Shared identity rule: not blank, at most 128 characters, and no control characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumRowIdLength || value.Any(char.IsControl)) throw new AgentWorkspaceDatabaseValidationException($"{fieldName} is missing or invalid.");
    }

    /// <summary>
    /// Equality comparer for the five-part key that ValidateContext groups on. Its hash combines
    /// case-insensitive hashes of each part, which keeps it consistent with Equals.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string, string, string, string, string)>
    {
        public static readonly StringTupleComparer OrdinalIgnoreCase = new();
        public bool Equals((string, string, string, string, string) x, (string, string, string, string, string) y) => string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Item3, y.Item3, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Item4, y.Item4, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Item5, y.Item5, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string, string, string, string, string) value) => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item2),
            StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item3), StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item4), StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item5));
    }
}
