/*
 * Progression event states (start, complete or fail), with zero meaning Undefined.
 */
namespace GameAnalyticsSDK
{
    public enum GAProgressionStatus
    {
        Undefined = 0,
        Start = 1,
        Complete = 2,
        Fail = 3,
    }
}
