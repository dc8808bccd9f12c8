/*
 * Names three outcomes for narcotics evidence: unavailable, available items clean, or narcotics
 * confirmed.
 */
namespace BriraRen.K9Sentinel
{
    internal enum EvidenceStatus
    {
        Unavailable = 0,
        NoNarcoticsInAvailableItems = 1,
        ConfirmedNarcotics = 2
    }
}
