/*
 * Reads a JSON file at a given path into a SecretPatParents record through a private DTO, and
 * hands that record to SecretPatParentsSource.ToConfig to build the lookup config. A missing or
 * whitespace-only file counts as having no configuration, while file and JSON exceptions reach the
 * caller. The DTO rejects a non-empty legacy role map and normalizes the per-project role map
 * before the record is built.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>Dosya-tabanli kaynak (pat-parents.json). IO/JSON istisnalari yutulmaz.</summary>
public sealed class PatParentsFile : IPatParentsSource
{
    /// <summary>
    /// Web defaults bind camelCase JSON names to the DTO properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public PatParentsFile(string path) => Path = path;

    public string Path { get; }

    public bool Exists => File.Exists(Path);

    /// <summary>Dosya yoksa veya bossa <see cref="PatParentsConfig.Empty"/>; aksi halde kaydin konfigurasyon projeksiyonu.</summary>
    public PatParentsConfig Load()
    {
        var record = ReadRecord();   // Normal config-projeksiyon yolu bos dosyayi hatali-config olarak siniflandirmaz.
        return record is null ? PatParentsConfig.Empty : SecretPatParentsSource.ToConfig(record);
    }

    /// <summary>Dosya yoksa veya bossa null; legacy 'roles' semasi reddedilir.</summary>
    public SecretPatParents? ReadRecord()
    {
        if (!File.Exists(Path))
        {
            return null;
        }
        var content = File.ReadAllText(Path);   // lint-allow: repo-root-independent
        // A whitespace-only file counts as absent, so Load returns PatParentsConfig.Empty instead
        // of a JSON parse error.
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }
        var dto = JsonSerializer.Deserialize<PatParentsDto>(content, Json);
        // A document that is the JSON literal null deserializes to null, which also yields null
        // here.
        return dto?.ToRecord(Path);
    }

    private sealed class PatParentsDto
    {
        public int? PrepareLeaseLifetimeSeconds { get; set; }
        public Dictionary<string, string>? Roles { get; set; }
        public Dictionary<string, Dictionary<string, string>>? Projects { get; set; }

        public SecretPatParents ToRecord(string sourcePath)
        {
            // Only a non-empty roles object is rejected; an empty or missing one passes and is
            // ignored.
            if (Roles is { Count: > 0 })
            {
                throw ConductorException.Rejected("prepare.config.invalid",
                    $"pat-parents.json legacy 'roles' semasi tasiyor ({sourcePath}). T#773 proje-ekseni: " +
                    "'projects': { \"<proje>\": { \"<rol>\": \"<parentPat>\" } } semasina gecirin. Rol-parent'ini sessizce tum " +
                    "projelere genellemek yasak — parent scope proje-bound olabilir.");
            }
            var projects = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (Projects is not null)
            {
                foreach (var (project, roles) in Projects)
                {
                    // Entries with a blank project name or a null role map are skipped, not
                    // rejected.
                    if (string.IsNullOrWhiteSpace(project) || roles is null)
                    {
                        continue;
                    }
                    var projectRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (role, parent) in roles)
                    {
                        // Blank parents are dropped and the rest are trimmed; role keys are kept
                        // as written but compared case-insensitively.
                        if (!string.IsNullOrWhiteSpace(parent))
                        {
                            projectRoles[role] = parent.Trim();
                        }
                    }
                    // A project left with no usable roles is omitted; trimmed names that collide
                    // case-insensitively keep the later entry.
                    if (projectRoles.Count > 0)
                    {
                        projects[project.Trim()] = projectRoles;
                    }
                }
            }
            return new SecretPatParents(PrepareLeaseLifetimeSeconds, projects);
        }
    }
}
