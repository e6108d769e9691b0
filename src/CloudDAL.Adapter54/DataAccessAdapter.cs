/*
 * Ties the entity classes to a database connection. CommonEntityBase hands out a DataAccessAdapter
 * from CreateAdapter, and every such adapter passes Startup.AppSettings.ConnectionString to its
 * base constructor.
 */
using CloudDAL.Adapter54.DatabaseSpecific;
using Lantelin.Cloud.Core;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace CloudDAL.Adapter54.DatabaseSpecific
{
    public class DataAccessAdapter : DataAccessAdapterBase
    {
        public DataAccessAdapter() : base(Startup.AppSettings.ConnectionString)
        {
        }
    }
}

namespace CloudDAL.Adapter54.Linq
{
    public class LinqMetaData
    {
        public LinqMetaData(DataAccessAdapterBase adapter)
        {
        }
    }
}

namespace CloudDAL.Adapter54.EntityClasses
{
    public abstract class CommonEntityBase : EntityBase2
    {
        protected CommonEntityBase()
        {
        }

        protected CommonEntityBase(int primaryKey) : base(primaryKey)
        {
        }

        /// <summary>
        /// Builds a new adapter on every call, so the connection string is read again each time
        /// rather than fixed when the entity is created.
        /// </summary>
        protected override DataAccessAdapterBase CreateAdapter() => new DataAccessAdapter();
    }
}

namespace CloudDAL.Adapter54.FactoryClasses { }
namespace CloudDAL.Adapter54.HelperClasses { }
namespace CloudDAL.Adapter54.RelationClasses { }
namespace CloudDAL.Adapter54.EntityFactories { }
namespace CloudDAL.Adapter54.CollectionClasses { }
namespace CloudDAL.Adapter54.DaoClasses { }
namespace CloudDAL.Adapter54.InformationClasses { }
