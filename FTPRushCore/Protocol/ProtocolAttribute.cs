/*
 * Marks a client class with the display description and ServerProtocol value that ProtocolHelper
 * reads when it registers protocol classes.
 */
using System;

namespace FTPRushCore.Protocol
{
    public sealed class ProtocolAttribute : Attribute
    {

        public string ProtocolDescription { get; private set; }
            

        public FTPRushCore.Models.ServerProtocol ProtocolType { get; private set; }

        public ProtocolAttribute(string description, FTPRushCore.Models.ServerProtocol protocolType)
        {
            ProtocolDescription = description;
            ProtocolType = protocolType;
        }
    }
}
