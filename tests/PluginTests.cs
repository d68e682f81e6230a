/*
 * Tests that drive Plugin through the fakes against the machine's real registry and against
 * package files built on disk with msibuild. Each test seeds the state a stage acts on, runs one
 * stage, and checks the boolean result, the exact log lines, and what is left in the registry or
 * the packages. Several tests undo their registry changes in finally blocks, so a later test does
 * not start from keys an earlier one left behind.
 */
namespace CommonInstallPlugin.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using IRockwellSetup;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Each test calls the plug-in once per stage, as the host does. Plugin keeps the host's
    /// objects in static fields, so the tests stay in this one class and run one at a time.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Registry paths, relative to the hive each test opens, that tests create first and
        /// inspect after the run.
        /// </summary>
        private const string TypeLibKey = @"TypeLib\{9F7267C1-567B-11D3-AC3B-006097D8C7EB}";
        private const string PatchManagerKey = @"SOFTWARE\Rockwell Software\Patch Installation Manager\FactoryTalk View";
        private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        /// <summary>
        /// A fresh Plugin and a FakeStage are made for each call, as the host makes them once per
        /// stage.
        /// </summary>
        private static bool Run(string stage, FakeProduct product, FakeCallback callback)
        {
            return new Plugin().PerformRockwellSetupAction(new FakeStage(stage), callback, product);
        }

        private static RegistryKey Base(RegistryHive hive)
        {
            // Tests always use the 32-bit view of a hive. On 64-bit Windows, that view of
            // redirected keys differs from the 64-bit one.
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        }

        /// <summary>
        /// The name must equal the studio name exactly, and the installed feature must be that
        /// studio's samples. Rows three and four, a mismatched samples feature and a longer name,
        /// disable nothing.
        /// </summary>
        [Theory]
        [InlineData("Studio Enterprise", "SE_Studio_Samples", "SE_Studio_Samples")]
        [InlineData("Studio for Machine Edition", "ME_Studio_Samples", "ME_Studio_Samples")]
        [InlineData("Studio Enterprise", "ME_Studio_Samples", "")]
        [InlineData("Studio Enterprise Suite", "SE_Studio_Samples", "")]
        public void PreConfigureFeatures_SwitchesOffInstalledSamplesOfExactStudioName(string name, string installed, string disabled)
        {
            var product = new FakeProduct { Name = name };
            product.Installed.Add(installed);
            var callback = new FakeCallback();

            Assert.True(Run("PreConfigureFeatures", product, callback));

            // Disabled features joined with commas, so an empty string means nothing was switched
            // off.
            Assert.Equal(disabled, string.Join(",", product.Disabled));
            Assert.Equal(new[] { "[FTViewSetupPlugin]:\tPreConfigureFeatures stage starts.", "[FTViewSetupPlugin]:\tPreConfigureFeatures stage ends." }, callback.Log);
        }

        [Fact]
        public void PreInstall_DeletesTypeLibraryTreeForSubstringName_ThenReturnsFalseWithoutDocumentsFolder()
        {
            // A subkey with a value is added under the type library key, so the key can only go if
            // its whole tree is deleted.
            Base(RegistryHive.ClassesRoot).CreateSubKey(TypeLibKey + @"\1.0").SetValue("", "type library");
            var product = new FakeProduct { Name = "Studio Enterprise Suite" };
            var callback = new FakeCallback();

            Assert.False(Run("PreInstall", product, callback));

            // A name that merely contains the studio name is enough for the tree to be removed.
            Assert.Null(Base(RegistryHive.ClassesRoot).OpenSubKey(TypeLibKey));
            // The key is deleted twice: the second call finds it absent and logs so.
            Assert.Equal(new[] { "[FTViewSetupPlugin]:\tPreInstall stage starts.", "[FTViewSetupPlugin]:\t" + TypeLibKey + " doesn't find." }, callback.Log);

            // A second run with a fresh callback; the key is now gone before both deletions, so
            // both log " doesn't find." and the count is 2, against 1 in the first run.
            callback = new FakeCallback();
            Assert.False(Run("PreInstall", product, callback));
            Assert.Equal(2, callback.Log.Count(l => l.EndsWith(" doesn't find.")));
        }

        [Fact]
        public void PreInstall_LeavesTypeLibraryOfOtherProducts()
        {
            // The key is created bare. The finally block removes it, because PreInstall keeps it
            // for this name and later tests expect it absent.
            Base(RegistryHive.ClassesRoot).CreateSubKey(TypeLibKey);
            try
            {
                Assert.False(Run("PreInstall", new FakeProduct { Name = "Other Product" }, new FakeCallback()));
                Assert.NotNull(Base(RegistryHive.ClassesRoot).OpenSubKey(TypeLibKey));
            }
            finally
            {
                Base(RegistryHive.ClassesRoot).DeleteSubKeyTree(TypeLibKey);
            }
        }

        [Fact]
        public void InUpgradeBeforeInstall_DeletesPatchManagerKey_LogsServiceFailure_ThenReturnsFalse()
        {
            // Both registry entries are seeded first; the first must be gone after the run, and
            // the second must still hold its value.
            Base(RegistryHive.LocalMachine).CreateSubKey(PatchManagerKey).SetValue("Version", "1");
            Base(RegistryHive.LocalMachine).CreateSubKey(WinlogonKey).SetValue("DLPassword", "secret");
            var callback = new FakeCallback();
            try
            {
                Assert.False(Run("InUpgradeBeforeInstall", new FakeProduct { Name = "Any" }, callback));

                Assert.Null(Base(RegistryHive.LocalMachine).OpenSubKey(PatchManagerKey));
                // The logged service failure, with no stage-end line, marks where the stage
                // returned false.
                Assert.Contains("[FTViewSetupPlugin]:\tInvalidate service name: [CodeMeter.exe]", callback.Log);
                Assert.DoesNotContain("[FTViewSetupPlugin]:\tInUpgradeBeforeInstall stage ends.", callback.Log);
                // The early return comes before the DLPassword value is removed.
                Assert.Equal("secret", Base(RegistryHive.LocalMachine).OpenSubKey(WinlogonKey).GetValue("DLPassword"));
            }
            finally
            {
                // Opened writable to remove the value the plug-in left; the first key needs no
                // cleanup, since the test asserts it is deleted.
                Base(RegistryHive.LocalMachine).OpenSubKey(WinlogonKey, true).DeleteValue("DLPassword");
            }
        }

        /// <summary>
        /// Runs an msitools command and returns what it prints.
        /// </summary>
        private static string MsiTool(string tool, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full output pipe cannot block the
            // child while the test waits for it to exit; a nonzero exit fails the test.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Makes an installed package of the upgrade code below: its Property table imported from a
        /// table file, and both actions conditioned on REMOVE.
        /// </summary>
        private static void MakePackage(string path, string productCode, string name, string version)
        {
            // An .idt table file: column names, column types (a 72-character string key and a text
            // value), the table name with its key column, then one row per property, all
            // tab-separated with CRLF line ends.
            File.WriteAllText(path + ".idt", "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\nUpgradeCode\t" + UpgradeCode
                + "\r\nProductCode\t" + productCode + "\r\nProductName\t" + name + "\r\nProductVersion\t" + version + "\r\n");
            // Builds the package from the table file, then runs SQL that adds both actions with
            // the condition REMOVE at sequences 100 and 200.
            MsiTool("msibuild", "\"" + path + "\" -i \"" + path + ".idt\""
                + " -q \"CREATE TABLE InstallExecuteSequence (Action CHAR(72) NOT NULL, Condition CHAR(255), Sequence INT PRIMARY KEY Action)\""
                + " -q \"INSERT INTO InstallExecuteSequence (Action, Condition, Sequence) VALUES ('UninstallWarning', 'REMOVE', 100)\""
                + " -q \"INSERT INTO InstallExecuteSequence (Action, Condition, Sequence) VALUES ('SQLServerCheck_Uninstall', 'REMOVE', 200)\"");
        }

        /// <summary>
        /// The package's InstallExecuteSequence table, as msiinfo exports it.
        /// </summary>
        private static string Sequence(string path)
        {
            // The export has one tab-separated row per action, Action, Condition and Sequence,
            // which the assertions match with \t.
            return MsiTool("msiinfo", "export \"" + path + "\" InstallExecuteSequence");
        }

        /// <summary>
        /// A fresh folder of installed packages, named to the Windows Installer stand-in.
        /// </summary>
        private static string PackageFolder()
        {
            // A GUID-named folder under the temp path keeps each test's packages apart.
            // MSI_PACKAGES is process-wide, so each call replaces the folder set by the previous
            // one.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MSI_PACKAGES", folder);
            return folder;
        }

        /// <summary>
        /// The upgrade code shared by every built package and by the FakeProduct of the upgrade
        /// tests.
        /// </summary>
        private const string UpgradeCode = "{5D4A6F10-3C2B-4E8A-9F1D-0A1B2C3D4E5F}";

        [Fact]
        public void PreInstallOnUpgrade_DisablesActionsInCachedPackagesThatPassTheCheck()
        {
            string folder = PackageFolder();
            MakePackage(Path.Combine(folder, "second.msi"), "{5D4A6F10-0000-0000-0000-000000000001}", "FactoryTalk® View Studio", "6.10.00.1");
            MakePackage(Path.Combine(folder, "first.msi"), "{5D4A6F10-0000-0000-0000-000000000002}", "FactoryTalk® View Studio", "6.00.00");
            MakePackage(Path.Combine(folder, "other.msi"), "{5D4A6F10-0000-0000-0000-000000000003}", "Other Studio", "6.10.00");
            var callback = new FakeCallback();

            Assert.False(Run("PreInstall", new FakeProduct { Name = "Any", UpgradeCode = UpgradeCode }, callback));

            // Only the start line is logged, so the stage returned before its end line.
            Assert.Equal(new[] { "[FTViewSetupPlugin]:\tPreInstall stage starts." }, callback.Log);
            string second = Sequence(Path.Combine(folder, "second.msi"));
            Assert.Contains("UninstallWarning\t0\t100", second);
            Assert.Contains("SQLServerCheck_Uninstall\t0\t200", second);
            string first = Sequence(Path.Combine(folder, "first.msi"));
            Assert.Contains("UninstallWarning\t0\t100", first);
            Assert.Contains("SQLServerCheck_Uninstall\tREMOVE\t200", first);
            Assert.Contains("UninstallWarning\tREMOVE\t100", Sequence(Path.Combine(folder, "other.msi")));
            // Runs only if every assertion passed; a failure leaves the folder in the temp path.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PreInstallOnUpgrade_LogsProductInfoThatDoesNotFit_AndExaminesNoLaterProduct()
        {
            string folder = PackageFolder();
            // A 100-character product name, which the log reports could not be read for this
            // product code.
            MakePackage(Path.Combine(folder, "a.msi"), "{5D4A6F10-0000-0000-0000-000000000004}", new string('x', 100), "6.10.00");
            MakePackage(Path.Combine(folder, "b.msi"), "{5D4A6F10-0000-0000-0000-000000000005}", "FactoryTalk® View Studio", "6.10.00");
            var callback = new FakeCallback();

            Assert.False(Run("PreInstall", new FakeProduct { Name = "Any", UpgradeCode = UpgradeCode }, callback));

            Assert.Contains("[FTViewSetupPlugin]:\tCheck for product on box: failed to get product name for {5D4A6F10-0000-0000-0000-000000000004}", callback.Log);
            // b.msi has a matching name yet keeps REMOVE, showing that nothing was changed after
            // the failure.
            Assert.Contains("UninstallWarning\tREMOVE\t100", Sequence(Path.Combine(folder, "b.msi")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PostUnistallAndPostRepair_ReportSuccessfulEnd()
        {
            // Both stages are expected to report one successful end state and log exactly a start
            // line and an end line.
            foreach (var stage in new[] { "PostUnistall", "PostRepair" })
            {
                var callback = new FakeCallback();

                Assert.True(Run(stage, new FakeProduct { Name = "Any" }, callback));

                Assert.Equal(RockwellPluginEndState.PLUGIN_END_STATE_SUCCESSFUL, Assert.Single(callback.Completions));
                Assert.Equal(new[] { "[FTViewSetupPlugin]:\t" + stage + " stage starts.", "[FTViewSetupPlugin]:\t" + stage + " stage ends." }, callback.Log);
            }
        }
    }
}
