/*
 * Exception with no message or fields; only its type distinguishes it in a catch.
 */
using System;

namespace FTPRushCore.Protocol
{
    public class RushDirectoryNotFoundException : Exception
    {
        public RushDirectoryNotFoundException()
        {
        }
    }
}
