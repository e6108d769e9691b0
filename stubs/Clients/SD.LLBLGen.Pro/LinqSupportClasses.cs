// Stand-in for the LLBLGen Pro runtime (SD.LLBLGen.Pro.LinqSupportClasses): prefetch paths, fetched by reading each navigation of the entities read.
using System.Collections;
using System.Linq.Expressions;

namespace SD.LLBLGen.Pro.LinqSupportClasses
{
    public interface IPathEdgeRootParser<TRoot>
    {
        IPathEdge<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, TDest>> path);
        IPathEdge<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, object>> path);
    }

    public interface IPathEdge<TRoot, TDest> : IPathEdgeRootParser<TRoot>
    {
        IPathEdgeRootParser<TRoot> SubPath(Func<IPathEdgeRootParser<TDest>, IPathEdgeRootParser<TDest>> subPath);
    }

    public class PathEdgeRootParser<TRoot> : IPathEdgeRootParser<TRoot>
    {
        readonly List<(Func<TRoot, object> Navigation, Action<List<object>> SubPath)> _edges = [];

        public IPathEdge<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, TDest>> path)
        {
            var navigation = path.Compile();
            return Add<TDest>(root => navigation(root));
        }

        public IPathEdge<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, object>> path) => Add<TDest>(path.Compile());

        public void Fetch(IEnumerable<TRoot> roots)
        {
            foreach (var (navigation, subPath) in _edges)
            {
                // Unlike LLBLGen, which fetches each prefetch node with one query for all roots,
                // this stub reads the navigation on every root, so each entity's lazy getter may
                // run its own query.
                var related = roots.Select(navigation).SelectMany(v => v is IEnumerable many ? many.Cast<object>() : [v]).Where(v => v != null).ToList();
                subPath?.Invoke(related);
            }
        }

        PathEdge<TDest> Add<TDest>(Func<TRoot, object> navigation)
        {
            _edges.Add((navigation, null));
            return new PathEdge<TDest>(this, _edges.Count - 1);
        }

        class PathEdge<TDest>(PathEdgeRootParser<TRoot> root, int index) : IPathEdge<TRoot, TDest>
        {
            public IPathEdge<TRoot, T> Prefetch<T>(Expression<Func<TRoot, T>> path) => root.Prefetch(path);

            public IPathEdge<TRoot, T> Prefetch<T>(Expression<Func<TRoot, object>> path) => root.Prefetch<T>(path);

            public IPathEdgeRootParser<TRoot> SubPath(Func<IPathEdgeRootParser<TDest>, IPathEdgeRootParser<TDest>> subPath)
            {
                var sub = new PathEdgeRootParser<TDest>();
                subPath(sub);
                root._edges[index] = (root._edges[index].Navigation, related => sub.Fetch(related.Cast<TDest>()));
                return root;
            }
        }
    }
}
