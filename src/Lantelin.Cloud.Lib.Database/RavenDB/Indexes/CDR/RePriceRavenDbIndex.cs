using Lantelin.Cloud.Lib.Database.Model.CDR;
using Raven.Client.Documents.Indexes;

namespace Lantelin.Cloud.Lib.Database.RavenDB.Indexes.CDR;

// The call records to price.
public class RePriceRavenDbIndex : AbstractIndexCreationTask<UserCallRecord>
{
}
