/*
 * Gives the models one INotifyPropertyChanged base with a change-checking setter, and declares
 * TransferFileInfo, the size, name and date record that TransferItem.GetTargetExist compares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FTPRushCore.Models
{
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public BaseModel() { }

        protected bool SetProperty<T>(ref T          backingStore,
                                       T              value,
                                       [CallerMemberName] string propertyName = "",
                                       Action         onChanged               = null)
        {
            // Equal values under EqualityComparer<T>.Default return false and raise nothing;
            // otherwise the value is stored first, then onChanged runs, then PropertyChanged
            // fires, so handlers already read the new value.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);

            return true;
        }

        /// <summary>
        /// Setters also call this with a literal name to refresh derived properties that have no
        /// setter of their own.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class TransferFileInfo
    {
        public long   Size     { get; set; }
        public string Name     { get; set; } = string.Empty;
        public DateTime Date     { get; set; } = DateTime.MinValue;
        public bool   NoAppend = false;
    }
}
