/*
 * Gives each test its own empty data folder and a closed database, and builds a small two-run
 * survey for tests to store. The assembly attribute makes tests run one at a time, because they
 * share environment variables and the static database.
 */
using System;
using System.IO;
using Brain.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brain.Tests
{
    /// <summary>
    /// Points the app's data folder at a fresh temporary folder, with the database closed.
    /// </summary>
    public abstract class DataFolderTest : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps different tests' folders apart.
        /// </summary>
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "brain-tests-" + Guid.NewGuid().ToString("N"));

        protected DataFolderTest()
        {
            DataBase.Close();
            // Closing first means the next DataBase.Get opens in the folder this variable now
            // points to.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        public virtual void Dispose()
        {
            DataBase.Close();
        }

        protected static InclinometricTest Survey(int number, string note)
        {
            // A single A1B1 read at depth 1 with five values. The number and note are what the
            // backup tests compare.
            InclinometricTest t = new InclinometricTest { Number = number, Note = note, Length = 2, StepLength = 1 };
            t.Runs = new[] { InclinometricTest.RUN.A1B1, InclinometricTest.RUN.A3B3 };
            t.Read.Add(new InclinometricTest.READ { Run = InclinometricTest.RUN.A1B1, Depth = 1, Values = new double[] { 12.5, -3.25, 18.5, 40, 12 } });
            return t;
        }
    }
}
