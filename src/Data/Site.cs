/*
 * Defines a site record stored in the SITES table through the SQLite attributes, and keeps the
 * in-memory list DataBase.Get().Sites in step with that table. Property setters raise
 * PropertyChanged so bound views refresh. Create inserts the row and then places the object in the
 * shared list in name order. Update copies the editable fields from another instance and writes
 * the row. Delete removes the dependent Tube and Tube2 rows before its own.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

using SQLite;

namespace Brain.Data
{
    [Table("SITES")]
    [Serializable]
    public class Site : INotifyPropertyChanged, IComparable
	{
        private string name;
        private string description;
        private double latitude;
        private double longitude;
        private string image;

        /// <summary>
        /// A new site starts with a placeholder name and description and NaN coordinates, so
        /// PositionValid is false until both coordinates are set.
        /// </summary>
        public Site()
        {
            name = "NEW";
            description = "Description";
            latitude = double.NaN;
            longitude = double.NaN;
            image = string.Empty;
        }

        /// <summary>
        /// With a null argument no field is assigned, so the strings stay null and the coordinates
        /// stay 0 rather than NaN; PositionValid is false either way.
        /// </summary>
        public Site(Site site)
        {
            if (site != null)
            {
                name = site.name;
                description = site.description;
                latitude = site.latitude;
                longitude = site.longitude;
                image = site.image;
            }
        }

        public Site(string name, string description, double latitude, double longitude, string image)
        {
            this.name = name;
            this.description = description;
            this.latitude = latitude;
            this.longitude = longitude;
            this.image = image;
        }

        /// <summary>
        /// Name is the table's primary key (at most 32 characters) and the only sort key used by
        /// CompareTo; Update leaves it unchanged.
        /// </summary>
        [PrimaryKey, MaxLength(32)]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public double Latitude
        {
            get
            {
                return latitude;
            }
            set
            {
                latitude = value;
                OnPropertyChanged(nameof(Latitude));
            }
        }

        public double Longitude
        {
            get
            {
                return longitude;
            }
            set
            {
                longitude = value;
                OnPropertyChanged(nameof(Longitude));
            }
        }

        /// <summary>
        /// Computed and not stored. Zero counts as unset just like NaN, so a site at latitude 0 or
        /// at longitude 0 reports an invalid position.
        /// </summary>
        [Ignore]
        public bool PositionValid
        {
            get
            {
                return !double.IsNaN(Latitude) && Latitude != 0 && !double.IsNaN(Longitude) && Longitude != 0;
            }
        }

        public string Image
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
                OnPropertyChanged(nameof(Image));
            }
        }

        /// <summary>
        /// Not stored; true only for a non-null, non-empty image string.
        /// </summary>
        [Ignore]
        public bool ImageValid
        {
            get
            {
                return image != null && !image.Equals(string.Empty);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
		{
			return string.Format("Site: {0}, {1}", Name, Description);
		}

        public void Create()
        {            
            // The row is written before the list is touched, so an insert that throws leaves the
            // shared list unchanged.
            DataBase.GetConnection().Insert(this); // update

            ObservableCollection<Site> sites = DataBase.Get().Sites;

            // Finds the first entry whose name sorts after this one and inserts before it, so the
            // list stays ordered. With names A and C and a new B: A gives a result above 0 and C
            // gives one below 0, so B goes in at index 1. Equal names land after the existing
            // entry, and if no name sorts later the index ends at Count and the site is appended.
            int index = 0;
            for (index = 0; index < sites.Count; index++)
            {
                int res = CompareTo(sites[index]);

                // < 0 : this is sooner - eqeual : this is same - > 0 : version is older
                if (res < 0)
                {
                    break;
                }
            }

            sites.Insert(index, this);
        }

        /// <summary>
        /// Copies every field except Name through the setters, so each one raises PropertyChanged,
        /// then writes the row matched by this object's Name.
        /// </summary>
        public void Update(Site site)
        {
            Description = site.Description;
            Latitude = site.Latitude;
            Longitude = site.Longitude;
            Image = site.Image;

            DataBase.GetConnection().Update(this); // update
        }

        public void Delete()
        {
            // Children go first: each Tube and each Tube2 tied to this site runs its own Delete,
            // which also removes its tests, and only then is the site row deleted.
            ObservableCollection<Tube> tubes = DataBase.Get().getTubes(this);

            for (int i = 0; i < tubes.Count; i++)
            {
                tubes[i].Delete();
            }

            ObservableCollection<Tube2> tubes2 = DataBase.Get().getTubes2(this);

            for (int i = 0; i < tubes2.Count; i++)
            {
                tubes2[i].Delete();
            }

            DataBase.GetConnection().Delete(this);

            DataBase.Get().Reaload();
        }

        /// <summary>
        /// Orders by name using string.CompareTo and returns -1 for any object that is not a Site.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if(obj is Site)
            {
                return name.CompareTo(((Site)obj).name);
            }

            return -1;
        }
    }
}
