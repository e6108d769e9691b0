// Stand-in for Raven.Client.Documents.Indexes: an index is queried as the collection of the documents it maps.
namespace Raven.Client.Documents.Indexes
{
    public abstract class AbstractIndexCreationTask<TDocument>
    {
    }
}
