/*
 * Checks the backup and restore flow of the synchronize page through the headless phone. Each test
 * stores sites, tubes and surveys with the data classes, drives the pages with command lines, and
 * compares the text Held builds from the database before and after. Restore queues a file path for
 * the file picker before tapping, so the restore reads that file. A failed restore must end in an
 * alert, with no exception in the phone's log.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Brain.Data;
using Xunit;

namespace Brain.Tests
{
    public class BackupTests : HostTest
    {
        /// <summary>
        /// Description and survey note are built from the site name, so Held's text shows which
        /// site a survey came back with, e.g. "S2:d-S2[T2=3 n-S2]".
        /// </summary>
        static void Store(string site, string tube, int number)
        {
            new Site(site, "d-" + site, 45.5, 11.25, "").Create();
            new Tube2(site, tube, "").Create();
            new Test(site, tube, Survey(number, "n-" + site)).Create();
        }

        /// <summary>
        /// Builds "site:description[tube=number note/...]", with sites joined by ";" and tubes by
        /// ",". Each note is decoded from the test's stored data, so a restore that loses a survey
        /// body also changes the text.
        /// </summary>
        static string Held()
        {
            DataBase db = DataBase.Get();
            return string.Join(";", db.Sites.Select(s => s.Name + ":" + s.Description + "[" + string.Join(",", db.getTubes2(s).Select(u =>
                u.Name + "=" + string.Join("/", db.getTests(s.Name, u.Name).Select(t => t.Number + " " + new InclinometricTest(t.Data).Note)))) + "]"));
        }

        // Start -> Synch -> Restore, confirmed, picking path; returns the alert's screen.
        string Restore(string path)
        {
            // The path is queued first because the picker that RESTORE opens takes the next queued
            // line.
            phone.Lines.Add(path);
            Run("tap SYNCHRONIZE", "tap RESTORE");
            return Run("answer YES");
        }

        [Fact]
        public void RestoreBringsBackWhatTheBackupHeld()
        {
            Store("S1", "T1", 0);
            Store("S2", "T2", 3);
            string before = Held();
            Assert.Equal("S1:d-S1[T1=0 n-S1];S2:d-S2[T2=3 n-S2]", before);

            string screen = Run("tap SYNCHRONIZE", "tap BACKUP");
            string file = Directory.GetFiles(Path.Combine(DataBase.Folder, "backups")).Single();
            Assert.Contains("BACKUP SAVED TO: " + file, screen);
            Run("answer OK", "back");

            // Deleting S1 after the backup means only a restore from the file can bring it back.
            DataBase.Get().Sites.First(s => s.Name == "S1").Delete();
            Assert.Equal("S2:d-S2[T2=3 n-S2]", Held());

            Assert.Contains("RESTORE COMPLETED", Restore(file));
            Run("answer OK");
            Assert.Equal(before, Held());

            // A backup cut inside its last record fails.
            string cut = Path.Combine(folder, "cut.bkp");
            // The range drops the last five bytes, so the file ends partway through its final
            // record.
            File.WriteAllBytes(cut, File.ReadAllBytes(file)[..^5]);
            // Returns to the start page, where Restore's first tap expects the SYNCHRONIZE button.
            Run("back");
            Assert.Contains("RESTORE FAILED", Restore(cut));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void RestoreWithoutABackupLeavesTheDatabase()
        {
            Store("S1", "T1", 0);
            string before = Held(), bad = Path.Combine(folder, "notes.txt");
            File.WriteAllText(bad, "hello");

            Assert.Contains("RESTORE FAILED", Restore(bad));
            Run("answer OK", "back");
            // A file that is not a backup is rejected and the stored data is left as it was.
            Assert.Equal(before, Held());

            Assert.Contains("RESTORE FAILED", Restore(""));   // picker cancelled
            Run("answer OK");
            Assert.Equal(before, Held());
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void V1BackupRestoresAndCarriesLegacyTubes()
        {
            // GONE exists before the restore and is missing afterwards, so the restore replaces
            // the database rather than adding to it.
            Store("GONE", "T1", 0);
            string file = Path.Combine(folder, "v1.bkp");
            using (FileStream f = File.Create(file))
            {
                // Builds the file by hand: a leading byte of 1, then a Version, a Site with no
                // position, an old-style Tube and a Test, each written with BinaryFormatter in
                // that order.
                f.WriteByte(1);
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(f, new Data.Version("2"));
                bf.Serialize(f, new Site("OLD", "legacy", double.NaN, double.NaN, ""));
                bf.Serialize(f, new Tube("OLD", "T9", "legacy tube"));
                bf.Serialize(f, new Test("OLD", "T9", Survey(4, "v1")));
            }

            Assert.Contains("RESTORE COMPLETED", Restore(file));
            Run("answer OK");
            // The old-style Tube comes back as a tube that getTubes2 lists, carrying survey 4 and
            // its note.
            Assert.Equal("OLD:legacy[T9=4 v1]", Held());
            Assert.Empty(phone.Exceptions);
        }
    }
}
