// Stand-in for Raven.Client.Documents: the document store, kept in one PostgreSQL table instead of a RavenDB server.
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Session;

namespace Raven.Client.Documents
{
    public class DocumentStore
    {
        public string ConnectionString { get; set; }

        public DocumentStore Initialize()
        {
            DocumentTable.Create(ConnectionString);
            return this;
        }

        public DocumentSession OpenSession() => new(this);
    }
}
