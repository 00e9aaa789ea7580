/*
 * Defines a connection factory that exposes the database path and creates connections, together
 * with the statuses a migration can end in.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Persistence;

public interface IDbConnectionFactory
{
    string DatabasePath { get; }

    IDbConnection Create();
}

public enum MigrationStatus
{
    Skipped,
    Migrated,
    Failed,
    Deferred,
    Ignored,
    None,
    Obsolete,
    Recovery
}
