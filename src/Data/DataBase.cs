/*
 * Keeps one shared SQLite connection to brain.db3 in the data folder, opened lazily by Get() and
 * dropped by Close(). Opening creates the five tables, copies each TUBES row into TUBES2 unless a
 * row with its Id is already there, and then Reaload fills the four observable collections. Pages
 * bind to those collections, and Fill refreshes them in place. Tests are never cached: getTests
 * queries them on each call. After Close, the next Get builds a new instance with new collections,
 * so references taken from the old instance no longer update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using SQLite;

namespace Brain.Data
{
    /// <summary>
    /// The app's SQLite file, opened on the first Get() and kept until Close(). The lists are
    /// sorted with the classes' own CompareTo; the get* queries read the tables.
    /// </summary>
    public class DataBase
    {
        /// <summary>
        /// Null until a Get succeeds, and null again after Close. A failed open leaves it null, so
        /// each later Get tries to open the file once more.
        /// </summary>
        private static DataBase dataBase = null;
        private readonly SQLiteConnection connection;

        public ObservableCollection<Version> Versions { get; } = new ObservableCollection<Version>();
        public ObservableCollection<Site> Sites { get; } = new ObservableCollection<Site>();
        public ObservableCollection<Tube> Tubes { get; } = new ObservableCollection<Tube>();
        public ObservableCollection<Tube2> Tubes2 { get; } = new ObservableCollection<Tube2>();

        /// <summary>
        /// The app's data folder: the database, the settings, backups and exports live under it.
        /// </summary>
        public static string Folder
        {
            get
            {
                // The Create option makes the base folder if it is missing, and CreateDirectory
                // does nothing for an existing folder, so reading Folder again returns the same
                // path without error.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Brain");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private DataBase()
        {
            connection = new SQLiteConnection(Path.Combine(Folder, "brain.db3"));
            // The tables are created before the copy below and before Reaload, since both read
            // these tables.
            connection.CreateTable<Version>();
            connection.CreateTable<Site>();
            connection.CreateTable<Tube>();
            connection.CreateTable<Tube2>();
            connection.CreateTable<Test>();

            // Tubes of the first schema (TUBES) are carried into TUBES2, where the pages look.
            foreach (Tube tube in connection.Table<Tube>().ToList())
            {
                Tube2 tube2 = new Tube2(tube);
                // The match uses the Id that the Tube2 copy carries. When TUBES2 already holds a
                // row with that Id, nothing is written for this tube, so an existing TUBES2 row is
                // never overwritten.
                if (connection.Find<Tube2>(tube2.Id) == null)
                {
                    connection.Insert(tube2);
                }
            }

            Reaload();
        }

        /// <summary>
        /// Null when the file cannot be opened.
        /// </summary>
        public static DataBase Get()
        {
            if (dataBase == null)
            {
                try
                {
                    dataBase = new DataBase();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("DATABASE: " + ex.Message);
                }
            }
            return dataBase;
        }

        public static SQLiteConnection GetConnection()
        {
            return Get()?.connection;
        }

        public static void Close()
        {
            dataBase?.connection.Close();
            dataBase = null;
        }

        /// <summary>
        /// Sorts the rows in place with the default comparer, then clears and refills the given
        /// collection instead of replacing it, so bindings to it see the change. Each Add raises
        /// its own change event. Example: rows that compare as 3, 1, 2 end up in the collection as
        /// 1, 2, 3.
        /// </summary>
        private static void Fill<T>(ObservableCollection<T> list, List<T> rows)
        {
            rows.Sort();
            list.Clear();
            foreach (T row in rows)
            {
                list.Add(row);
            }
        }

        public void Reaload()
        {
            Fill(Versions, connection.Table<Version>().ToList());
            Fill(Sites, connection.Table<Site>().ToList());
            Fill(Tubes, connection.Table<Tube>().ToList());
            Fill(Tubes2, connection.Table<Tube2>().ToList());
        }

        /// <summary>
        /// A null site gives an empty collection, never null. Otherwise it returns the rows whose
        /// Site column equals the site's Name, passed as a parameter and sorted by Fill.
        /// </summary>
        public ObservableCollection<Tube> getTubes(Site site)
        {
            ObservableCollection<Tube> tubes = new ObservableCollection<Tube>();
            if (site != null)
            {
                Fill(tubes, connection.Query<Tube>("SELECT * FROM TUBES WHERE Site = ?", site.Name));
            }
            return tubes;
        }

        public ObservableCollection<Tube2> getTubes2(Site site)
        {
            ObservableCollection<Tube2> tubes = new ObservableCollection<Tube2>();
            if (site != null)
            {
                Fill(tubes, connection.Query<Tube2>("SELECT * FROM TUBES2 WHERE Site = ?", site.Name));
            }
            return tubes;
        }

        public ObservableCollection<Test> getTests(string site, string tube)
        {
            // When is quoted because WHEN is an SQL keyword. The order comes from SQL, not from
            // Fill: by Number, and tests sharing a number by their time. A null site or tube
            // matches no row, because = NULL is never true in SQL.
            return new ObservableCollection<Test>(connection.Query<Test>("SELECT * FROM TESTS WHERE Site = ? AND Tube = ? ORDER BY Number, \"When\"", site, tube));
        }

        /// <summary>
        /// Empties every table before a restore; false when the database cannot be written.
        /// </summary>
        public bool Clear(bool all)
        {
            try
            {
                connection.DeleteAll<Test>();
                connection.DeleteAll<Tube2>();
                connection.DeleteAll<Tube>();
                connection.DeleteAll<Site>();
                connection.DeleteAll<Version>();
                // Reloading leaves the four collections empty, so bound pages clear as well.
                Reaload();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("DATABASE: " + ex.Message);
                return false;
            }
        }
    }
}
