/*
 * Maps ServerProtocol values to client classes and display descriptions. The static constructor
 * scans the executing assembly's exported types once for ProtocolAttribute and fills two
 * dictionaries keyed by protocol, and every other method only reads them. CreateProtocolClient
 * instantiates the registered class. The reverse lookups scan entries linearly and return
 * ServerProtocol.None when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore.Protocol
{
    public static class ProtocolHelper
    {
        static ProtocolHelper()
        {
            _protocolDesDict = new Dictionary<ServerProtocol, string>();
            _protocolTypeDict = new Dictionary<ServerProtocol, Type>();
            var assmbely = Assembly.GetExecutingAssembly();
            foreach (var objType in assmbely.ExportedTypes)
            {
                // Inherited attributes are ignored (false), so a subclass of a marked client is
                // registered only if it carries its own attribute. Two classes claiming the same
                // protocol make Add throw, which fails the type initializer and with it every
                // later use of this class.
                var attr = objType.GetCustomAttribute<ProtocolAttribute>(false);
                if (attr != null)
                {
                    _protocolDesDict.Add(attr.ProtocolType, attr.ProtocolDescription);
                    _protocolTypeDict.Add(attr.ProtocolType, objType);
                }
            }
        }

        public static AbstractClient CreateProtocolClient(ServerProtocol serverProtocol)
        {
            if (_protocolTypeDict.ContainsKey(serverProtocol))
            {
                var objType = _protocolTypeDict[serverProtocol];
                // Activator needs a parameterless constructor on the registered class.
                return (AbstractClient)Activator.CreateInstance(objType);
            }
            else
            {
                throw new Exception("Can not find protocol class");
            }
        }

        public static ServerProtocol GetClientProtocol(AbstractClient client)
        {
            foreach (var pair in _protocolTypeDict)
            {
                // This is exact type equality, so an instance of a class derived from a registered
                // one yields None.
                if (pair.Value == client.GetType())
                {
                    return pair.Key;
                }
            }
            return ServerProtocol.None;
        }

        private static Dictionary<ServerProtocol, string> _protocolDesDict;
        private static Dictionary<ServerProtocol, Type> _protocolTypeDict;


        public static string GetProtocolDescription(ServerProtocol serverProtocol)
        {
            if (_protocolDesDict.ContainsKey(serverProtocol))
            {
                return _protocolDesDict[serverProtocol];
            }
            else
            {
                return string.Empty;
            }
        }

        public static bool IsOAuthProtocol(ServerProtocol serverProtocol)
        {
            // IsSubclassOf is true for direct and indirect subclasses, but false for
            // OAuthWebClient itself and for unregistered protocols.
            return _protocolTypeDict.ContainsKey(serverProtocol) && _protocolTypeDict[serverProtocol].IsSubclassOf(typeof(OAuthWebClient));
        }

        public static ServerProtocol GetProtocolFromDescription(string description)
        {
            foreach (KeyValuePair<ServerProtocol, string> pair in _protocolDesDict)
            {
                if (pair.Value == description)
                {
                    return pair.Key;
                }
            }

            return ServerProtocol.None;
        }

        public static ServerProtocol GetProtocolFromType(Type type)
        {
            foreach (KeyValuePair<ServerProtocol, Type> pair in _protocolTypeDict)
            {
                if (pair.Value == type)
                {
                    return pair.Key;
                }
            }

            return ServerProtocol.None;
        }

        public static List<string> GetDescriptions()
        {
            List<string> ret = new List<string>();
            foreach (KeyValuePair<ServerProtocol, string> pair in _protocolDesDict)
            {
                // None is skipped so it never appears in the list; the order follows the
                // dictionary's enumeration.
                if (pair.Key != ServerProtocol.None)
                {
                    ret.Add(pair.Value);
                }
            }

            return ret;
        }

        public static bool OnlyHasUserPass(ServerProtocol serverProtocol)
        {
            // AmazonS3 is the only protocol that answers true here.
            if(serverProtocol == ServerProtocol.AmazonS3)
            {
                return true;
            }

            return false;
        }

        public static bool HasHostPortUserPass(ServerProtocol serverProtocol)
        {
            // FTP, SFTP, WingWeb and WebDAV are the only protocols that answer true.
            if(serverProtocol == ServerProtocol.FTP || serverProtocol == ServerProtocol.SFTP || serverProtocol == ServerProtocol.WingWeb || serverProtocol == ServerProtocol.WebDAV)
            {
                return true;
            }

            return false;
        }
    }
}
