/*
 * Settings choices: ask, open or share, and size unit style.
 */
using System;

namespace FTPRushCore.Settings
{
    public enum ActionType
    {
        Ask,
        Open,
        Share
    }

    public enum SizeType
    {
        Byte,
        Decimal,
        Binary
    }
}
