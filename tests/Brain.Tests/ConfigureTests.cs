/*
 * Tests the configuration pages that create, edit and delete sites and tubes, and the pickers that
 * show their photos. Commands type into named entries, pick values and answer alerts. The results
 * are then read back from DataBase and compared with expected Tube2 rows or name lists. Positions
 * come from the BRAIN_POSITION variable that HostTest sets, and photo paths are queued in
 * phone.Lines for the photo picker.
 */
using System;
using System.Linq;
using Brain.Data;
using Xunit;

namespace Brain.Tests
{
    public class ConfigureTests : HostTest
    {
        /// <summary>
        /// Turns a tube into an array of its stored fields, so Assert.Equal can compare tubes field
        /// by field.
        /// </summary>
        static object[] Row(Tube2 t) => new object[] { t.Id, t.Description, t.Type, t.Run, t.Unit, t.Length, t.StepLength, t.Latitude, t.Longitude, t.Image };

        string BackTo(string page)
        {
            // Presses back at most three times and stops once the screen header names the page.
            // The screen is returned either way, so a caller that lands elsewhere still sees where
            // it ended.
            for (int i = 0; i < 3 && !phone.Screen().Contains("== " + page); i++) Run("back");
            return phone.Screen();
        }

        [Fact]
        public void SitesAndTubesAreCreatedEditedAndDeleted()
        {
            Run("tap START", "tap iConfiguration", "tap SITES", "tap NEW SITE", "set edtName Beta", "set edtDescription north", "tap btnPosition");
            // Queued before the photo button is tapped, so the photo picker returns this path.
            phone.Lines.Add("/photos/beta.jpg");
            string sites = Run("tap btnPhoto", "tap OK", "tap NEW SITE", "set edtName Alpha", "tap OK");
            Assert.Contains("row 0: Alpha | [EDIT]\n  row 1: Beta | north | [EDIT]", sites);

            // The T-REX type with run choice 1 and a tapped position is stored as Run 5 with the
            // BRAIN_POSITION coordinates, as the expected row below shows.
            Run("back", "tap TUBES", "row 1", "tap NEW TUBE", "set edtName T2", "set edtLength 20", "pick pTestType T-REX", "pick pRun 1", "tap btnPosition", "tap OK");
            string tubes = Run("tap NEW TUBE", "set edtName T1", "pick pType HORIZONTAL", "pick pUnit FEET", "set edtLength 5", "set edtStepLength 0.5", "tap OK");
            Assert.Contains("row 0: T1 {Edit}\n  row 1: T2 {Edit}", tubes);
            Assert.Contains("row 1: T2 | deep {Edit}", Run("action 1 Edit", "set edtDescription deep", "tap OK"));
            // T1 never had its position set, so it keeps the Tube2 defaults for latitude and
            // longitude. HORIZONTAL and FEET are stored as code 1.
            Assert.Equal(new[] {
                Row(new Tube2("Beta", "T1", "") { Type = 1, Unit = 1, Length = 5, StepLength = 0.5 }),
                Row(new Tube2("Beta", "T2", "deep") { Run = 5, Length = 20, Latitude = 45.5, Longitude = 11.25 }) },
                DataBase.Get().getTubes2(DataBase.Get().Sites[1]).Select(Row));
            Assert.DoesNotContain("row 1", Run("action 1 Edit", "tap DELETE", "answer YES"));
            // A tube's id is the site name followed by the tube name.
            Assert.Equal(new[] { "BetaT1" }, DataBase.Get().Tubes2.Select(t => t.Id));

            // A survey under Beta/T1 lets the site deletion below show that the site's tubes and
            // tests go with it.
            new Test("Beta", "T1", Survey(0, "")).Create();
            BackTo("Configuration");
            Run("tap SITES", "rowtap 0 EDIT");
            // Renaming an existing site is refused as a command error. phone.Run is called
            // directly because Run would fail the test on that error.
            Assert.StartsWith("error:", phone.Run("set edtName Zeta"));
            Run("set edtDescription south", "tap OK", "rowtap 1 EDIT");
            Assert.Contains("alert: WARNING / DELETE THIS SITE? [YES | NO]", Run("tap DELETE"));
            Assert.Contains("row 0: Alpha | south | [EDIT]\n  row 1: Beta", Run("answer NO", "tap CANCEL"));
            Assert.DoesNotContain("row 1", Run("rowtap 1 EDIT", "tap DELETE", "answer YES"));

            // Closing and reopening the database shows that the edits and deletions were written
            // to storage.
            DataBase.Close();
            Assert.Equal(new[] { "Alpha:south" }, DataBase.Get().Sites.Select(s => s.Name + ":" + s.Description));
            Assert.Empty(DataBase.Get().Tubes2);
            Assert.Empty(DataBase.Get().getTests("Beta", "T1"));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void SiteNamesMustBeGivenAndNew()
        {
            Run("tap START", "tap iConfiguration", "tap SITES", "tap NEW SITE");
            Assert.Contains("alert: WARNING / NAME NOT VALID [OK]", Run("tap OK"));
            Run("answer OK", "tap CANCEL");
            Assert.Empty(DataBase.Get().Sites);

            Run("tap NEW SITE", "set edtName Beta", "tap OK", "tap NEW SITE", "set edtName BETA");
            // Names are compared without regard to case, so BETA clashes with Beta and the edit
            // page stays open.
            Assert.Contains("alert: WARNING / THIS NAME IS ALREADY IN USE [OK]", Run("tap OK"));
            Assert.Contains("== pageConfigureSitesEdit", Run("answer OK"));
            Assert.Equal(new[] { "Beta" }, DataBase.Get().Sites.Select(s => s.Name));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void TubeNamesAreUniquePerSiteAndTheStepFitsTheLength()
        {
            Run("tap START", "tap iConfiguration", "tap SITES");
            foreach (string site in new[] { "S1", "S2" }) Run("tap NEW SITE", "set edtName " + site, "tap OK");
            Run("back", "tap TUBES", "row 0", "tap NEW TUBE", "set edtName T1", "tap OK", "tap NEW TUBE", "set edtName t1");
            Assert.Contains("alert: WARNING / THIS NAME IS ALREADY IN USE [OK]", Run("tap OK"));
            Run("answer OK", "set edtName T2", "set edtLength 5", "set edtStepLength 6");
            // A step of 6 is longer than the tube's length of 5 and is rejected.
            Assert.Contains("alert: WARNING / STEP LENGTH NOT VALID [OK]", Run("tap OK"));
            Run("answer OK", "tap CANCEL");
            BackTo("pageSelectSite");
            // T1 is accepted again under S2, so tube names only need to be unique within a site.
            Run("row 1", "tap NEW TUBE", "set edtName T1", "tap OK");

            Assert.Equal(new[] { "S1T1", "S2T1" }, DataBase.Get().Tubes2.Select(t => t.Id).OrderBy(i => i));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void PhotosInTheSiteAndTubePickersOpen()
        {
            new Site("S1", "hill", double.NaN, double.NaN, "/photos/s1.jpg").Create();
            new Tube2("S1", "T1", "deep") { Image = "/photos/t1.jpg" }.Create();

            string image = Run("tap START", "tap iBrowseReadings", "rowtap 0 iPhoto");
            // The photo button on a list row opens a modal page with the item's name, description
            // and image path.
            Assert.Contains("== pageShowImage (modal)", image);
            Assert.Contains("lName: S1\nlabel lDescription: hill\nimage iImage: /photos/s1.jpg", image);
            image = Run("tap BACK", "row 0", "rowtap 0 iPhoto");
            Assert.Contains("lName: T1\nlabel lDescription: deep\nimage iImage: /photos/t1.jpg", image);
            Assert.Contains("== pageSelectTube", Run("tap BACK"));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void WithoutAPositionThePagesCarryOn()
        {
            // With no position available, each page that wants one shows an alert, answered with
            // CLOSE, and saving still works.
            Environment.SetEnvironmentVariable("BRAIN_POSITION", null);
            Run("tap START", "answer CLOSE", "tap iConfiguration", "tap SITES", "tap NEW SITE", "answer CLOSE", "set edtName S1", "tap btnPosition", "tap OK", "back", "tap TUBES", "row 0");
            Run("tap NEW TUBE", "answer CLOSE", "set edtName T1", "tap btnPosition", "tap OK");
            // Restores the value HostTest sets.
            Environment.SetEnvironmentVariable("BRAIN_POSITION", "45.5,11.25");

            Assert.False(DataBase.Get().Sites.Single().PositionValid);
            Assert.False(DataBase.Get().Tubes2.Single().PositionValid);
            Assert.Empty(phone.Exceptions);
        }
    }
}
