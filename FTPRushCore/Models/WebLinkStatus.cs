/*
 * Two plain data holders with no logic: a class of link properties, and a struct pairing a name
 * with a directory flag.
 */
using System;
namespace FTPRushCore.Models
{
    public class WebLinkStatus
    {
        public string Link { get; set; }   
        public string Pass { get; set; }
        public string Limit { get; set; }   
        public bool Enable { get; set; }
        public bool EnableExpire { get; set; }
        public DateTime DateTime { get; set; }

    }

    /// <summary>
    /// Being a struct, a default DirInfo has a null Name and IsDir false.
    /// </summary>
    public struct DirInfo
    {
        public string Name;
        public bool IsDir;
    }
}
