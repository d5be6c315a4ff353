using System;
using System.IO;
using Brain.Host;
using Xunit;

namespace Brain.Tests
{
    /// <summary>
    /// Starts the app in the headless host, in a fresh data folder, with a GPS position.
    /// </summary>
    public abstract class HostTest : DataFolderTest
    {
        protected readonly Phone phone = new Phone { Out = TextWriter.Null };

        protected HostTest()
        {
            Environment.SetEnvironmentVariable("BRAIN_POSITION", "45.5,11.25");
            phone.Start(folder);
        }

        public override void Dispose()
        {
            phone.Stop();
            base.Dispose();
        }

        /// <summary>Runs the command lines in order; each must be accepted. Returns the last screen.</summary>
        protected string Run(params string[] lines)
        {
            string screen = null;
            foreach (string line in lines)
            {
                screen = phone.Run(line);
                Assert.False(screen.StartsWith("error:"), line + " -> " + screen);
            }
            return screen;
        }
    }
}
