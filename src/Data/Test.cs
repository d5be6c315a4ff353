/*
 * A row of the TESTS table, mapped by sqlite-net through its public properties. A test is built
 * from an InclinometricTest, whose number and byte data it copies, and Create and Delete write it
 * through the shared DataBase connection.
 */
using System;

using SQLite;

namespace Brain.Data
{
    /// <summary>
    /// One stored survey: site and tube names, its number, the number of its reference (-1 when
    /// none, since numbers start at 0) and the InclinometricTest blob in Data.
    /// </summary>
    [Table("TESTS")]
    [Serializable]
    public class Test
    {
        private int id;
        private string site;
        private string tube;
        private int number;
        private int referenceNumber;
        private DateTime when;
        private byte[] data;

        public Test()
        {
            site = string.Empty;
            tube = string.Empty;
            referenceNumber = -1;
            // The constructor taking an InclinometricTest chains here, so a new test is stamped
            // with the time it was built and starts with no reference.
            when = DateTime.Now;
        }

        public Test(string site, string tube, InclinometricTest test) : this()
        {
            this.site = site;
            this.tube = tube;
            number = test.Number;
            data = test.getData();
        }

        /// <summary>
        /// Zero until Insert, which stores the id SQLite assigns back into this property; Delete
        /// finds the row by this key.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get { return id; } set { id = value; } }

        public string Site { get { return site; } set { site = value; } }

        public string Tube { get { return tube; } set { tube = value; } }

        public int Number { get { return number; } set { number = value; } }

        public int ReferenceNumber { get { return referenceNumber; } set { referenceNumber = value; } }

        public DateTime When { get { return when; } set { when = value; } }

        public byte[] Data { get { return data; } set { data = value; } }

        public override string ToString()
        {
            return string.Format("Test: {0}, {1}, {2}", Site, Tube, Number);
        }

        public void Create()
        {
            DataBase.GetConnection().Insert(this);
        }

        public void Delete()
        {
            DataBase.GetConnection().Delete(this);
        }
    }
}
