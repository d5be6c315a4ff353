using System;
using System.IO;
using Brain.Data;
using Xamarin.Forms;

[assembly: Dependency(typeof(Brain.Sharing))]
namespace Brain
{
    /// <summary>
    /// The platform's share service: the export is written to the exports folder of the app's
    /// data folder and the file is handed on to the system.
    /// </summary>
    public class Sharing : iSHARING
    {
        protected override void Share(Site s, Tube2 u, Test t, Test r, string content)
        {
            string folder = Path.Combine(DataBase.Folder, "exports");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, FixFileName(s.Name + "_" + u.Name + "_" + t.Number) + (content.StartsWith("<") ? ".xml" : ".txt"));
            File.WriteAllText(file, content);
#pragma warning disable CS0618 // Il tipo o il membro è obsoleto
            Device.OpenUri(new Uri(file));
#pragma warning restore CS0618 // Il tipo o il membro è obsoleto
        }
    }
}
