/*
 * Declares an empty class with no members in the Models namespace.
 */
namespace MFS_Companion.Models
{
    class AnalyticsService
    {
    }
}
