/*
 * Resource flow direction: Source adds resources, Sink removes them; zero is Undefined.
 */
namespace GameAnalyticsSDK
{
    public enum GAResourceFlowType
    {
        Undefined = 0,
        Source = 1,
        Sink = 2,
    }
}
