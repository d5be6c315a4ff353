/*
 * Defines a tube record in the TUBES table, tied to a site by the Site string, and keeps
 * DataBase.Get().Tubes in name order alongside the table. Setters raise PropertyChanged for
 * binding. Every constructor runs Init first so all of them share the same defaults before any
 * copying. Create inserts the row and places the object in the shared list, Update copies the
 * editable fields and writes the row, and Delete removes the matching tests before the tube row.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

using SQLite;

namespace Brain.Data
{
    [Table("TUBES")]
    [Serializable]
    public class Tube : INotifyPropertyChanged, IComparable
    {
        /// <summary>
        /// Name of the owning site; Delete pairs it with the tube name to find this tube's tests.
        /// </summary>
        private string site;
        private string name;
        private string description;
        private int type;
        private int run;
        private int unit;
        private double length;
        private double stepLength;
        private double azimuth;
        private double latitude;
        private double longitude;
        private string image;

        /// <summary>
        /// Defaults shared by all constructors: empty strings, zero codes, length 10, step length
        /// 1, azimuth 0 and NaN coordinates, so the position starts out invalid.
        /// </summary>
        private void Init()
        {
            site = string.Empty;
            name = string.Empty;
            description = string.Empty;
            type = 0;
            run = 0;
            unit = 0;
            length = 10;
            stepLength = 1;
            azimuth = 0;
            latitude = double.NaN;
            longitude = double.NaN;
            image = string.Empty;
        }

        public Tube()
        {
            Init();
        }

        /// <summary>
        /// Init runs first, so a null argument yields a tube with the default values rather than
        /// null strings.
        /// </summary>
        public Tube(Tube tube)
        {
            Init();

            if (tube != null)
            {
                site = tube.site;
                name = tube.name;
                description = tube.description;
                type = tube.type;
                run = tube.run; 
                unit = tube.unit;
                length = tube.length;
                stepLength = tube.stepLength;
                azimuth = tube.azimuth;
                latitude = tube.latitude;
                longitude = tube.longitude;
                image = tube.image;
            }
        }

        /// <summary>
        /// Sets only site, name and description; every other field keeps its Init default.
        /// </summary>
        public Tube(string site, string name, string description)
        {
            Init();
            this.site = site;
            this.name = name;
            this.description = description;
        }

        public string Site
        {
            get
            {
                return site;
            }
            set
            {
                site = value;
                OnPropertyChanged(nameof(Site));
            }
        }

        /// <summary>
        /// Name alone is the primary key (at most 32 characters), so inserting a second tube with
        /// an existing name fails even under another site. Tube2 instead keys on site plus name.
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

        public int Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
                OnPropertyChanged(nameof(Type));
            }
        }

        public int Run
        {
            get
            {
                return run;
            }
            set
            {
                run = value;
                OnPropertyChanged(nameof(Run));
            }
        }

        public int Unit
        {
            get
            {
                return unit;
            }
            set
            {
                unit = value;
                OnPropertyChanged(nameof(Unit));
            }
        }

        public double Length
        {
            get
            {
                return length;
            }
            set
            {
                length = value;
                OnPropertyChanged(nameof(Length));
            }
        }

        public double StepLength
        {
            get
            {
                return stepLength;
            }
            set
            {
                stepLength = value;
                OnPropertyChanged(nameof(StepLength));
            }
        }

        public double Azimuth
        {
            get
            {
                return azimuth;
            }
            set
            {
                azimuth = value;
                OnPropertyChanged(nameof(Azimuth));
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
        /// Computed and not stored; NaN or exactly 0 in either coordinate makes the position
        /// invalid.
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
        /// <summary>
        /// Protected, unlike the one in Site, so a derived class can raise the event for its own
        /// properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return string.Format("Site: {0}, {1}, {2}", Site, Name, Description);
        }

        public void Create()
        {
            // The row is inserted first; if that throws, the shared list is left unchanged.
            DataBase.GetConnection().Insert(this); // update

            ObservableCollection<Tube> tubes = DataBase.Get().Tubes;

            // Inserts before the first tube whose name sorts later, so the list is ordered by name
            // alone whatever the site. With names T1 and T3 and a new T2: T1 gives a result above
            // 0 and T3 one below 0, so T2 goes to index 1. If no name sorts later, the tube is
            // appended.
            int index = 0;
            for (index = 0; index < tubes.Count; index++)
            {
                int res = CompareTo(tubes[index]);

                // < 0 : this is sooner - eqeual : this is same - > 0 : version is older
                if (res < 0)
                {
                    break;
                }
            }

            tubes.Insert(index, this);
        }

        /// <summary>
        /// Site and Name are not copied, so the row keeps its key. Each of the other setters raises
        /// PropertyChanged before the single database write.
        /// </summary>
        public void Update(Tube tube)
        {
            Description = tube.Description;
            Type = tube.Type;
            Run = tube.Run;
            Unit = tube.Unit;
            Length = tube.Length;
            StepLength = tube.StepLength;
            Azimuth = tube.Azimuth;
            Latitude = tube.Latitude;
            Longitude = tube.Longitude;
            Image = tube.Image;

            DataBase.GetConnection().Update(this);
        }

        public void Delete()
        {
            // Tests are looked up by this tube's site and name, and each one is deleted before the
            // tube row itself is removed and DataBase.Get().Reaload() runs.
            ObservableCollection<Test> tests = DataBase.Get().getTests(site, this.name);

            for(int i = 0; i < tests.Count; i++)
            {
                tests[i].Delete();
            }

            DataBase.GetConnection().Delete(this);

            DataBase.Get().Reaload();
        }

        /// <summary>
        /// Compares names only and returns -1 for any object that is not a Tube.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is Tube)
            {
                return name.CompareTo(((Tube)obj).name);
            }

            return -1;
        }
    }
}
