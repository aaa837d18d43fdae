/*
 * Holds the saved servers in an observable collection the list binds to. Selection is read from
 * each Server's IsSelected flag. Delete removes the first item equal to the given one.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FTPRushCore.Models;

namespace FTPRushMobile.ViewModels
{
    /// <summary>
    /// The saved servers as a list shows them
    /// </summary>
    public class ServersViewModel
    {
        public ObservableCollection<Server> Items { get; } = new ObservableCollection<Server>();

        public List<Server> GetSelectedItems()
        {
            return Items.Where(server => server.IsSelected).ToList();
        }

        public void AddItem(Server server)
        {
            Items.Add(server);
        }

        public void DeleteItem(Server server)
        {
            Items.Remove(server);
        }
    }
}
