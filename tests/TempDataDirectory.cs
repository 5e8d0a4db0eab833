using System;
using System.IO;
using Xunit;

// Tests share environment variables and the recorder's temp folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the application-data folder (Mono reads XDG_CONFIG_HOME at each call) at a new temp
    /// folder, so no test touches the user's data directory.
    /// </summary>
    public class TempDataDirectory : IDisposable
    {
        public TempDataDirectory()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
