/*
 * Wraps one value, fixed at construction, in a read-only Data property.
 */
#pragma warning disable CS8981
namespace Lantelin.Cloud.Lib.Database.Core
{
    public class d<T>
    {
        public d(T data) => Data = data;

        public T Data { get; }
    }
}
