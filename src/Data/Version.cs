/*
 * Stores a version string in the VERSION table and keeps DataBase.Get().Versions ordered alongside
 * it, with static fields holding known version strings and the current one.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using SQLite;

namespace Brain.Data
{
    [Table("VERSION")]
    [Serializable]
    public class Version : INotifyPropertyChanged, IComparable
    {
        private string current;

        private void Init()
        {
            current = string.Empty;
        }

        public Version()
        {

            Init();
        }

        public Version(string version)
        {
            Init();
            
            current = version;
        }

        public Version(Version version)
        {
            Init();

            if (version != null)
            {
                current = version.current;
            }
        }

        /// <summary>
        /// The version string itself is the primary key (at most 32 characters), so each value can
        /// be stored only once.
        /// </summary>
        [PrimaryKey, MaxLength(32)]
        public string Current
        {
            get
            {
                return current;
            }
            set
            {
                current = value;
                OnPropertyChanged("Current");
            }
        }

        /// <summary>
        /// CURRENT_VERSION takes VERSION_1's value when the type is initialised and does not follow
        /// any later reassignment of VERSION_1.
        /// </summary>
        public static string VERSION_1 = "0.1";
        public static string VERSION_2 = "0.2";

        public static string CURRENT_VERSION = VERSION_1;

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return string.Format("Version: {0}", current);
        }

        public void Create()
        {
            DataBase.GetConnection().Insert(this); // update

            ObservableCollection<Data.Version> versions = DataBase.Get().Versions;

            // Uses the same ordered insertion as the other records: with versions "0.1" and "0.3"
            // and a new "0.2", the new one goes in at index 1.
            int index = 0;
            for (index = 0; index < versions.Count; index++)
            {
                int res = CompareTo(versions[index]);

                // < 0 : this is sooner - eqeual : this is same - > 0 : version is older
                if (res < 0)
                {
                    break;
                }
            }

            versions.Insert(index, this);
        }

        /// <summary>
        /// Assigns the field directly, so no PropertyChanged is raised, unlike the setter. With a
        /// null argument the row is rewritten unchanged.
        /// </summary>
        public void Update(Version version)
        {
            if(version != null)
            {
                current = version.current;
            }

            DataBase.GetConnection().Update(this);
        }

        /// <summary>
        /// After deleting the row, removes the object from the shared list directly, with no reload
        /// call.
        /// </summary>
        public void Delete()
        {
            DataBase.GetConnection().Delete(this);

            DataBase.Get().Versions.Remove(this);
        }

        /// <summary>
        /// Textual string comparison of the version values; returns -1 for any object that is not a
        /// Version.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is Version)
            {
                return current.CompareTo(((Version)obj).current);
            }

            return -1;
        }
    }
}
