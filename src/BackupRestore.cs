using System;
using System.IO;
using Brain.Data;
using Plugin.FilePicker.Abstractions;
using Xamarin.Forms;

[assembly: Dependency(typeof(Brain.BackupRestore))]
namespace Brain
{
    /// <summary>
    /// The platform's backup service: backups are files in the backups folder of the app's data
    /// folder; a restore reads the file chosen with the file picker.
    /// </summary>
    public class BackupRestore : iBACKUPRESTORE
    {
        private MemoryStream streamWrite;

        protected override bool Write(byte[] b)
        {
            streamWrite.Write(b, 0, b.Length);
            return true;
        }

        /// <summary>
        /// The records are collected in memory and the file is written once, at the end.
        /// </summary>
        public override void Backup()
        {
            string folder = Path.Combine(DataBase.Folder, "backups");
            Directory.CreateDirectory(folder);
            backupFile = Path.Combine(folder, "brain_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bkp");
            streamWrite = new MemoryStream();
            ToBytes();
            File.WriteAllBytes(backupFile, streamWrite.ToArray());
            base.Backup();
        }

        protected override bool Load()
        {
            if (!(restoreFile is FileData file)) return false;
            try
            {
                using (streamRead = new MemoryStream(file.DataArray))
                {
                    return FromBytes();
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
