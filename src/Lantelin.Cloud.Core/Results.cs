/*
 * Operation outcomes: a Result<T> carries Data, also readable as Value, and a ResultType that the
 * subclasses set in their constructors.
 */
namespace Lantelin.Cloud.Core.Results
{
    public enum ResultType
    {
        Suceess,
        NotFound,
        Unexpected
    }

    public class Result<T>
    {
        public T Data { get; set; }
        public T Value => Data;
        /// <summary>
        /// The setter is protected, so only subclasses choose the type. A plain Result&lt;T&gt;
        /// stays at value 0, Suceess.
        /// </summary>
        public ResultType ResultType { get; protected set; }
    }

    public class SuccessResult<T> : Result<T>
    {
        public SuccessResult(T data)
        {
            Data = data;
            ResultType = ResultType.Suceess;
        }
    }

    public class NotFoundCommand<T> : Result<T>
    {
        /// <summary>
        /// Data stays at default(T).
        /// </summary>
        public NotFoundCommand() => ResultType = ResultType.NotFound;
    }

    public class UnexpectedResult<T> : Result<T>
    {
        /// <summary>
        /// Data stays at default(T); the text goes in Message instead.
        /// </summary>
        public UnexpectedResult(string message)
        {
            Message = message;
            ResultType = ResultType.Unexpected;
        }

        public string Message { get; }
    }
}
