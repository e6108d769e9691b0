/*
 * A process-wide RavenDB document store with helpers that each open a session, do one operation
 * and dispose of the session. Initialize must run first, because every helper reads Store.
 */
using System.Linq.Expressions;
using Raven.Client.Documents;
using Raven.Client.Documents.Session;

namespace Lantelin.Cloud.Lib.Database.RavenDb;

public static class RavenService
{
    public static DocumentStore Store { get; private set; }

    public static void Initialize(string connectionString) => Store = new DocumentStore { ConnectionString = connectionString }.Initialize();

    /// <summary>
    /// The caller owns the returned session and must dispose of it.
    /// </summary>
    public static DocumentSession OpenSession() => Store.OpenSession();

    public static string StoreEntity<T>(T entity, DateTime? expires = null)
    {
        using var session = OpenSession();
        session.Store(entity);
        // The @expires metadata is written in UTC; RavenDB's expiration feature uses it to delete
        // the document later.
        if (expires != null)
            session.Advanced.GetMetadataFor(entity)["@expires"] = expires.Value.ToUniversalTime();
        session.SaveChanges();
        // The id is read after SaveChanges, so it includes any id the store assigned.
        return session.Advanced.GetDocumentId(entity);
    }

    /// <summary>
    /// Runs the synchronous StoreEntity on a thread-pool thread; no expiry can be passed this way.
    /// </summary>
    public static Task<string> StoreEntityAsync<T>(T entity) => Task.Run(() => StoreEntity(entity));

    /// <summary>
    /// Same as StoreEntity: storing with an existing id overwrites that document.
    /// </summary>
    public static void Upsert<T>(T entity) => StoreEntity(entity);

    public static void Patch<T, TValue>(string id, Expression<Func<T, TValue>> path, TValue value)
    {
        using var session = OpenSession();
        // Changes one field on the server without loading the document.
        session.Advanced.Patch(id, path, value);
        session.SaveChanges();
    }

    public static List<T> GetAll<T>()
    {
        using var session = OpenSession();
        return session.Query<T>().ToList();
    }

    public static List<T> GetAll<T>(Expression<Func<T, bool>> predicate)
    {
        using var session = OpenSession();
        return session.Query<T>().Where(predicate).ToList();
    }

    public static T Get<T>(Expression<Func<T, bool>> predicate)
    {
        using var session = OpenSession();
        // Returns default(T) when nothing matches.
        return session.Query<T>().FirstOrDefault(predicate);
    }
}
