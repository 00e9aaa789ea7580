using System.Data;

namespace PriroTec.Conductor.Persistence;

/// <summary>
/// Repo tabani — her is kendi baglantisini acar; ayni fabrika icin acik bir ambiyans islem varsa
/// ic <c>InTransaction</c> cagrilari yeni baglanti acmadan ona katilir.
/// </summary>
public abstract class SqliteRepositoryBase
{
    protected SqliteRepositoryBase(IDbConnectionFactory factory)
    {
        Factory = factory;
    }

    protected IDbConnectionFactory Factory { get; }

    /// <summary>Fabrikadan yeni bir baglanti acar.</summary>
    protected IDbConnection Open() => Factory.Create();

    /// <summary>
    /// Akis boyu acik islem; ayni fabrikayla yapilan ic <c>InTransaction</c> cagrilari bu baglanti ve islemi paylasir.
    /// </summary>
    private static readonly AsyncLocal<AmbientTransaction?> Ambient = new();

    private sealed record AmbientTransaction(IDbConnectionFactory Factory, IDbConnection Connection, IDbTransaction Transaction);

    /// <summary>Isi bir islem icinde calistirir ve basariyla biterse commit eder; ayni fabrika icin ambiyans islem varsa ona katilir.</summary>
    protected T InTransaction<T>(Func<IDbConnection, IDbTransaction, T> work)
    {
        var ambient = Ambient.Value;
        if (ambient is not null && ReferenceEquals(ambient.Factory, Factory))
            return work(ambient.Connection, ambient.Transaction);

        var outer = Ambient.Value;
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        Ambient.Value = new AmbientTransaction(Factory, connection, tx);
        try
        {
            var result = work(connection, tx);
            tx.Commit();
            return result;
        }
        finally
        {
            Ambient.Value = outer;
        }
    }

    /// <summary>Sonucsuz is icin islem sarmalayicisi.</summary>
    protected void InTransaction(Action<IDbConnection, IDbTransaction> work) =>
        InTransaction((conn, tx) =>
        {
            work(conn, tx);
            return (object?)null;
        });

    /// <summary>Baglanti ve islem parametresi istemeyen isi ayni islem kapsaminda calistirir.</summary>
    protected T InTransaction<T>(Func<T> work) => InTransaction((_, _) => work());
}
