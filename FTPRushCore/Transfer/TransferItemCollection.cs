/*
 * Turns the Server references held by transfer items into list indexes for serialization, and back
 * again afterwards. Before writing, each item's source and target servers are collected into the
 * deduplicated Servers list, with -1 standing for the local machine. After reading, the indexes
 * are resolved against that list, and any index that cannot be resolved makes the load log an
 * error and drop every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using FTPRushCore.Models;
using MvvmHelpers;

namespace FTPRushCore.Transfer
{
    internal class TransferItemCollection
    {
		public ObservableRangeCollection<TransferItem> Items { get; set; } = new ObservableRangeCollection<TransferItem>();
        public List<Server> Servers { get; set; } = new List<Server>();

        /// <summary>
        /// Looks for an entry equal to server under ==, and appends one if none is found. Example:
        /// items (Local→S1) and (S1→S2) give Servers [S1, S2], with indexes (-1, 0) and (0, 1).
        /// </summary>
        int SetServer(Server server)
        {
            if (server == Server.Local)
            {
                return -1;
            }
            for (int i = 0; i < Servers.Count; i++)
            {
                if (Servers[i] == server)
                {
                    return i;
                }
            }
            Servers.Add(server);
            return Servers.Count() - 1;
        }

        Server GetServer(int i)
        {
            if (i == -1)
            {
                return Server.Local;
            }
            if (i >= Servers.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            return Servers[i];
        }

        [OnSerializing()]
        internal void OnSerializingMethod(StreamingContext context)
        {
            // The list is rebuilt from scratch on every save, so it holds only servers that
            // current items use.
            Servers.Clear();
            foreach (var item in Items)
            {
                item.SourceServerIndex = SetServer(item.SourceServer);
                item.TargetServerIndex = SetServer(item.TargetServer);
            }
        }

        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            try
            {
                foreach (var item in Items)
                {
                    item.SourceServer = GetServer(item.SourceServerIndex);
                    item.TargetServer = GetServer(item.TargetServerIndex);
                }
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.System, LogLevel.Error, e.Message);
                Items.Clear();
            }
        }
    }
}
