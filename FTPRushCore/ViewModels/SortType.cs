/*
 * Sort field and direction for file listings, held in a record struct so two values compare equal
 * when both fields match.
 */
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Cache;

namespace FTPRushCore.ViewModels
{
    public enum SortBy
    {
        ByName,
        BySize,
        ByDate,
        ByType
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public record struct SortType
    {
        public SortBy sortBy;
        public SortOrder sortOder;
    }
}
