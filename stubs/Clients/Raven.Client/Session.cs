// Stand-in for Raven.Client.Documents.Session: a unit of work over the document table; queries run in memory on the loaded collection.
using System.Linq.Expressions;
using Raven.Client.Documents.Linq;
using Raven.Client.Documents.Operations;

namespace Raven.Client.Documents.Session
{
    public class DocumentSession(DocumentStore store) : IDisposable
    {
        readonly Dictionary<object, (string Id, Dictionary<string, object> Metadata)> _stored = new(ReferenceEqualityComparer.Instance);
        readonly List<(string Id, string[] Path, object Value)> _patches = new();

        public DocumentSession Advanced => this;

        public IRavenQueryable<T> Query<T>() => new RavenQueryable<T>(DocumentTable.Load<T>(store.ConnectionString).AsQueryable());

        public IEnumerator<StreamResult<T>> Stream<T>(IQueryable<T> query, out StreamQueryStatistics streamQueryStats)
        {
            var documents = query.ToList();
            streamQueryStats = new StreamQueryStatistics { TotalResults = documents.Count };
            return documents.Select(d => new StreamResult<T> { Document = d }).GetEnumerator();
        }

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
            DocumentTable.Save(store.ConnectionString,
                _stored.Select(s => (s.Value.Id, s.Key, s.Value.Metadata.TryGetValue("@expires", out var expires) ? (DateTime?)expires : null)), _patches);
            _patches.Clear();
        }

        public void Dispose() { }
    }

    public class StreamQueryStatistics
    {
        public int TotalResults { get; set; }
    }

    public class StreamResult<T>
    {
        public T Document { get; set; }
    }
}
