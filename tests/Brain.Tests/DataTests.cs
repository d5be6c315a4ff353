using System;
using System.IO;
using System.Linq;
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
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "brain-tests-" + Guid.NewGuid().ToString("N"));

        protected DataFolderTest()
        {
            DataBase.Close();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        public virtual void Dispose()
        {
            DataBase.Close();
        }

        protected static InclinometricTest Survey(int number, string note)
        {
            InclinometricTest t = new InclinometricTest { Number = number, Note = note, Length = 2, StepLength = 1 };
            t.Runs = new[] { InclinometricTest.RUN.A1B1, InclinometricTest.RUN.A3B3 };
            t.Read.Add(new InclinometricTest.READ { Run = InclinometricTest.RUN.A1B1, Depth = 1, Values = new double[] { 12.5, -3.25, 18.5, 40, 12 } });
            return t;
        }
    }

    public class DataTests : DataFolderTest
    {
        [Fact]
        public void SitesStaySortedOnCreate()
        {
            foreach (string name in new[] { "Charlie", "Alpha", "b-site" })
                new Site(name, "", double.NaN, double.NaN, "").Create();

            Assert.Equal(new[] { "Alpha", "b-site", "Charlie" }, DataBase.Get().Sites.Select(s => s.Name));
            DataBase.Close();
            Assert.Equal(new[] { "Alpha", "b-site", "Charlie" }, DataBase.Get().Sites.Select(s => s.Name));
        }

        [Fact]
        public void DeletingASiteRemovesItsTubesAndSurveys()
        {
            Site s1 = new Site("S1", "", double.NaN, double.NaN, ""); s1.Create();
            Site s2 = new Site("S2", "", double.NaN, double.NaN, ""); s2.Create();
            new Tube2("S1", "T1", "").Create();
            new Tube2("S2", "T1", "").Create();
            new Test("S1", "T1", Survey(0, "a")).Create();
            new Test("S2", "T1", Survey(0, "b")).Create();

            s1.Delete();

            Assert.Equal(new[] { "S2" }, DataBase.Get().Sites.Select(s => s.Name));
            Assert.Empty(DataBase.Get().getTubes2(s1));
            Assert.Empty(DataBase.Get().getTests("S1", "T1"));
            Assert.Single(DataBase.Get().getTests("S2", "T1"));
        }

        [Fact]
        public void GetTestsReturnsOnlyThatSiteAndTube()
        {
            new Test("S1", "T1", Survey(1, "")).Create();
            new Test("S1", "T1", Survey(0, "")).Create();
            new Test("S1", "T2", Survey(2, "")).Create();
            new Test("S2", "T1", Survey(3, "")).Create();

            var tests = DataBase.Get().getTests("S1", "T1");
            Assert.Equal(new[] { 0, 1 }, tests.Select(t => t.Number));
            Assert.All(tests, t => Assert.Equal(-1, t.ReferenceNumber));
        }

        [Fact]
        public void LegacyTubeReachesTubes2AfterReopening()
        {
            Site s = new Site("S1", "", double.NaN, double.NaN, ""); s.Create();
            Tube legacy = new Tube { Site = "S1", Name = "T1", Description = "old" };
            DataBase.GetConnection().Insert(legacy);
            Assert.Empty(DataBase.Get().getTubes2(s));

            DataBase.Close();

            Tube2 migrated = Assert.Single(DataBase.Get().getTubes2(s));
            Assert.Equal("S1T1", migrated.Id);
            Assert.Equal("old", migrated.Description);
        }

        [Fact]
        public void SurveyDataRoundTripsThroughInclinometricTest()
        {
            new Test("S1", "T1", Survey(7, "nota")).Create();
            DataBase.Close();

            InclinometricTest back = new InclinometricTest(DataBase.Get().getTests("S1", "T1")[0].Data);
            Assert.Equal(7, back.Number);
            Assert.Equal("nota", back.Note);
            Assert.Equal(new[] { InclinometricTest.RUN.A1B1, InclinometricTest.RUN.A3B3 }, back.Runs);
            InclinometricTest.READ read = Assert.Single(back.Read);
            Assert.Equal(1, read.Depth);
            Assert.Equal(new double[] { 12.5, -3.25, 18.5, 40, 12 }, read.Values);
        }
    }
}
