/*
 * Per-user monthly allowances of call minutes and SMS. GetBucketUsage finds a user's document, and
 * GetBucket finds or creates that month's bucket. The Available methods subtract the used amount
 * from the maximum on the latest month.
 */
namespace Lantelin.Cloud.Lib.Database.Model.CDR;

public class BucketUsage
{
    public string Id { get; set; }
    public int? CustomerId { get; set; }
    public int UserId { get; set; }
    public List<BucketAvalable> BucketAvalables { get; set; }
}

public class BucketAvalable
{
    public int Month { get; set; }
    public int Year { get; set; }
    public int MaxCallMinutes { get; set; }
    public int MaxSMS { get; set; }
    public int UsedCallMinutes { get; set; }
    public int UsedSMS { get; set; }
}

public static class BucketUsageExtensions
{
    /// <summary>
    /// A null sequence or no match gives null. If several documents share a UserId, the first one
    /// wins.
    /// </summary>
    public static BucketUsage GetBucketUsage(this IEnumerable<BucketUsage> buckets, int userId) => buckets?.FirstOrDefault(b => b.UserId == userId);

    public static bool IsDataFromMonth(this BucketAvalable bucket, DateTime date) => bucket.Year == date.Year && bucket.Month == date.Month;

    /// <summary>
    /// Only the year and month of the date are compared; the day and time are ignored.
    /// </summary>
    public static BucketAvalable GetBucket(this BucketUsage usage, DateTime month)
    {
        // Creates the list on first use, so a freshly loaded document with no list can still be
        // added to.
        usage.BucketAvalables ??= new();
        var bucket = usage.BucketAvalables.FirstOrDefault(b => b.IsDataFromMonth(month));
        if (bucket == null)
            usage.BucketAvalables.Add(bucket = new BucketAvalable { Month = month.Month, Year = month.Year });
        return bucket;
    }

    // the latest month's bucket is the one being filled
    static BucketAvalable Latest(BucketUsage usage) => usage.BucketAvalables?.MaxBy(b => b.Year * 12 + b.Month);

    /// <summary>
    /// Latest ranks buckets by Year*12+Month, so March 2024 scores 24291 and beats December 2023 at
    /// 24288. No list, or an empty one, gives 0, and overuse gives a negative result.
    /// </summary>
    public static decimal AvailableCallMinutes(this BucketUsage usage) => Latest(usage) is { } b ? b.MaxCallMinutes - b.UsedCallMinutes : 0;

    public static decimal AvailableSMS(this BucketUsage usage) => Latest(usage) is { } b ? b.MaxSMS - b.UsedSMS : 0;
}
