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

    public struct SortType
    {
        public SortBy sortBy;
        public SortOrder sortOder;

        public static bool operator ==(SortType a, SortType b)
        {
            return a.sortBy == b.sortBy && a.sortOder == b.sortOder;
        }

        public static bool operator !=(SortType a, SortType b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is SortType other && this == other;
        }

        public override int GetHashCode()
        {
            return (int)sortBy * 2 + (int)sortOder;
        }
    }
}
