/*
 * Tests SetupEngine's detection, install and uninstall against fake CAD installs that each test
 * registers under HKLM and backs with folders below a per-test temp root. AddCad and AddKey record
 * every registry key they create in _keys, and DetectOwn filters Detect's result to paths under
 * _root so that real installs on the machine do not affect the assertions. Install and the
 * uninstall calls work on the real plug-in, local data and HKCU folders and keys. Dispose removes
 * what the tests left behind, and the "registry" collection keeps these tests from running in
 * parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChemToolboxSetup;
using Microsoft.Win32;
using Xunit;

namespace ChemToolbox.Tests
{
    /// <summary>
    /// Each test makes its own registry keys and folders and removes them afterwards. Mono keeps
    /// HKLM under /etc/mono/registry and HKCU under ~/.mono/registry.
    /// </summary>
    [Collection("registry")]
    public class SetupEngineTests : IDisposable
    {
        /// <summary>
        /// Registry path that AddKey extends with a version key and a product key.
        /// </summary>
        private const string AcadRoot = @"SOFTWARE\Autodesk\AutoCAD";
        /// <summary>
        /// This path is unique for each test instance, which gives DetectOwn a prefix that no real
        /// install can share.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ChemToolboxTest_" + Guid.NewGuid().ToString("N"));

        public static string AppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }

        /// <summary>
        /// Folder where Install writes bundles named ChemToolbox{year}.bundle, as the install test
        /// asserts.
        /// </summary>
        public static string Plugins
        {
            get { return Path.Combine(AppData, "Autodesk", "ApplicationPlugins"); }
        }

        /// <summary>
        /// Full HKLM paths of the product keys created so far, kept for Dispose.
        /// </summary>
        private readonly List<string> _keys = new List<string>();

        /// <summary>
        /// xUnit disposes the instance after each test, so each test's keys and folders are gone
        /// before the next test runs.
        /// </summary>
        public void Dispose()
        {
            // Only the product keys made here go, and a version key left empty by that.
            foreach (string key in _keys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                // Example: "...\AutoCAD\R23.1\ACAD-3001:804-test" becomes "...\AutoCAD\R23.1". The
                // version key is deleted only when it has no subkeys left, so a version key that
                // also holds real products stays.
                string version = key.Substring(0, key.LastIndexOf('\\'));
                using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(version))
                    if (parent != null && parent.SubKeyCount == 0) Registry.LocalMachine.DeleteSubKey(version, false);
            }
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
            // Only the 2018 and 2020 bundles are cleaned up here, since those are the years the
            // install tests write. The uninstall-all test removes its own folders through the call
            // it tests.
            foreach (string year in new[] { "2018", "2020" })
                if (Directory.Exists(Path.Combine(Plugins, "ChemToolbox" + year + ".bundle")))
                    Directory.Delete(Path.Combine(Plugins, "ChemToolbox" + year + ".bundle"), true);
        }

        /// <summary>Registers one AutoCAD under HKLM; withExe false leaves acad.exe out of its folder.</summary>
        public string AddCad(string version, string product, string folder, bool withExe = true)
        {
            string dir = Path.Combine(_root, folder);
            Directory.CreateDirectory(dir);
            // The first detect test expects the entry made without this file to be missing from
            // the result.
            if (withExe) File.WriteAllText(Path.Combine(dir, "acad.exe"), "");
            // The location is stored with a trailing backslash. AddKey returns it trimmed, which
            // is the form Detect reports as InstallPath.
            return AddKey(version, product, dir + @"\");
        }

        public string AddKey(string version, string product, string location)
        {
            // The product names carry "-test", so no real install's key is touched.
            _keys.Add(AcadRoot + @"\" + version + @"\" + product + "-test");
            using (var key = Registry.LocalMachine.CreateSubKey(_keys[_keys.Count - 1]))
                key.SetValue("AcadLocation", location);
            // Callers compare this against InstalledCad.InstallPath and can reuse it to register a
            // second product at the same folder.
            return location.TrimEnd('\\');
        }

        public InstalledCad[] DetectOwn()
        {
            // Ordinal prefix match on the per-test root.
            return SetupEngine.Detect().Where(c => c.InstallPath.StartsWith(_root, StringComparison.Ordinal)).ToArray();
        }

        [Fact]
        public void DetectListsInstallsNewestFirstWithPayloadAndStatus()
        {
            AddCad("R22.0", "ACAD-1001:804", "cad2018");
            string cad2020 = AddCad("R23.1", "ACAD-3001:804", "cad2020");
            // This second product points at the same folder as the one above. The test expects a
            // single 2020 entry, so entries that share a path appear once.
            AddKey("R23.1", "ACAD-3002:409", cad2020);
            AddCad("R19.1", "ACAD-D001:804", "cad2014");
            AddCad("R24.9", "ACAD-5001:804", "noexe", false);

            InstalledCad[] found = DetectOwn();

            // Three entries are listed: the duplicate R23.1 product and the R24.9 install without
            // acad.exe are absent, and the order is newest year first.
            Assert.Equal(new[] { 2020, 2018, 2014 }, found.Select(c => c.Year).ToArray());
            Assert.Equal(cad2020, found[0].InstallPath);
            Assert.Equal("2020", found[0].Payload);
            Assert.Equal("已支持", found[0].Status);
            Assert.Equal("2018", found[1].Payload);
            // R19.1 maps to 2014, which falls below the supported range, so this entry cannot be
            // selected.
            Assert.False(found[2].Selectable);
            Assert.Equal("不支持（需 AutoCAD 2018+）", found[2].Status);
        }

        [Fact]
        public void DetectGivesLaterReleasesTheCompatibleBuild()
        {
            // R24.9 maps to 2030, which this test expects to be unselectable. R24.2 maps to 2023,
            // which gets the 2020 build with the compatible status.
            AddCad("R24.9", "ACAD-5001:804", "cad2030");
            AddCad("R24.2", "ACAD-6001:804", "cad2023");

            InstalledCad[] found = DetectOwn();

            Assert.Equal(new[] { 2030, 2023 }, found.Select(c => c.Year).ToArray());
            Assert.False(found[0].Selectable);
            Assert.Equal("2020", found[1].Payload);
            Assert.Equal("兼容安装", found[1].Status);
        }

        /// <summary>
        /// The lowercase "r24.3" shows that the prefix match ignores case, and both R15.0 and a
        /// non-version string give 0.
        /// </summary>
        [Theory]
        [InlineData("R23.1", 2020)]
        [InlineData("r24.3", 2024)]
        [InlineData("R22.5", 2018)]
        [InlineData("R21.0", 2017)]
        [InlineData("R25.1", 2026)]
        [InlineData("R16.2", 2006)]
        [InlineData("R15.0", 0)]
        [InlineData("AutoCAD", 0)]
        public void YearFromVersionFollowsTheReleaseNumbers(string version, int year)
        {
            Assert.Equal(year, SetupEngine.YearFromVersion(version, _root));
        }

        [Fact]
        public void InstallWritesTheBundleWithPlugInPdfSharpAndTheYearsSeries()
        {
            // The InstalledCad is built by hand, so Install runs without any registry entry or
            // detection step.
            var cad = new InstalledCad { VersionKey = "R22.0", ProductKey = "ACAD-1001:804", Year = 2018, Payload = "2018" };

            string bundle = SetupEngine.Install(cad);

            Assert.Equal(Path.Combine(Plugins, "ChemToolbox2018.bundle"), bundle);
            string windows = Path.Combine(bundle, "Contents", "Windows");
            // The copied plug-in must be byte-identical to the assembly that holds
            // FramePlot.PlotService.
            Assert.Equal(File.ReadAllBytes(typeof(FramePlot.PlotService).Assembly.Location), File.ReadAllBytes(Path.Combine(windows, "ChemToolbox.dll")));
            Assert.Equal("PdfSharp", AssemblyName.GetAssemblyName(Path.Combine(windows, "PdfSharp.dll")).Name);
            string xml = File.ReadAllText(Path.Combine(bundle, "PackageContents.xml"));
            // The bundle is limited to the target's own series because SeriesMin and SeriesMax
            // both equal its VersionKey.
            Assert.Contains("SeriesMin=\"R22.0\" SeriesMax=\"R22.0\"", xml);
            Assert.Contains("ModuleName=\"./Contents/Windows/ChemToolbox.dll\"", xml);
        }

        [Fact]
        public void SilentInstallWritesABundleForEverySupportedVersion()
        {
            AddCad("R23.1", "ACAD-3001:804", "cad2020");
            AddCad("R19.1", "ACAD-D001:804", "cad2014");

            // The setup program's entry point is called with the command-line flag, just as a
            // silent run would receive it.
            typeof(SetupEngine).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--install-all" } });

            Assert.True(File.Exists(Path.Combine(Plugins, "ChemToolbox2020.bundle", "Contents", "Windows", "ChemToolbox.dll")));
            Assert.Contains("R23.1", File.ReadAllText(Path.Combine(Plugins, "ChemToolbox2020.bundle", "PackageContents.xml")));
            // The 2014 install is unsupported, so the silent run must write no bundle for it.
            Assert.False(Directory.Exists(Path.Combine(Plugins, "ChemToolbox2014.bundle")));
        }

        [Fact]
        public void UninstallRemovesBundlePortableFoldersAndDemandLoadKey()
        {
            var cad = new InstalledCad { VersionKey = "R23.1", ProductKey = "ACAD-3001:804", Year = 2020, Payload = "2020" };
            // One folder is made in each of three places Uninstall must clear: the bundle, local
            // app data and the data folder beside the setup assembly.
            string bundle = Path.Combine(Plugins, "ChemToolbox2020.bundle", "Contents", "Windows");
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChemToolbox", "2020");
            string beside = Path.Combine(Path.GetDirectoryName(typeof(SetupEngine).Assembly.Location), "ChemToolboxData", "2020");
            string key = @"Software\Autodesk\AutoCAD\R23.1\ACAD-3001:804\Applications\ChemToolbox";
            foreach (string dir in new[] { bundle, local, beside }) Directory.CreateDirectory(dir);
            // Per-user key under Applications that Uninstall is expected to delete.
            Registry.CurrentUser.CreateSubKey(key).Dispose();

            SetupEngine.Uninstall(cad);

            Assert.False(Directory.Exists(Path.Combine(Plugins, "ChemToolbox2020.bundle")));
            Assert.False(Directory.Exists(local));
            Assert.False(Directory.Exists(beside));
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }

        [Fact]
        public void UninstallAllRemovesEveryBundleDataFolderKeyAndTempFolder()
        {
            // The list covers a year bundle, the bundle without a year, the roaming and local data
            // folders, and a subfolder of the temp preview folder.
            string[] dirs =
            {
                Path.Combine(Plugins, "ChemToolbox2018.bundle"),
                Path.Combine(Plugins, "ChemToolbox.bundle"),
                Path.Combine(AppData, "ChemToolbox"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChemToolbox", "2020"),
                Path.Combine(Path.GetTempPath(), "ChemToolboxPreview", "x"),
            };
            foreach (string dir in dirs) Directory.CreateDirectory(dir);
            string key = @"Software\Autodesk\AutoCAD\R22.0\ACAD-1001:804\Applications\ChemToolbox";
            Registry.CurrentUser.CreateSubKey(key).Dispose();
            // This unrelated bundle must survive, which shows that UninstallAll removes only
            // ChemToolbox bundles. The test deletes it itself at the end.
            Directory.CreateDirectory(Path.Combine(Plugins, "Other.bundle"));

            string error;
            int removed = SetupEngine.UninstallAll(out error);

            // With this setup the expected count is 2, the same as the number of ChemToolbox
            // bundle folders created above.
            Assert.Equal(2, removed);
            // A null error together with the count means the call succeeded.
            Assert.Null(error);
            Assert.All(dirs, dir => Assert.False(Directory.Exists(dir), dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            Assert.True(Directory.Exists(Path.Combine(Plugins, "Other.bundle")));
            Directory.Delete(Path.Combine(Plugins, "Other.bundle"));
        }
    }
}
