// Stand-in for Raven.Client.Documents.Linq: queryables that keep their Raven type through Where.
using System.Collections;
using System.Linq.Expressions;

namespace Raven.Client.Documents.Linq
{
    public interface IRavenQueryable<T> : IOrderedQueryable<T> { }

    class RavenQueryable<T>(IQueryable<T> inner) : IRavenQueryable<T>
    {
        public Type ElementType => inner.ElementType;
        public Expression Expression => inner.Expression;
        public IQueryProvider Provider => inner.Provider;
        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class LinqExtensions
    {
        public static IRavenQueryable<T> Where<T>(this IRavenQueryable<T> source, Expression<Func<T, bool>> predicate) =>
            new RavenQueryable<T>(Queryable.Where(source, predicate));
    }
}
