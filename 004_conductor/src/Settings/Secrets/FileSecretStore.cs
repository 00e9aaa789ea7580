/*
 * Keeps all secrets in one protected JSON file. Read decrypts and parses it and reports it as
 * missing, readable or unreadable. Load turns an unreadable file into a configuration error.
 * Update holds the lock while it reads, applies the caller's change and writes the result back.
 * Write serializes through private DTOs that copy every dictionary with case-insensitive keys,
 * protects the bytes, saves them through AtomicFile and wipes the plaintext buffer afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>
/// `secrets.dat` (v1) — one protected payload holding every secret value.
/// Every read-modify-write is whole-document under one critical section, so a
/// PAT parents rewrite can never drop or resurrect a sibling secret.
/// Plaintext is confined to the protecting callback and the in-memory DTO.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    public const string FileName = "secrets.dat";

    private readonly ISecretProtector protector;
    /// <summary>
    /// Only Update takes this per-instance lock; Read and Load run without it.
    /// </summary>
    private readonly Lock gate = new();

    public FileSecretStore(string path, ISecretProtector protector)
    {
        this.protector = protector;
        Path = path;
    }

    public string Path { get; }

    public SecretStoreReading Read()
    {
        // A missing file is a normal state, not an error: it yields an empty document and no
        // reason.
        if (!File.Exists(Path))
        {
            return new SecretStoreReading(SecretStoreState.Missing, SecretDocument.Empty, null);
        }

        try
        {
            var json = protector.Unprotect(File.ReadAllBytes(Path));
            var dto = JsonSerializer.Deserialize<Dto>(json, Json);
            // A payload that is the JSON literal null deserializes to a null Dto, which is treated
            // as an empty, readable document.
            var document = dto?.ToDocument() ?? SecretDocument.Empty;
            return new SecretStoreReading(SecretStoreState.Readable, document, null);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Only decryption and parse failures become Unreadable; any other exception, such as
            // an I/O error, propagates. The flag picks a matching reason text and code.
            var crypto = ex is CryptographicException;
            return new SecretStoreReading(
                SecretStoreState.Unreadable,
                SecretDocument.Empty,
                PriroTec.Conductor.Messages.ConductorMessages.Text(
                    crypto ? "settings.secret.store.reason#crypto" : "settings.secret.store.reason#json")) { ReasonCode = crypto ? "secret.store.reason.crypto" : "secret.store.reason.json" };
        }
    }

    /// <summary>Load for an explicit operator action — a bad store is an error.</summary>
    public SecretDocument Load()
    {
        var reading = Read();
        // A missing store is not an error here and returns the empty document.
        if (reading.State == SecretStoreState.Unreadable)
        {
            throw new Errors.ConductorException(
                "secret.store.unreadable",
                Errors.ConductorErrorKind.Config,
                PriroTec.Conductor.Messages.ConductorMessages.Text("settings.secret.store.unreadable", ("path", Path), ("reason", reading.Reason)),
                null)
                { Extensions = Errors.ErrorParams.Of(("path", Path), ("reason", reading.Reason)) };
        }

        return reading.Document;
    }

    public void Update(Func<SecretDocument, SecretDocument> change)
    {
        using (gate.EnterScope())
        {
            // Reading inside the lock gives the change the latest file, so concurrent updates
            // through this instance apply one after another instead of overwriting each other.
            var reading = Read();
            if (reading.State == SecretStoreState.Unreadable)
            {
                // The unreadable file is renamed with a yyyyMMddHHmmss UTC suffix, and the change
                // then starts from the empty document, so the old bytes stay on disk rather than
                // being overwritten.
                File.Move(Path, $"{Path}.unreadable-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
            }

            Write(change(reading.Document));
        }
    }

    private void Write(SecretDocument document)
    {
        // This buffer holds plaintext JSON; the finally block zeroes it even if protecting or
        // writing throws.
        var payload = JsonSerializer.SerializeToUtf8Bytes(Dto.From(document), Json);
        try
        {
            var protectedBytes = protector.Protect(payload);
            Persistence.AtomicFile.Write(Path, stream => stream.Write(protectedBytes, 0, protectedBytes.Length));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class Dto
    {
        public int Version { get; set; } = 1;

        public Dictionary<string, string>? Values { get; set; }

        public PatParentsDto? PatParents { get; set; }

        public SecretDocument ToDocument()
        {
            // Values are copied into a case-insensitive dictionary, and absent Values become an
            // empty map.
            return new SecretDocument(
                Values is null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase),
                PatParents?.ToRecord());
        }

        public static Dto From(SecretDocument document)
        {
            var dto = new Dto
            {
                Values = new Dictionary<string, string>(document.Values, StringComparer.OrdinalIgnoreCase)
            };
            if (document.PatParents is { } parents)
            {
                dto.PatParents = PatParentsDto.From(parents);
            }

            return dto;
        }
    }

    private sealed class PatParentsDto
    {
        public int? PrepareLeaseLifetimeSeconds { get; set; }

        public Dictionary<string, Dictionary<string, string>>? Projects { get; set; }

        public Dictionary<string, string>? Roles { get; set; }

        public SecretPatParents ToRecord()
        {
            var projects = SecretPatParents.Dictionary();
            if (Projects is not null)
            {
                foreach (var (key, value) in Projects)
                {
                    // Each inner map is rebuilt with case-insensitive keys.
                    projects[key] = new Dictionary<string, string>(value, StringComparer.OrdinalIgnoreCase);
                }
            }

            return new SecretPatParents(PrepareLeaseLifetimeSeconds, projects)
            {
                Roles = Roles is null ? SecretPatParents.RoleDictionary() : new Dictionary<string, string>(Roles, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Every level is copied into new dictionaries, so the DTO does not share maps with the
        /// record.
        /// </summary>
        public static PatParentsDto From(SecretPatParents p)
        {
            return new PatParentsDto
            {
                PrepareLeaseLifetimeSeconds = p.PrepareLeaseLifetimeSeconds,
                Projects = p.Projects.ToDictionary(kv => kv.Key, kv => new Dictionary<string, string>(kv.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
                Roles = new Dictionary<string, string>(p.Roles, StringComparer.OrdinalIgnoreCase)
            };
        }
    }
}
