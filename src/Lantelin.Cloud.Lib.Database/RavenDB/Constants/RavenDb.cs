/*
 * Exposes RavenService.Store and the call directions.
 */
using Lantelin.Cloud.Lib.Database.RavenDb;
using Raven.Client.Documents;

namespace Lantelin.Cloud.Lib.Database.RavenDB.Constants;

public static class RavenDb
{
    /// <summary>
    /// Reads through on each access, so it is null until RavenService.Initialize runs.
    /// </summary>
    public static DocumentStore DataStore => RavenService.Store;
}

public enum CdrCallDirection
{
    Unknown,
    Outgoing
}
