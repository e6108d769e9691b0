/*
 * Gives generic reads, counts, saves and deletes of LLBLGen entities, each call opening its own
 * DataAccessAdapter and wrapping the outcome in a Result. Every read goes through Fetch, which
 * applies take, skip or ordering in memory to what adapter.FetchEntities returns, then runs the
 * prefetch path only on the rows kept. Apart from GetOrInsert, the async methods await nothing, so
 * their work is done on the calling thread before the task is returned. EntityRepository binds one
 * entity type to these methods and does not pass its CancellationToken on.
 */
using System.Linq.Expressions;
using CloudDAL.Adapter54.DatabaseSpecific;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Results;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.MsSql
{
    // The product's data service; the audit arguments are accepted and not used.
    public class UnitiService
    {
        /// <summary>
        /// Each read of these properties creates a new repository over this service; the repository
        /// holds no state besides the service.
        /// </summary>
        public EntityRepository<AgreementEntity> Agreement => new(this);
        public EntityRepository<BucketUsageEntity> BucketUsage => new(this);
        public EntityRepository<BucketAvalableEntity> BucketAvalable => new(this);
        public EntityRepository<BillingCallLocalEntity> BillingCallLocal => new(this);

        public async Task<Result<T>> Get<T>(Expression<Func<T, bool>> predicate, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null) where T : EntityBase2, new()
        {
            // Keeps the first row read; with no match the result is a NotFoundCommand rather than
            // an exception.
            var entity = Fetch(predicate, prefetchPath, rows => rows.Take(1)).FirstOrDefault();
            return entity == null ? new NotFoundCommand<T>() : new SuccessResult<T>(entity);
        }

        /// <summary>
        /// A take of 0 or less returns every match; take 5 keeps the first five rows read.
        /// </summary>
        public async Task<Result<List<T>>> GetAll<T>(Expression<Func<T, bool>> predicate = null, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null, int take = 0) where T : EntityBase2, new()
            => new SuccessResult<List<T>>(Fetch(predicate, prefetchPath, rows => take > 0 ? rows.Take(take) : rows));

        /// <summary>
        /// Ordering uses the compiled orderBy in memory, then skip and take apply. For example,
        /// skip 20 and take 10 give items 21 to 30 of the ordered list. Unlike GetAll, a take of 0
        /// gives an empty list.
        /// </summary>
        public async Task<Result<List<T>>> GetAllInclude<T>(Expression<Func<T, bool>> predicate, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath, int take, int skip, Expression<Func<T, object>> orderBy = null) where T : EntityBase2, new()
            => new SuccessResult<List<T>>(Fetch(predicate, prefetchPath, rows => (orderBy == null ? rows : rows.OrderBy(orderBy.Compile())).Skip(skip).Take(take)));

        /// <summary>
        /// No paging is done here; the result is the same list GetAllSync gives, already complete
        /// when returned.
        /// </summary>
        public async Task<Result<List<T>>> GetAllAsPaging<T>(Expression<Func<T, bool>> predicate = null, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null) where T : EntityBase2, new()
            => GetAllSync(predicate, prefetchPath);

        public Result<List<T>> GetAllSync<T>(Expression<Func<T, bool>> predicate = null, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null) where T : EntityBase2, new()
            => new SuccessResult<List<T>>(Fetch(predicate, prefetchPath, rows => rows));

        /// <summary>
        /// insert receives the same predicate and runs only when Get's result has no Data.
        /// </summary>
        public async Task<Result<T>> GetOrInsert<T>(Expression<Func<T, bool>> predicate, Func<Expression<Func<T, bool>>, Task<Result<T>>> insert) where T : EntityBase2, new()
        {
            var found = await Get(predicate);
            return found.Data != null ? found : await insert(predicate);
        }

        /// <summary>
        /// Any and Count materialise every matching row and count the list, so their cost grows
        /// with the number of matches.
        /// </summary>
        public async Task<Result<bool>> Any<T>(Expression<Func<T, bool>> predicate) where T : EntityBase2, new()
            => new SuccessResult<bool>(Fetch(predicate, null, rows => rows).Count > 0);

        public async Task<Result<int>> Count<T>(Expression<Func<T, bool>> predicate) where T : EntityBase2, new()
            => new SuccessResult<int>(Fetch(predicate, null, rows => rows).Count);

        /// <summary>
        /// refetch and recurse are not passed to SaveEntity either; a false from SaveEntity becomes
        /// a NotFoundCommand.
        /// </summary>
        public async Task<Result<T>> Save<T>(T entity, bool refetch = false, bool recurse = false, bool ignoreAudit = false, string changeBy = "System") where T : EntityBase2, new()
        {
            using var adapter = new DataAccessAdapter();
            return adapter.SaveEntity(entity) ? new SuccessResult<T>(entity) : new NotFoundCommand<T>();
        }

        public async Task<Result<T>> Delete<T>(T entity, bool recurse = false, bool ignoreAudit = false, string changeBy = "System") where T : EntityBase2, new()
        {
            using var adapter = new DataAccessAdapter();
            return adapter.DeleteEntity(entity) ? new SuccessResult<T>(entity) : new NotFoundCommand<T>();
        }

        /// <summary>
        /// Deletes every match but returns only the first deleted entity; if nothing was deleted
        /// the result is a NotFoundCommand.
        /// </summary>
        public async Task<Result<T>> Delete<T>(Expression<Func<T, bool>> predicate, bool recurse = false, bool ignoreAudit = false, string changeBy = "System") where T : EntityBase2, new()
        {
            var deleted = DeleteMatching(predicate);
            return deleted.Count > 0 ? new SuccessResult<T>(deleted[0]) : new NotFoundCommand<T>();
        }

        public async Task<Result<int>> DeleteAll<T>(Expression<Func<T, bool>> predicate, bool recurse = false, bool ignoreAudit = false, string changeBy = "System") where T : EntityBase2, new()
            => new SuccessResult<int>(DeleteMatching(predicate).Count);

        /// <summary>
        /// Only the entities whose DeleteEntity returned true end up in the list, so DeleteAll's
        /// count can be lower than the number of matches.
        /// </summary>
        static List<T> DeleteMatching<T>(Expression<Func<T, bool>> predicate) where T : EntityBase2, new()
        {
            using var adapter = new DataAccessAdapter();
            // ToList runs the lazy Where, and so each delete, while the adapter is still open;
            // without it the deletes would run after the using has disposed the adapter.
            return adapter.FetchEntities(predicate).Where(adapter.DeleteEntity).ToList();
        }

        static List<T> Fetch<T>(Expression<Func<T, bool>> predicate, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath, Func<IEnumerable<T>, IEnumerable<T>> select) where T : EntityBase2, new()
        {
            List<T> rows;
            // The adapter is disposed before the prefetch path runs, so prefetching works only on
            // the rows already materialised.
            using (var adapter = new DataAccessAdapter())
                rows = select(adapter.FetchEntities(predicate)).ToList();
            if (prefetchPath != null)
            {
                var path = new PathEdgeRootParser<T>();
                // The caller's lambda registers its edges on path; the value it returns is not
                // used.
                prefetchPath(path);
                path.Fetch(rows);
            }
            return rows;
        }
    }

    // One table through the service, as the repository-style callers use it.
    public class EntityRepository<T>(UnitiService service) where T : EntityBase2, new()
    {
        public Task<Result<List<T>>> GetAll(CancellationToken token, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null) => service.GetAll(null, prefetchPath);

        public Task<Result<List<T>>> GetAll(Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath, CancellationToken token) => service.GetAll(null, prefetchPath);

        public Task<Result<List<T>>> GetAll(Expression<Func<T, bool>> predicate, CancellationToken token, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> prefetchPath = null) => service.GetAll(predicate, prefetchPath);

        public Task<Result<T>> Update(T entity, CancellationToken token) => service.Save(entity);

        /// <summary>
        /// Saves in list order and stops at the first save whose ResultType is not Suceess;
        /// entities saved before that one stay saved.
        /// </summary>
        public async Task<Result<List<T>>> UpdateMultipleAvaloble(List<T> entities, CancellationToken token)
        {
            foreach (var entity in entities)
                if ((await service.Save(entity)).ResultType != ResultType.Suceess)
                    return new UnexpectedResult<List<T>>($"{typeof(T).Name} not saved");
            return new SuccessResult<List<T>>(entities);
        }
    }
}
