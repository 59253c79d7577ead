/*
 * Graded buckets of member activity, from online now to fourteen days inactive.
 */
namespace Kingdom.Shared.Alliances
{
    public enum ActivityBucket
    {
        Online,
        ActiveToday,
        ActiveThisWeek,
        Inactive3Days,
        Inactive7Days,
        Inactive14Days
    }
}
