/*
 * Tests the registry exports through Program.CallExport, plus the OpenKeyFromPath and RenameSubKey
 * helpers, against keys under HKEY_CURRENT_USER. A test builds a tree with CreateTree (a string
 * value, a DWord and a subkey) and checks a copy of it with AssertTree. xUnit makes a new instance
 * for each test and calls Dispose after it, so the AWS and IxraDex trees are removed between
 * tests.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using InstallerHost;
using Xunit;

namespace MSICustomActions.Tests
{
    public class RegistryTests : System.IDisposable
    {
        public void Dispose()
        {
            // Passing false means a missing key is ignored, so cleanup also works after tests that
            // never created these keys.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AWS", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\IxraDex", false);
        }

        private static void CreateTree(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("Name", "source");
                key.SetValue("Count", 7, RegistryValueKind.DWord);
                using (RegistryKey sub = key.CreateSubKey("Sub"))
                    sub.SetValue("Inner", "deep");
                key.Flush();
            }
        }

        private static void AssertTree(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                Assert.Equal("source", key.GetValue("Name"));
                // A DWord comes back as a boxed int, so it equals 7; the next line checks that the
                // copy kept the DWord kind.
                Assert.Equal(7, key.GetValue("Count"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
                Assert.Equal("deep", key.OpenSubKey("Sub").GetValue("Inner"));
            }
        }

        // The installer may run without anyone to answer a box. A timer started before the call ticks
        // only inside a box's modal loop: it closes the box, and the test fails.
        private static object CallShowingNoBox(string exportName)
        {
            bool boxShown = false;
            using (Timer timer = new Timer { Interval = 500 })
            {
                // Closing every open form ends the box's modal loop, so the export returns and the
                // assertion below can fail instead of the test hanging.
                timer.Tick += (sender, e) => { boxShown = true; Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close()); };
                timer.Start();
                object result = Program.CallExport(exportName);
                Assert.False(boxShown, exportName + " waited for a box");
                return result;
            }
        }

        [Fact]
        public void CopyAWSRegistryMergesWeatherIntoFenteTo()
        {
            // With no Software\AWS\Weather source yet, the export returns false.
            Assert.Equal(false, Program.CallExport("CopyAWSRegistry"));

            CreateTree(@"Software\AWS\Weather");
            using (RegistryKey destination = Registry.CurrentUser.CreateSubKey(@"Software\IxraDex\FenteTo"))
            {
                // "Name" should be overwritten by the source, while "Other", which the source
                // lacks, must survive, so the copy merges rather than replaces.
                destination.SetValue("Name", "old");
                destination.SetValue("Other", "kept");
                destination.Flush();
            }

            Assert.Equal(true, Program.CallExport("CopyAWSRegistry"));
            AssertTree(@"Software\IxraDex\FenteTo");
            Assert.Equal("kept", Registry.CurrentUser.OpenSubKey(@"Software\IxraDex\FenteTo").GetValue("Other"));
        }

        [Fact]
        public void BackupAlneZaRegistryCopiesFenteToIntoFenteToBAK()
        {
            // With no FenteTo key to back up, the export returns false.
            Assert.Equal(false, CallShowingNoBox("BackupAlneZaRegistry"));

            CreateTree(@"Software\IxraDex\FenteTo");
            Assert.Equal(true, CallShowingNoBox("BackupAlneZaRegistry"));
            AssertTree(@"Software\IxraDex\FenteToBAK");
        }

        [Fact]
        public void OpenKeyFromPathOpensHivesAndFullPaths()
        {
            Registry.CurrentUser.CreateSubKey(@"Software\AWS").Flush();

            // A bare hive name yields the Registry.CurrentUser object itself, not a new handle.
            Assert.Same(Registry.CurrentUser, UnmanagedExports.OpenKeyFromPath("HKEY_CURRENT_USER", false));
            Assert.NotNull(UnmanagedExports.OpenKeyFromPath(@"HKEY_CURRENT_USER\Software\AWS", false));
            // An empty path and an unknown hive both give null rather than an exception.
            Assert.Null(UnmanagedExports.OpenKeyFromPath("", false));
            Assert.Null(UnmanagedExports.OpenKeyFromPath(@"HKEY_NOWHERE\Software\AWS", false));
        }

        [Fact]
        public void RenameSubKeyMovesTheTree()
        {
            CreateTree(@"Software\IxraDex\Old");
            // The parent is opened writable because the rename changes its subkeys.
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(@"Software\IxraDex", true))
                Assert.True(UnmanagedExports.RenameSubKey(parent, "Old", "New"));

            AssertTree(@"Software\IxraDex\New");
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\IxraDex\Old"));
        }
    }
}
