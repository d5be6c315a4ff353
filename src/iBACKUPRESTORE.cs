/*
 * Backs up the app's database to a byte stream and restores it from one, in either of two formats.
 * A backup starts with one version byte. Then come records in a fixed order: all Version rows,
 * then each Site followed by its tubes, each tube followed by its tests. Subclasses supply Write,
 * which receives one whole record per call, and Load, which Restore calls after the user picks a
 * file. Restoring reads the version byte, clears the database, and then merges the records in
 * stream order: a Site becomes the parent of the tubes after it, and a tube becomes the parent of
 * the tests after it. setPage must be called first, because Backup and Restore show alerts on that
 * page.
 */
using Brain.Data;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xamarin.Forms;
using Version = Brain.Data.Version;

namespace Brain
{
    /// <summary>
    /// Base for platform-specific backup and restore; the shared part is the byte format and the
    /// merge logic, and the storage is left to the subclass.
    /// </summary>
    public abstract class iBACKUPRESTORE
    {
        /// <summary>
        /// Page that hosts the alerts; it stays null until setPage is called, and Backup and
        /// Restore use it without a check.
        /// </summary>
        Page page;
        /// <summary>
        /// Location shown to the user in the message after a backup.
        /// </summary>
        protected string backupFile;
        /// <summary>
        /// Source that FromBytes and the V1/V2 decoders read from; its Position and Length are
        /// compared to detect the end, so it must be seekable.
        /// </summary>
        protected Stream streamRead;
        /// <summary>
        /// Holds whatever the file picker returned in Restore, for Load to use.
        /// </summary>
        protected object restoreFile;
        /// <summary>
        /// Receives one complete record per call: the version byte, or one serialized object.
        /// </summary>
        protected abstract bool Write(byte[] b);
        /// <summary>
        /// Called by Restore after a file is picked; its result selects the success or the failure
        /// alert.
        /// </summary>
        protected abstract bool Load();

        /// <summary>
        /// Version bytes are the first byte of every backup, and FromBytes switches on them to pick
        /// a decoder.
        /// </summary>
        const Byte VERSION_1 = 1;
        const Byte VERSION_2 = 2;

        /// <summary>
        /// Chooses only the format that ToBytes writes; restoring accepts both versions whatever
        /// this is set to.
        /// </summary>
        byte CURRENT_VERSION = VERSION_2;

        /// <summary>
        /// Tags that come before each property value in a V2 record; TYPE_LAST (0xFFFF) ends the
        /// record's property list instead of tagging a value.
        /// </summary>
        enum V2TYPE : ushort
        {
            TYPE_NONE = 0x00,
            TYPE_DATETIME = 0x01,
            TYPE_STRING = 0x02,
            TYPE_DOUBLE = 0x03,
            TYPE_BOOLEAN = 0x04,
            TYPE_INT32 = 0x05,
            TYPE_BYTES = 0x06,
            TYPE_LAST = 0xFFFF
        }

        /// <summary>
        /// First two bytes of each V2 record, telling GetObjectV2 which empty object to create;
        /// NONE is never written, because ToBytes returns null for it.
        /// </summary>
        enum V2RECORD : ushort
        {
            NONE = 0x00,
            VERSION = 0x01,
            SITE = 0x02,
            TUBE = 0x03,
            TEST = 0x04,
            TUBE2 = 0x05
        }

        /// <summary>
        /// Limits what BinaryFormatter may create while reading a V1 backup: only types from the
        /// assembly that defines Site, plus a fixed set of system value types.
        /// </summary>
        sealed class V1Binder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Looks up the name in Site's assembly first, then falls back to the
                // assembly-qualified lookup; a name that resolves nowhere throws the same error as
                // a type that is not allowed.
                Type T = typeof(Site).Assembly.GetType(typeName) ?? Type.GetType(typeName + ", " + assemblyName);
                if (T != null && IsAllowed(T)) return T;
                throw new SerializationException("BKPV1:>TYPE NOT ALLOWED:" + typeName);
            }

