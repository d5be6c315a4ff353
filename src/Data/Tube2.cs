/*
 * Defines a second tube record in the TUBES2 table. Unlike Tube, it is keyed by an Id built from
 * the site and name joined together. It keeps DataBase.Get().Tubes2 sorted by name alongside the
 * table, and it can be copied from another Tube2 or converted from a Tube, carrying over every
 * field. Setters raise PropertyChanged for binding. Create recomputes the Id, inserts the row and
 * places the object in the shared list; Update copies the editable fields and writes the row;
 * Delete removes the matching tests first.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

using SQLite;

namespace Brain.Data
{
    [Table("TUBES2")]
    [Serializable]
    public class Tube2 : INotifyPropertyChanged, IComparable
    {
        /// <summary>
        /// Primary key, built as the site followed by the name with no separator: site "S1" and
        /// name "T2" give "S1T2".
        /// </summary>
        private string id;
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
        /// Defaults shared by all constructors: empty Id and strings, zero codes, length 10, step
        /// length 1, azimuth 0 and NaN coordinates.
        /// </summary>
        private void Init()
        {
            id = string.Empty;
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

        public Tube2()
        {
            Init();
        }

        /// <summary>
        /// Copies the stored Id as it is instead of recomputing it; a null argument leaves the Init
        /// defaults in place.
        /// </summary>
        public Tube2(Tube2 tube)
        {
            Init();

            if(tube != null)
            {
                id = tube.id;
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
        /// Converts a Tube field by field, building the Id from its Site and Name in the same way
        /// Create builds it.
        /// </summary>
        public Tube2(Tube tube)
        {
            Init();

            if (tube != null)
            {
                id = tube.Site + tube.Name;
                site = tube.Site;
                name = tube.Name;
                description = tube.Description;
                type = tube.Type;
                run = tube.Run;
                unit = tube.Unit;
                length = tube.Length;
                stepLength = tube.StepLength;
                azimuth = tube.Azimuth;
                latitude = tube.Latitude;
                longitude = tube.Longitude;
                image = tube.Image;
            }
        }

        /// <summary>
        /// The Id is computed here from the given site and name; later changes to Site or Name do
        /// not update it until Create runs.
        /// </summary>
        public Tube2(string site, string name, string description)
        {
            Init();
            id = site + name;
            this.site = site;
            this.name = name;
            this.description = description;
        }

        /// <summary>
        /// Primary key with no length limit. Name is not a key in this table, so the same name can
        /// be stored under different sites as separate Ids.
        /// </summary>
        [PrimaryKey]
        public string Id
        {
            get
            {
                return id;
            }
            // Setting Id directly does not change Site or Name, and Create overwrites it anyway.
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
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
        /// Not stored; NaN or exactly 0 in either coordinate makes it false.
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
            // Recomputes the key right before insertion so that edits to Site or Name made after
            // construction are reflected; a null site or name is concatenated as empty.
            id = site + name;

            DataBase.GetConnection().Insert(this); // update

            // The shared list is ordered by Name only, not by Id, so tubes from different sites
            // interleave by name.
            ObservableCollection<Tube2> tubes = DataBase.Get().Tubes2;

            // Inserts before the first entry whose name sorts later. With names A and C and a new
            // B, A gives a result above 0 and C one below 0, so B lands at index 1; otherwise the
            // tube is appended.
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
        /// Id, Site and Name are left as they are, so the write targets the same row; each of the
        /// other setters raises PropertyChanged first.
        /// </summary>
        public void Update(Tube2 tube)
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

        /// <summary>
        /// Matching tests, found by site and name, are deleted before the row itself; the lists
        /// are then reloaded.
        /// </summary>
        public void Delete()
        {
            ObservableCollection<Test> tests = DataBase.Get().getTests(site, this.name);

            for (int i = 0; i < tests.Count; i++)
            {
                tests[i].Delete();
            }

            DataBase.GetConnection().Delete(this);

            DataBase.Get().Reaload();
        }

        /// <summary>
        /// Orders by name only and returns -1 for anything that is not a Tube2.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is Tube2)
            {
                return name.CompareTo(((Tube2)obj).name);
            }

            return -1;
        }
    }
}
