/*
 * Drives the hosted app from the Start page: its four entries show, START opens Main with its four
 * tiles, and back returns to Start.
 */
using Xunit;

namespace Brain.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void StartShowsItsEntriesAndOpensMain()
        {
            string start = phone.Screen();
            Assert.Contains("== Start", start);
            foreach (string entry in new[] { "START", "SYNCH", "SYSTEM", "MANUALS" })
                Assert.Contains(entry, start);

            string main = Run("tap START");
            Assert.Contains("== Main", main);
            foreach (string tile in new[] { "iInclinometricTest", "iBrowseReadings", "iConfiguration", "iSettings" })
                Assert.Contains(tile, main);

            Assert.Contains("== Start", Run("back"));
            // No exception may have been recorded by the phone at any step of the walk.
            Assert.Empty(phone.Exceptions);
        }
    }
}
