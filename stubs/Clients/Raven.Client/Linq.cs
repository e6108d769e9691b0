// Stand-in for Raven.Client.Documents.Linq: queryables that keep their Raven type and statistics through the query operators.
using System.Collections;
using System.Linq.Expressions;
using Raven.Client.Documents.Session;

namespace Raven.Client.Documents.Linq
{
    public interface IRavenQueryable<T> : IOrderedQueryable<T> { }

    // Its own provider, so that Where, OrderBy, ... applied to it give a Raven query with the same statistics.
    class RavenQueryable<T>(IQueryable<T> inner, List<QueryStatistics> statistics) : IRavenQueryable<T>, IQueryProvider
    {
        internal List<QueryStatistics> Statistics => statistics;
        public Type ElementType => inner.ElementType;
        public Expression Expression => inner.Expression;
        public IQueryProvider Provider => this;
        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new RavenQueryable<TElement>(inner.Provider.CreateQuery<TElement>(expression), statistics);
        public IQueryable CreateQuery(Expression expression) => inner.Provider.CreateQuery(expression);
        public TResult Execute<TResult>(Expression expression) => inner.Provider.Execute<TResult>(expression);
        public object Execute(Expression expression) => inner.Provider.Execute(expression);
    }

    public static class LinqExtensions
    {
        public static IRavenQueryable<T> Where<T>(this IRavenQueryable<T> source, Expression<Func<T, bool>> predicate) =>
            (IRavenQueryable<T>)Queryable.Where(source, predicate);
    }
}
