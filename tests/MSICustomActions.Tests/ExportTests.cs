using System;
using InstallerHost;
using Xunit;

// The tests share registry keys and the process-wide web proxy.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSICustomActions.Tests
{
    public class ExportTests
    {
        [Fact]
        public void InstallerCallsExportsByTheirExportName()
        {
            Assert.Equal(false, Program.CallExport("PlaceHolderDontUse"));
            Assert.Throws<MissingMethodException>(() => Program.CallExport("NoSuchExport"));
        }
    }
}
