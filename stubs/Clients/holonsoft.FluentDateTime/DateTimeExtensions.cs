// Stand-in for holonsoft.FluentDateTime: fluent date helpers on System.DateTime.
namespace holonsoft.FluentDateTime.DateTime
{
    public static class DateTimeExtensions
    {
        public static System.DateTime PreviousMonth(this System.DateTime date) => date.AddMonths(-1);

        public static System.DateTime FirstDayOfMonth(this System.DateTime date) => date.AddDays(1 - date.Day);

        public static System.DateTime LastDayOfMonth(this System.DateTime date) => date.FirstDayOfMonth().AddMonths(1).AddDays(-1);

        public static System.DateTime BeginningOfDay(this System.DateTime date) => date.Date;

        public static System.DateTime EndOfDay(this System.DateTime date) => date.Date.AddDays(1).AddMilliseconds(-1);

        public static System.DateTime BeginningOfMonth(this System.DateTime date) => date.FirstDayOfMonth().BeginningOfDay();

        public static System.DateTime EndOfMonth(this System.DateTime date) => date.LastDayOfMonth().EndOfDay();

        public static System.DateTime SetDate(this System.DateTime date, int year, int month, int day) =>
            new System.DateTime(year, month, day, date.Hour, date.Minute, date.Second, date.Millisecond, date.Kind);
    }
}