            /// <summary>
            /// Arrays and nullables are checked through their element or underlying type. For
            /// example, int?[] goes to int?, then to int, which is primitive and allowed. A generic
            /// List&lt;string&gt; is not an array or a nullable, is not in Site's assembly and is
            /// not in the list, so it is rejected.
            /// </summary>
            static bool IsAllowed(Type T)
            {
                if (T.IsArray) return IsAllowed(T.GetElementType());
                Type U = Nullable.GetUnderlyingType(T);
                if (U != null) return IsAllowed(U);
                if (T.Assembly == typeof(Site).Assembly) return true;
                return T.IsPrimitive || T.IsEnum || T == typeof(string) || T == typeof(DateTime)
                    || T == typeof(TimeSpan) || T == typeof(decimal) || T == typeof(Guid);
            }
        }

        /// <summary>
        /// Must be called before Backup or Restore.
        /// </summary>
        public void setPage(Page page) 
        { 
            this.page = page; 
        }

        /// <summary>
        /// Each object is serialized on its own with BinaryFormatter, and each result goes to a
        /// separate Write call, so the reader can deserialize object by object. Errors are caught
        /// per site, per tube and per test, and only logged. A failing test is skipped, a failing
        /// tube loses its tests, and a failing site loses all its tubes, while the rest of the
        /// backup goes on. The method returns false only when there is no database.
        /// </summary>
        private bool ToBytesV1()
        {
            DataBase DB = DataBase.Get();

            if (DB == null) return false;

            // The version byte goes first, so FromBytes can choose FromBytesV1.
            Write(new byte[] { VERSION_1 });

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream mem = null;
            if (DB.Versions != null)
                foreach (Version V in DB.Versions)
                {
                    // A fresh stream for each object keeps every Write call to exactly one
                    // serialized object.
                    mem = new MemoryStream();
                    bf.Serialize(mem, V);
                    mem.Flush();
                    Write(mem.ToArray());
                }

            foreach (Site S in DB.Sites)
            {
                try 
                {
                    mem = new MemoryStream();
                    bf.Serialize(mem, S);
                    mem.Flush();
                    Write(mem.ToArray());

                    // Tubes come from the V1 tube list here; the V2 writer uses getTubes2 instead.
                    foreach (Tube T in DB.getTubes(S))
                    {
                        try
                        {
                            mem = new MemoryStream();
                            bf.Serialize(mem, T);
                            mem.Flush();
                            Write(mem.ToArray());

                            foreach (Test E in DB.getTests(S.Name, T.Name))
                            {
                                try
                                {
                                    mem = new MemoryStream();
                                    bf.Serialize(mem, E);
                                    mem.Flush();
                                    Write(mem.ToArray());
                                }
                                catch (Exception ex) { Console.WriteLine(ex.Message); }
                            }
                        }
                        catch (Exception ex) { Console.WriteLine(ex.Message); }
                    }
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }

            return true;
        }

        /// <summary>
        /// Encodes one object as a V2 record, or returns null if its type has no record tag. The
        /// if-checks are not exclusive, so the last one that matches wins.
        /// </summary>
        private byte[] ToBytes(object O)
        {
            V2RECORD R = V2RECORD.NONE;
            if (O is Version) R = V2RECORD.VERSION;
            if (O is Site) R = V2RECORD.SITE;
            if (O is Tube) R = V2RECORD.TUBE;
            if (O is Test) R = V2RECORD.TEST;
            if (O is Tube2) R = V2RECORD.TUBE2;

            if (R == V2RECORD.NONE) return null;
            Console.WriteLine("BKPV2:>OBJECT " + R.ToString());

            var buffer = new System.Collections.Generic.List<byte>();
            // The record tag comes first, as two bytes in BitConverter's machine byte order, as do
            // all lengths and numbers below.
            buffer.AddRange(BitConverter.GetBytes((ushort)R));

            foreach (PropertyInfo P in O.GetType().GetProperties())
            {
                // Nullable properties are handled through their underlying type, so an int?
                // property takes the int branch.
                Type T = Nullable.GetUnderlyingType(P.PropertyType) ?? P.PropertyType;
                // Ignored, read-only and write-only properties are left out. SetPropertyValue
                // applies the same filter, so every written field can be set again on restore.
                if (P.GetCustomAttributes(false).Any(an => an is SQLite.IgnoreAttribute))
                    continue;
                if (!P.CanWrite) continue;
                if (!P.CanRead) continue;

                byte[] N = System.Text.Encoding.UTF8.GetBytes(P.Name);
                V2TYPE VT = V2TYPE.TYPE_NONE;
                byte[] V = null;

                if (T == typeof(DateTime))
                {
                    DateTime VDT = (DateTime)P.GetValue(O, null);
                    VT = V2TYPE.TYPE_DATETIME;
                    V = BitConverter.GetBytes(VDT.Ticks);
                }
                if (T == typeof(string))
                {
                    string VS = (string)P.GetValue(O, null);
                    // A null string is stored as empty, so it comes back as "" and not as null.
                    if (VS == null) VS = string.Empty;
                    VT = V2TYPE.TYPE_STRING;
                    V = System.Text.Encoding.UTF8.GetBytes(VS);
                }
                if (T == typeof(double))
                {
                    double VD = (double)P.GetValue(O, null);
                    VT = V2TYPE.TYPE_DOUBLE;
                    V = BitConverter.GetBytes(VD);
                }
                if (T == typeof(bool))
                {
                    bool VB = (bool)P.GetValue(O, null);
                    VT = V2TYPE.TYPE_BOOLEAN;
                    V = BitConverter.GetBytes(VB);
                }
                if (T == typeof(int))
                {
                    int VI = (int)P.GetValue(O, null);
                    VT = V2TYPE.TYPE_INT32;
                    V = BitConverter.GetBytes(VI);
                }
                if (T == typeof(byte[]))
                {
                    byte[] VBA = (byte[])P.GetValue(O, null);
                    // A null byte array is left out of the record entirely, so on restore the
                    // property keeps the default of a new object.
                    if (VBA == null) continue;
                    VT = V2TYPE.TYPE_BYTES;
                    V = VBA;
                }
                // Any other type, including long, float and enums, is logged and not written, so
                // it will hold its default after a restore.
                if (VT == V2TYPE.TYPE_NONE)
                {
                    Console.WriteLine("BKPV2:>TYPE NOT IMPLEMENTED:" + T.ToString());
                    continue;
                }

                Console.WriteLine("BKPV2:>" + P.Name + " " + VT.ToString() + " " + V.Length.ToString());
                // Field layout: type (2 bytes), name length (4), UTF-8 name, value length (4),
                // value. For example, on a little-endian machine a bool property "On" set to true
                // becomes 05 00, 02 00 00 00, 'O' 'n', 01 00 00 00, 01, which is 13 bytes.
                buffer.AddRange(BitConverter.GetBytes((ushort)VT));

                buffer.AddRange(BitConverter.GetBytes((uint)N.Length));
                buffer.AddRange(N);
                buffer.AddRange(BitConverter.GetBytes((uint)V.Length));
                buffer.AddRange(V);
            }

            // The terminator lets GetObjectV2 know where a record ends without any record length
            // being stored.
            buffer.AddRange(BitConverter.GetBytes((ushort)V2TYPE.TYPE_LAST));

            return buffer.ToArray();
        }

        /// <summary>
        /// Walks the same order as ToBytesV1, but writes tubes from getTubes2 as TUBE2 records, and
        /// writes each object as a reflection-built V2 record instead of a BinaryFormatter blob. It
        /// has the same per-site, per-tube and per-test error handling, and returns false only when
        /// there is no database.
        /// </summary>
        private bool ToBytesV2()
        {
            Console.WriteLine("BKPV2:>STARTED");
            DataBase DB = DataBase.Get();

            if (DB == null) return false;
            // The leading version byte is written once, before any record.
            Write(new byte[] { VERSION_2 });

            if (DB.Versions != null)
                foreach (Version V in DB.Versions)
                {
                    Write(ToBytes(V));
                }

            foreach (Site S in DB.Sites)
            {

                try
                {
                    Write(ToBytes(S));

                    foreach (Tube2 T in DB.getTubes2(S))
                    {
                        try
                        {
                            Write(ToBytes(T));

                            foreach (Test E in DB.getTests(S.Name, T.Name))
                            {
                                try
                                {
                                    Write(ToBytes(E));
                                }
                                catch (Exception ex) { Console.WriteLine(ex.Message); }
                            }
                        }
                        catch (Exception ex) { Console.WriteLine(ex.Message); }
                    }
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }

            Console.WriteLine("BKPV2:>END");
            return true;
        }

        /// <summary>
        /// Writes a complete backup in the format chosen by CURRENT_VERSION; it returns false for
        /// an unknown version without writing anything.
        /// </summary>
        protected bool ToBytes()
        {
            switch (CURRENT_VERSION)
            {
                case VERSION_1: return ToBytesV1();
                case VERSION_2: return ToBytesV2();
            }

            return false;
        }

        /// <summary>
        /// The base version does nothing and reports failure.
        /// </summary>
        protected virtual bool DoBackup(Stream f)
        {
            return false;
        }

        /// <summary>
        /// The base version only tells the user where the backup was saved, using the backupFile
        /// field; it is async void, so callers cannot await it or catch its errors.
        /// </summary>
        public virtual async void Backup()
        {
            TranslateExtension te = new TranslateExtension();
            await page.DisplayAlert(te.MyGetString("msgInfo"), te.MyGetString("msgBackupSaved") + backupFile, te.MyGetString("msgOk"));
        }

        /// <summary>
        /// Clears the database and then reads BinaryFormatter objects until the stream is
        /// exhausted, merging each one by type. The last Site and Tube read act as parents, so a
        /// Tube is added only after a Site, and a Test only after both. Objects that arrive before
        /// their parent are skipped. The database is closed when the end is reached. Any exception
        /// that escapes makes the method return false.
        /// </summary>
        private bool FromBytesV1()
        {
            BinaryFormatter bf = new BinaryFormatter();
            // The binder makes any type outside the allowed set fail deserialization; that failure
            // ends the restore through the outer catch.
            bf.Binder = new V1Binder();
            object O = null;

            Version V = null;
            Site S = null;
            Tube T = null;
            Test E = null;
            bool CNT = true;
            
            try
            {
                // The clear must succeed before anything is read, so a failed clear stops the
                // restore before the stream is touched.
                if (!DataBase.Get().Clear(true)) return false;

                while (true)
                {
                    if (streamRead.Position == streamRead.Length)
                    {
                        DataBase.Close();
                        return true;
                    }

                    O = bf.Deserialize(streamRead);
                    if (O == null) return true;

                    // A Version is created only if no stored Version has the same Current value.
                    if (O is Version)
                    {
                        V = (Version)O;
                        CNT = true;

                        foreach (Version KV in DataBase.Get().Versions)
                        {
                            if (KV.Current == V.Current)
                            {
                                CNT = false;
                                break;
                            }
                        }
                        if (CNT) V.Create();
                        continue;
                    }

                    // Sites are matched by name, ignoring case: a match is updated in place,
                    // otherwise the Site is created. Either way the Site becomes the parent for
                    // the records that follow.
                    if (O is Site)
                    {
                        S = (Site)O;
                        try
                        {
                            CNT = true;
                            foreach (Site KS in DataBase.Get().Sites)
                            {
                                if (KS.Name.ToUpper().Equals(S.Name.ToUpper()))
                                {
                                    KS.Update(S);
                                    CNT = false;
                                    break;
                                }
                            }
                            if (CNT) S.Create();
                            continue;
                        }
                        catch (Exception ex) { Console.WriteLine(ex.Message); S = null; }
                    }

                    if (S != null)
                    {
                        if (O is Tube)
                        {
                            T = (Tube)O;
                            try
                            {
                                CNT = true;
                                foreach (Tube KT in DataBase.Get().getTubes(S))
                                {
                                    // Tubes are matched by name, ignoring case, only among the
                                    // tubes of the current Site.
                                    if (KT.Name.ToUpper().Equals(T.Name.ToUpper()))
                                    {
                                        KT.Update(T);
                                        CNT = false;
                                        break;
                                    }
                                }
                                if (CNT) T.Create();
                                continue;
                            }
                            catch (Exception ex) { Console.WriteLine(ex.Message); T = null; }
                        }
                    }

                    if (S != null)
                    {
                        if (T != null)
                        {
                            if (O is Test)
                            {
                                E = (Test)O;
                                try
                                {
                                    CNT = true;
                                    foreach (Test KE in DataBase.Get().getTests(S.Name, T.Name))
                                    {
                                        // A Test counts as a duplicate when a Test with the same
                                        // When value already exists under the current Site and
                                        // Tube; duplicates are not created again.
                                        if (KE.When.Equals(E.When))
                                        {
                                            CNT = false;
                                            break;
                                        }
                                    }
                                    if (CNT) E.Create();
                                }
                                catch (Exception ex) { Console.WriteLine(ex.Message); E = null; }
                            }
                        }
                    }
                }

            }
            catch (Exception ex) { Console.WriteLine(ex.Message); return false; }
        }

        /// <summary>
        /// Finds the property whose name matches exactly, with case, using the same filter as
        /// ToBytes, and converts the raw bytes according to the tag. It returns false when no
        /// property matches or the tag is not handled, and GetObjectV2 ignores that result, so
        /// unknown fields in a file are skipped. A tag that does not fit the property's type makes
        /// SetValue throw.
        /// </summary>
        bool SetPropertyValue(object O, string P, V2TYPE T, byte[] V)
        {
            foreach (PropertyInfo PIF in O.GetType().GetProperties())
            {
                if (PIF.GetCustomAttributes(false).Any(an => an is SQLite.IgnoreAttribute))
                    continue;
                if (!PIF.CanWrite) continue;
                if (!PIF.CanRead) continue;

                if (!PIF.Name.Equals(P)) continue;

                switch(T)
                {
                    case V2TYPE.TYPE_DATETIME:
                        // Only Ticks were stored, so the restored DateTime has Kind Unspecified.
                        DateTime VDT = new DateTime(BitConverter.ToInt64(V, 0));
                        PIF.SetValue(O, VDT);
                        return true;
                   case V2TYPE.TYPE_BOOLEAN:
                        bool VB  = BitConverter.ToBoolean(V, 0);
                        PIF.SetValue(O, VB);
                        return true;
                    case V2TYPE.TYPE_DOUBLE:
                        double VD = BitConverter.ToDouble(V, 0);
                        PIF.SetValue(O, VD);
                        return true;
                    case V2TYPE.TYPE_STRING:
                        // An empty value stands for the null-or-empty string that ToBytes wrote.
                        string VS = V.Length == 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(V);
                        PIF.SetValue(O, VS);
                        return true;
                    case V2TYPE.TYPE_INT32:
                        int VI = BitConverter.ToInt32(V, 0);
                        PIF.SetValue(O, VI);
                        return true;
                    case V2TYPE.TYPE_BYTES:
                        PIF.SetValue(O, V);
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads one V2 record from the current position: a record tag, then fields until
        /// TYPE_LAST. It returns null for an unknown record tag, for a stream that ends before a
        /// field tag, or for any exception, such as a property type mismatch. FromBytesV2 treats
        /// that null as a failed restore.
        /// </summary>
        private object GetObjectV2()
        {
            var bytes = new byte[0];
            try
            {
                bytes = new byte[2];
                streamRead.Read(bytes, 0, bytes.Length);
                V2RECORD R = (V2RECORD)BitConverter.ToUInt16(bytes, 0);
                object O = null;
                switch (R)
                {
                    // A new object is created for each record, so a property that is missing from
                    // the record keeps that object's default value.
                    case V2RECORD.VERSION: O = new Version(); break;
                    case V2RECORD.SITE: O = new Site(); break;
                    case V2RECORD.TUBE: O = new Tube(); break;
                    case V2RECORD.TEST: O = new Test(); break;
                    case V2RECORD.TUBE2: O = new Tube2(); break;
                }
                if (O == null) return null;
                while (true)
                {
                    bytes = new byte[2];
                    // A file that ends inside a record has no end marker: the record is not read.
                    if (streamRead.Read(bytes, 0, bytes.Length) < bytes.Length) return null;
                    V2TYPE T = (V2TYPE)BitConverter.ToUInt16(bytes, 0);
                    if (T == V2TYPE.TYPE_LAST)
                        return O;

                    // Each length is read before its bytes, so the buffer for the name and then
                    // the value is sized exactly to what was written.
                    bytes = new byte[4];
                    streamRead.Read(bytes, 0, bytes.Length);
                    UInt32 LN = BitConverter.ToUInt32(bytes, 0);
                    bytes = new byte[LN];
                    streamRead.Read(bytes, 0, bytes.Length);
                    var N = System.Text.Encoding.UTF8.GetString(bytes);

                    bytes = new byte[4];
                    streamRead.Read(bytes, 0, bytes.Length);
                    UInt32 LV = BitConverter.ToUInt32(bytes, 0);
                    bytes = new byte[LV];
                    streamRead.Read(bytes, 0, bytes.Length);
                    // Fields are applied in file order, so a repeated name would leave the last
                    // value on the property.
                    SetPropertyValue(O, N, T, bytes);
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); return null; }
        }

        /// <summary>
        /// Works like FromBytesV1 over V2 records, with Tube2 handled as a second tube kind that
        /// matches by name within the current Site. Tests go to the latest Tube2 once any has been
        /// read, even if a plain Tube came after it; otherwise they go to the latest Tube. An
        /// unreadable record closes the database and returns false; reaching the end closes it and
        /// returns true.
        /// </summary>
        private bool FromBytesV2()
        {
            object O = null;

            Version V = null;
            Site S = null;
            Tube T = null;
            Test E = null;
            bool CNT = true;
            Tube2 T2 = null;

            try
            {
                // Same precondition as V1: the database must clear successfully before any record
                // is read.
                if (!DataBase.Get().Clear(true)) return false;

                while (true)
                {
                    // End of stream between records is the normal way out; the check is made
                    // before each record, so an empty body after the version byte still counts as
                    // success.
                    if (streamRead.Position == streamRead.Length)
                    {
                        DataBase.Close();
                        return true;
                    }

                    O = GetObjectV2();
                    // A record that cannot be read ends the restore as failed.
                    if (O == null)
                    {
                        DataBase.Close();
                        return false;
                    }

                    if (O is Version)
                    {
                        V = (Version)O;
                        CNT = true;

                        foreach (Version KV in DataBase.Get().Versions)
                        {
                            if (KV.Current == V.Current)
                            {
                                CNT = false;
                                break;
                            }
                        }
                        if (CNT) V.Create();
                        continue;
                    }


                    // The same case-insensitive name merge as V1; the Site becomes the parent for
                    // the tubes and tests that follow.
                    if (O is Site)
                    {
                        S = (Site)O;
                        try
                        {
                            CNT = true;
                            foreach (Site KS in DataBase.Get().Sites)
                            {
                                if (KS.Name.ToUpper().Equals(S.Name.ToUpper()))
                                {
                                    KS.Update(S);
                                    CNT = false;
                                    break;
                                }
                            }
                            if (CNT) S.Create();
                            continue;
                        }
                        catch (Exception ex) { Console.WriteLine(ex.Message); S = null; }
                    }

                    if (S != null)
                    {
                        if (O is Tube)
                        {
                            T = (Tube)O;
                            try
                            {
                                CNT = true;
                                foreach (Tube KT in DataBase.Get().getTubes(S))
                                {
                                    if (KT.Name.ToUpper().Equals(T.Name.ToUpper()))
                                    {
                                        KT.Update(T);
                                        CNT = false;
                                        break;
                                    }
                                }
                                if (CNT) T.Create();
                                continue;
                            }
                            catch (Exception ex) { Console.WriteLine(ex.Message); T = null; }
                        }

                        // Tube2 records are matched against getTubes2 of the current Site,
                        // ignoring case, just as Tube records are matched against getTubes.
                        if (O is Tube2)
                        {
                            T2 = (Tube2)O;
                            try
                            {
                                CNT = true;
                                foreach (Tube2 KT in DataBase.Get().getTubes2(S))
                                {
                                    if (KT.Name.ToUpper().Equals(T2.Name.ToUpper()))
                                    {
                                        KT.Update(T2);
                                        CNT = false;
                                        break;
                                    }
                                }
                                if (CNT) T2.Create(); 
                                continue;
                            }
                            catch (Exception ex) { Console.WriteLine(ex.Message); T2 = null; }
                        }


                        // This branch comes before the plain Tube branch and ends with continue,
                        // so a Test never reaches the Tube branch while T2 is set.
                        if (T2 != null && O is Test)
                        {
                            E = (Test)O;
                            try
                            {
                                CNT = true;
                                // Duplicate tests are detected by equal When values under the
                                // current Site and Tube2.
                                foreach (Test KE in DataBase.Get().getTests(S.Name, T2.Name))
                                {
                                    if (KE.When.Equals(E.When))
                                    {
                                        CNT = false;
                                        break;
                                    }
                                }
                                if (CNT) E.Create();
                                continue;
                            }
                            catch (Exception ex) { Console.WriteLine(ex.Message); E = null; }
                        }
                    }

                    // Reached only while no Tube2 is held, either because none has been read yet
                    // or because the last one failed.
                    if (S != null)
                    {
                        if (T != null)
                        {
                            if (O is Test)
                            {
                                E = (Test)O;
                                try
                                {
                                    CNT = true;
                                    foreach (Test KE in DataBase.Get().getTests(S.Name, T.Name))
                                    {
                                        if (KE.When.Equals(E.When))
                                        {
                                            CNT = false;
                                            break;
                                        }
                                    }
                                    if (CNT) E.Create();
                                }
                                catch (Exception ex) { Console.WriteLine(ex.Message); E = null; }
                            }
                        }
                    }
                }

            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the leading version byte and hands the rest of streamRead to the matching decoder.
        /// A stream that is already at its end gives -1, which falls to default and fails.
        /// </summary>
        protected bool FromBytes()
        {
            try
            {
                switch (streamRead.ReadByte())
                {
                    case VERSION_1: return FromBytesV1();
                    case VERSION_2: return FromBytesV2();
                    default: return false;
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); return false; }
        }

        /// <summary>
        /// Asks for confirmation, lets the user pick a file, stores the picker's result in
        /// restoreFile, then runs Load and reports its outcome. Saying No does nothing and shows no
        /// further alert.
        /// </summary>
        public virtual async void Restore()
        {
            TranslateExtension te = new TranslateExtension();
            bool confirmed = await page.DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgRESTORE"), te.MyGetString("msgYes"), te.MyGetString("msgNo"));
            if (confirmed)
            {
                // The picked file is stored in a field instead of being passed as an argument, so
                // Load must read it from restoreFile.
                restoreFile = await Plugin.FilePicker.CrossFilePicker.Current.PickFile();
                if (Load())
                    await page.DisplayAlert(te.MyGetString("msgInfo"), te.MyGetString("msgRESTOREOK"), te.MyGetString("msgOk"));
                else
                    await page.DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgRESTOREKO"), te.MyGetString("msgOk"));
            }

        }
    }
}
