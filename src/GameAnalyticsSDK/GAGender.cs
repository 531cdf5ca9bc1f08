/*
 * Gender values for analytics events, with zero meaning Undefined.
 */
namespace GameAnalyticsSDK
{
    public enum GAGender
    {
        Undefined = 0,
        male = 1,
        female = 2,
    }
}
