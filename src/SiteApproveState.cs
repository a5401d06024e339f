/*
 * Stored approval states of a site; NotificationData stops on BlockedPermanently.
 */
namespace BelvoVik.Tac.TacMobile
{
    internal enum SiteApproveState: int
    {
        None = 0,
        Blocked = 1,
        BlockedPermanently = 2,
        ApprovedPeriod = 3,
        ApprovedToday = 4,
        ApprovedAlways = 5
    }
}
