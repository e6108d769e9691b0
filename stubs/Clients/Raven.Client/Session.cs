// Stand-in for Raven.Client.Documents.Session: a unit of work over the document table; queries run in memory on the loaded collection; streamed documents are not tracked, so SaveChanges writes only what was stored.
using System.Linq.Expressions;
using Raven.Client.Documents.Indexes;
using Raven.Client.Documents.Linq;
using Raven.Client.Documents.Operations;

namespace Raven.Client.Documents.Session
{
    public class DocumentSession(DocumentStore store) : IDisposable
    {
        readonly Dictionary<object, (string Id, Dictionary<string, object> Metadata)> _stored = new(ReferenceEqualityComparer.Instance);
        readonly List<object> _unsaved = new();
        readonly List<(string Id, string[] Path, object Value)> _patches = new();

        public DocumentSession Advanced => this;

        public IRavenQueryable<T> Query<T>() => new RavenQueryable<T>(DocumentTable.Load<T>(store.ConnectionString).AsQueryable(), new());

        public IRavenQueryable<T> Query<T>(AbstractIndexCreationTask<T> index) => Query<T>();

        /// <summary>
        /// Unlike RavenDB, the loaded document is not tracked. Changes to it are written by
        /// SaveChanges only if it is passed to Store, and GetDocumentId or GetMetadataFor on it
        /// throw KeyNotFoundException.
        /// </summary>
        public T Load<T>(string id) => DocumentTable.Load<T>(store.ConnectionString, id);

        public IEnumerator<StreamResult<T>> Stream<T>(IQueryable<T> query, out StreamQueryStatistics streamQueryStats)
        {
            var documents = query.ToList();
            streamQueryStats = new StreamQueryStatistics { TotalResults = documents.Count };
            return Results(documents);
        }

        public IEnumerator<StreamResult<T>> Stream<T>(IQueryable<T> query)
        {
            var documents = query.ToList();
            (query as RavenQueryable<T>)?.Statistics.ForEach(s => s.TotalResults = documents.Count);
            return Results(documents);
        }

        static IEnumerator<StreamResult<T>> Results<T>(List<T> documents) => documents.Select(d => new StreamResult<T> { Document = d }).GetEnumerator();

        public void Store(object entity)
        {
            var idProperty = entity.GetType().GetProperty("Id");
            var id = idProperty?.GetValue(entity) as string;
            if (string.IsNullOrEmpty(id))
            {
                id = DocumentTable.NewId(store.ConnectionString, entity.GetType());
                idProperty?.SetValue(entity, id);
            }
            _stored[entity] = (id, new());
            _unsaved.Add(entity);
        }

        public string GetDocumentId(object entity) => _stored[entity].Id;

        public IDictionary<string, object> GetMetadataFor(object entity) => _stored[entity].Metadata;

        public void Patch<T, TValue>(string id, Expression<Func<T, TValue>> path, TValue value)
        {
            var names = new List<string>();
            for (var member = path.Body as MemberExpression; member != null; member = member.Expression as MemberExpression)
                names.Insert(0, member.Member.Name);
            _patches.Add((id, names.ToArray(), value));
        }

        public void SaveChanges()
        {
            // Only entities given to Store, and the queued patches, are written. A metadata entry
            // @expires, cast to DateTime, is saved with its document.
            DocumentTable.Save(store.ConnectionString, _unsaved.Distinct(ReferenceEqualityComparer.Instance).Select(e => (_stored[e].Id, e,
                _stored[e].Metadata.TryGetValue("@expires", out var expires) ? (DateTime?)expires : null)), _patches);
            _unsaved.Clear();
            _patches.Clear();
        }

        public void Dispose() { }
    }

    public class StreamQueryStatistics
    {
        public int TotalResults { get; set; }
    }

    public class QueryStatistics
    {
        public int TotalResults { get; set; }
    }

    public class StreamResult<T>
    {
        public T Document { get; set; }
    }

    public static class QueryExtensions
    {
        // Filled in when the query is streamed.
        public static IRavenQueryable<T> Statistics<T>(this IRavenQueryable<T> source, out QueryStatistics stats)
        {
            ((RavenQueryable<T>)source).Statistics.Add(stats = new QueryStatistics());
            return source;
        }

        public static IRavenQueryable<T> Where<T>(this IRavenQueryable<T> source, Expression<Func<T, bool>> predicate, bool exact) => LinqExtensions.Where(source, predicate);

        // Related documents are read by id with Load, so an include changes nothing here.
        public static IRavenQueryable<T> Include<T>(this IQueryable<T> source, Expression<Func<T, object>> path) => (IRavenQueryable<T>)source;
    }
}
