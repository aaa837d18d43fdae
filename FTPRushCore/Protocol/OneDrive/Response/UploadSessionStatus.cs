/*
 * Upload session progress; GetTransfered turns the first expected range into the offset where
 * sending resumes.
 */
using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    public class UploadSessionStatus
    {
        public List<string> nextExpectedRanges { get; set; }
        public DateTime expirationDateTime { get; set; }
        public long GetTransfered()
        {
            // An empty list throws FormatException; a range with no '-' makes Substring throw
            // instead.
            if (nextExpectedRanges.Count == 0)
                throw new FormatException("nextExpectedRanges format exception");
            // Takes the text before the first '-': "1048576-" or "1048576-2097151" both give
            // 1048576.
            return Convert.ToInt64(nextExpectedRanges[0]
                .Substring(0, nextExpectedRanges[0].IndexOf("-")));
        }
    }
}
