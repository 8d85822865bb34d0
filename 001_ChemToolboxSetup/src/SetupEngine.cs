/*
 * Finds AutoCAD installs in the registry, picks a plugin build for each, and installs or removes
 * that plugin for the current user. Detect scans three registry roots into InstalledCad records.
 * Each record's Year, taken from the version key name or from acad.exe's file version, chooses its
 * Payload. Install writes the embedded DLLs and a PackageContents.xml into a per-year bundle under
 * the roaming ApplicationPlugins folder. When access is denied, it falls back to InstallPortable,
 * which copies the DLLs to a per-user or exe-side folder and writes an HKCU demand-load key
 * instead. Uninstall and UninstallAll undo both routes by deleting bundles, fallback folders and
 * demand-load keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ChemToolboxSetup
{
    /// <summary>
    /// One detected AutoCAD install: ScanHive fills VersionKey, ProductKey, Year and InstallPath,
    /// and SetPayload then sets Payload and Status from Year. Year is 0 when neither the version
    /// key nor acad.exe gives a known release.
    /// </summary>
    public class InstalledCad
    {
        /// <summary>
        /// VersionKey and ProductKey are the raw registry subkey names ScanHive found, and
        /// RegisterDemandLoad and RemoveDemandLoad rebuild the HKCU key path from them.
        /// </summary>
        public string VersionKey { get; set; }
        public string ProductKey { get; set; }
        public int Year { get; set; }
        public string InstallPath { get; set; }
        public string Payload { get; set; }      // "2018" 或 "2020"，空表示不支持
        public string Status { get; set; }       // 给用户看的状态

        /// <summary>
        /// True only when SetPayload chose a build; InstallAllSupported skips the others and
        /// Install throws for them.
        /// </summary>
        public bool Selectable
        {
            get { return !string.IsNullOrEmpty(Payload); }
        }
    }

    public static class SetupEngine
    {
        /// <summary>
        /// Written as a demand-load command in RegisterDemandLoad, while BuildPackageXml writes the
        /// same four commands as literals, so the two lists must be changed together.
        /// </summary>
        public const string CommandName = "HGTBX";

        /// <summary>检测本机已安装的 AutoCAD 版本（2004+）。</summary>
        public static List<InstalledCad> Detect()
        {
            var list = new List<InstalledCad>();
            // Dedupes by install path, ignoring case, across all three roots, so for a shared
            // folder the first root wins (native HKLM, then the 32-bit view, then HKCU) and its
            // version and product names are the ones kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ScanHive(Registry.LocalMachine, @"SOFTWARE\Autodesk\AutoCAD", list, seen);
            ScanHive(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Autodesk\AutoCAD", list, seen);
            ScanHive(Registry.CurrentUser, @"SOFTWARE\Autodesk\AutoCAD", list, seen);
            // Newest year first, with unrecognised installs (Year 0) at the end; List.Sort is not
            // stable, so installs with equal years may come out in any order.
            list.Sort((a, b) => b.Year.CompareTo(a.Year));
            return list;
        }

        /// <summary>
        /// Walks the version\product subkeys under one root. Each product needs an AcadLocation or
        /// Location value naming a folder that holds acad.exe, and all others are skipped. Any
        /// exception, such as a denied registry read, silently ends the scan of this root, while
        /// entries already added stay in the list.
        /// </summary>
        private static void ScanHive(RegistryKey hive, string subKey, List<InstalledCad> list, HashSet<string> seen)
        {
            try
            {
                using (var root = hive.OpenSubKey(subKey))
                {
                    if (root == null) return;
                    foreach (string ver in root.GetSubKeyNames())
                    {
                        using (var verKey = root.OpenSubKey(ver))
                        {
                            if (verKey == null) continue;
                            foreach (string prod in verKey.GetSubKeyNames())
                            {
                                using (var prodKey = verKey.OpenSubKey(prod))
                                {
                                    if (prodKey == null) continue;
                                    // AcadLocation is preferred, and Location is read only when
                                    // AcadLocation is missing or blank.
                                    string path = Convert.ToString(prodKey.GetValue("AcadLocation", null));
                                    if (string.IsNullOrWhiteSpace(path))
                                        path = Convert.ToString(prodKey.GetValue("Location", null));
                                    if (string.IsNullOrWhiteSpace(path)) continue;
                                    // Trailing backslashes are dropped so that C:\X\ and C:\X
                                    // count as the same install in the seen set.
                                    path = path.TrimEnd('\\');
                                    if (!File.Exists(Path.Combine(path, "acad.exe"))) continue;
                                    // Add returns false for a path already found under an earlier
                                    // root or product, so that install is listed only once.
                                    if (!seen.Add(path)) continue;

                                    var cad = new InstalledCad
                                    {
                                        VersionKey = ver,
                                        ProductKey = prod,
                                        Year = YearFromVersion(ver, path),
                                        InstallPath = path
                                    };
                                    SetPayload(cad);
                                    list.Add(cad);
                                }
                            }
                        }
                    }
                }
            }
            catch { /* 注册表访问失败就当没有 */ }
        }

        /// <summary>
        /// Maps Year to the embedded build name and the status shown to the user. For example, 2019
        /// gets Payload 2020 with the compatible status, while 2016 and Year 0 get a null Payload
        /// and are not selectable.
        /// </summary>
        private static void SetPayload(InstalledCad cad)
        {
            if (cad.Year == 2018)
            {
                cad.Payload = "2018"; cad.Status = "已支持";
            }
            else if (cad.Year == 2020)
            {
                cad.Payload = "2020"; cad.Status = "已支持";
            }
            else if (cad.Year >= 2019 && cad.Year <= 2024)
            {
                // AutoCAD 2019-2024 均使用 2020 版插件
                cad.Payload = "2020"; cad.Status = "兼容安装";
            }
            else if (cad.Year >= 2004 && cad.Year <= 2017)
            {
                cad.Payload = null; cad.Status = "不支持（需 AutoCAD 2018+）";
            }
            else
            {
                // Reached for Year 0 (unknown) and for 2025 or later.
                cad.Payload = null; cad.Status = "不支持（需 .NET 8 构建）";
            }
        }

        /// <summary>
        /// Derives the release year from an R-prefixed version key first, using the tenths digit as
        /// an offset inside each major: R23.1 gives 2019 + round(0.1×10) = 2020, and R24.3 gives
        /// 2024. If the key does not parse or is below R16, the method falls back to the product
        /// major version of acad.exe, and it returns 0 when that is also unrecognised.
        /// </summary>
        public static int YearFromVersion(string version, string path)
        {
            if (!string.IsNullOrEmpty(version))
            {
                string v = version.Trim().ToUpperInvariant();
                if (v.StartsWith("R"))
                {
                    double num;
                    if (double.TryParse(v.Substring(1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out num))
                    {
                        // Rounding keeps floating-point error in the subtraction, such as a result
                        // just under a whole tenth, from dropping the year by one.
                        if (num >= 25) return 2025 + (int)Math.Round((num - 25) * 10);
                        if (num >= 24) return 2021 + (int)Math.Round((num - 24) * 10);
                        if (num >= 23) return 2019 + (int)Math.Round((num - 23) * 10);
                        // Every R22.x maps to 2018 and every R21.x to 2017, whatever the decimal.
                        if (num >= 22) return 2018;
                        if (num >= 21) return 2017;
                        if (num >= 20) return 2015 + (int)Math.Round((num - 20) * 10);
                        if (num >= 19) return 2013 + (int)Math.Round((num - 19) * 10);
                        if (num >= 18) return 2010 + (int)Math.Round((num - 18) * 10);
                        if (num >= 17) return 2007 + (int)Math.Round((num - 17) * 10);
                        if (num >= 16) return 2004 + (int)Math.Round((num - 16) * 10);
                    }
                }
            }
            // Only product majors 22 to 25 are recognised here, and a missing or unreadable
            // acad.exe falls through to 0.
            try
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(path, "acad.exe"));
                if (fvi.ProductMajorPart == 23) return 2020;
                if (fvi.ProductMajorPart == 22) return 2018;
                if (fvi.ProductMajorPart == 24) return 2021;
                if (fvi.ProductMajorPart == 25) return 2025;
            }
            catch { }
            return 0;
        }

        /// <summary>在 HKCU 中为单个 AutoCAD 版本写入按需加载注册表项。</summary>
        private static void RegisterDemandLoad(InstalledCad cad, string dllPath)
        {
            // Writes the HKCU Applications\ChemToolbox key that points AutoCAD at dllPath, under
            // the same version and product names the install was found under. InstallPortable
            // catches the throw for missing names and moves on to its next folder, where the throw
            // repeats, so both candidates fail.
            if (string.IsNullOrEmpty(cad.VersionKey) || string.IsNullOrEmpty(cad.ProductKey))
                throw new InvalidOperationException("无法确定 AutoCAD 注册表路径，不能使用兼容安装。");
            string key = @"Software\Autodesk\AutoCAD\" + cad.VersionKey + @"\" + cad.ProductKey +
                         @"\Applications\ChemToolbox";
            using (var app = Registry.CurrentUser.CreateSubKey(key))
            {
                app.SetValue("DESCRIPTION", "化工工具箱");
                app.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                app.SetValue("LOADER", dllPath);
                app.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                using (var cmds = app.CreateSubKey("COMMANDS"))
                {
                    cmds.SetValue(CommandName, CommandName);
                    cmds.SetValue("BPDF", "BPDF");
                    cmds.SetValue("HGTBXAUTO", "HGTBXAUTO");
                    cmds.SetValue("BPDFAUTO", "BPDFAUTO");
                }
            }
        }

        /// <summary>
        /// Registry errors are swallowed so that install and uninstall carry on.
        /// </summary>
        private static void RemoveDemandLoad(InstalledCad cad)
        {
            // Deletes the same key RegisterDemandLoad writes; a key that does not exist is not an
            // error, because throwOnMissingSubKey is false.
            try
            {
                if (string.IsNullOrEmpty(cad.VersionKey) || string.IsNullOrEmpty(cad.ProductKey)) return;
                string key = @"Software\Autodesk\AutoCAD\" + cad.VersionKey + @"\" + cad.ProductKey +
                             @"\Applications\ChemToolbox";
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            catch { }
        }

        /// <summary>
        /// Installs one build and returns a location for display: the bundle folder on success, or
        /// InstallPortable's folder plus a note when writing under ApplicationPlugins is denied.
        /// Only UnauthorizedAccessException triggers the fallback; other IO errors and a missing
        /// embedded resource propagate to the caller.
        /// </summary>
        public static string Install(InstalledCad cad)
        {
            if (cad == null || string.IsNullOrEmpty(cad.Payload))
                throw new InvalidOperationException("该 AutoCAD 版本没有可用的插件构建。");

            // The bundle is named by the detected year, not by the Payload, so 2019 and 2021 get
            // separate bundles even though both use the 2020 build; Uninstall rebuilds the same
            // name from Year.
            string bundleName = "ChemToolbox" + cad.Year + ".bundle";
            string plugins = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins");
            string bundle = Path.Combine(plugins, bundleName);
            string contents = Path.Combine(bundle, "Contents", "Windows");
            string oldBundle = Path.Combine(plugins, "ChemToolbox.bundle");

            // 清理旧版本通用 bundle（兼容版），避免 AutoCAD 加载“要求更高版本”的提示
            if (Directory.Exists(oldBundle) &&
                !string.Equals(oldBundle, bundle, StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(oldBundle, true); } catch { }
            }

            try
            {
                Directory.CreateDirectory(contents);
            }
            catch (UnauthorizedAccessException)
            {
                // 受限的标准用户账户可能不能写 ApplicationPlugins；回退到当前用户可写目录。
                string portable = InstallPortable(cad);
                // This runs only after the fallback succeeds, so if InstallPortable throws, this
                // year's bundle stays active.
                TryDisableOldBundle(bundle);
                return portable;
            }

            try
            {
                // Resource names must match the embedded names exactly, for example
                // ChemToolbox2020.dll for Payload 2020.
                byte[] dll = ReadResource("ChemToolbox" + cad.Payload + ".dll");
                byte[] pdfsharp = ReadResource("PdfSharp.dll");

                string dllPath = Path.Combine(contents, "ChemToolbox.dll");
                string pdfPath = Path.Combine(contents, "PdfSharp.dll");
                try
                {
                    File.WriteAllBytes(dllPath, dll);
                    File.WriteAllBytes(pdfPath, pdfsharp);
                }
                catch (UnauthorizedAccessException)
                {
                    // 直接写入失败时，先写到同目录的临时文件，再覆盖复制到目标文件。
                    string dllNew = Path.Combine(contents, ".chem_new_" + Guid.NewGuid().ToString("N") + ".dll");
                    // Each temp name gets a fresh GUID, so the two never collide with each other
                    // or with a leftover file, and the finally block deletes both whether or not
                    // the copies succeed.
                    string pdfNew = Path.Combine(contents, ".chem_new_" + Guid.NewGuid().ToString("N") + ".dll");
                    try
                    {
                        File.WriteAllBytes(dllNew, dll);
                        File.WriteAllBytes(pdfNew, pdfsharp);
                        // Copy with overwrite replaces the target; if this is also denied, the
                        // exception reaches the outer catch and the fallback install runs.
                        File.Copy(dllNew, dllPath, true);
                        File.Copy(pdfNew, pdfPath, true);
                    }
                    finally
                    {
                        try { if (File.Exists(dllNew)) File.Delete(dllNew); } catch { }
                        try { if (File.Exists(pdfNew)) File.Delete(pdfNew); } catch { }
                    }
                }

                string xml = BuildPackageXml(cad);
                // UTF8Encoding(false) writes no byte-order mark before the XML declaration.
                File.WriteAllText(Path.Combine(bundle, "PackageContents.xml"), xml,
                                  new System.Text.UTF8Encoding(false));
                // A demand-load key left from an earlier per-user install would load a second copy.
                RemoveDemandLoad(cad);
                return bundle;
            }
            catch (UnauthorizedAccessException)
            {
                // 权限约束阻止原位更新时，不让安装失败；
                // 改用 HKCU 按需加载从用户可写目录加载。
                string portable = InstallPortable(cad);
                TryDisableOldBundle(bundle);
                return portable;
            }
        }

        /// <summary>
        /// Writes both DLLs into the first candidate folder that works and registers an HKCU
        /// demand-load key for it. A failure anywhere within one candidate, including the registry
        /// write, moves on to the next. If both candidates fail, the last exception becomes the
        /// inner exception of an IOException. The returned text is the folder with a note appended,
        /// meant for display rather than for use as a path.
        /// </summary>
        private static string InstallPortable(InstalledCad cad)
        {
            byte[] dll = ReadResource("ChemToolbox" + cad.Payload + ".dll");
            byte[] pdfsharp = ReadResource("PdfSharp.dll");

            var candidates = new List<string>();
            candidates.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ChemToolbox", cad.Year.ToString(CultureInfo.InvariantCulture)));
            // The second choice is a folder beside the setup executable, tried when the local
            // application data folder cannot be used.
            candidates.Add(Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "ChemToolboxData", cad.Year.ToString(CultureInfo.InvariantCulture)));

            Exception last = null;
            foreach (string dir in candidates)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    string dllPath = Path.Combine(dir, "ChemToolbox.dll");
                    File.WriteAllBytes(dllPath, dll);
                    File.WriteAllBytes(Path.Combine(dir, "PdfSharp.dll"), pdfsharp);
                    RegisterDemandLoad(cad, dllPath);
                    return dir + "（注册表按需加载）";
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }

            throw new IOException(
                "无法写入插件目录，也无法写入兼容安装目录。请关闭 AutoCAD、以普通用户双击运行安装程序，或把安装包放到可写目录后重试。",
                last);
        }

        /// <summary>
        /// Renames instead of deleting, and first removes any earlier .disabled copy so File.Move
        /// does not fail on an existing target; all errors are ignored so that the fallback install
        /// still returns.
        /// </summary>
        private static void TryDisableOldBundle(string bundle)
        {
            // 停用 bundle 的 PackageContents.xml，避免 AutoCAD 继续加载 bundle 里的旧 DLL。
            try
            {
                string pc = Path.Combine(bundle, "PackageContents.xml");
                if (File.Exists(pc))
                {
                    string disabled = pc + ".disabled";
                    if (File.Exists(disabled)) File.Delete(disabled);
                    File.Move(pc, disabled);
                }
            }
            catch { }
        }

        /// <summary>
        /// Used by --install-all. Installs every selectable detection in newest-first order and
        /// returns the count; an exception from one Install stops the loop and leaves the earlier
        /// installs in place.
        /// </summary>
        public static int InstallAllSupported()
        {
            int done = 0;
            foreach (var cad in Detect())
            {
                if (!cad.Selectable) continue;
                Install(cad);
                done++;
            }
            return done;
        }

        /// <summary>
        /// Removes what Install may have created for this year: the per-year bundle, both fallback
        /// folders and the demand-load key. The bundle delete is not guarded, so an error there
        /// propagates before the other steps run, while errors in the later steps are ignored.
        /// </summary>
        public static void Uninstall(InstalledCad cad)
        {
            if (cad == null) return;
            string plugins = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins");
            string bundle = Path.Combine(plugins, "ChemToolbox" + cad.Year + ".bundle");
            if (Directory.Exists(bundle)) Directory.Delete(bundle, true);

            foreach (string dir in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ChemToolbox", cad.Year.ToString(CultureInfo.InvariantCulture)),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "ChemToolboxData", cad.Year.ToString(CultureInfo.InvariantCulture))
            })
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch { }
            }
            RemoveDemandLoad(cad);
        }

        /// <summary>卸载所有已安装：删除全部 ChemToolboxNNNN.bundle，并清理旧版通用包 ChemToolbox.bundle。</summary>
        public static int UninstallAll(out string error)
        {
            // Returns the number of bundle folders deleted and reports per-folder failures in
            // error, joined with a full-width semicolon; a failure to list the plugins folder
            // replaces error with its own message. The later clean-up steps run regardless, and
            // their errors are ignored.
            error = null;
            int removed = 0;
            string plugins = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "ApplicationPlugins");
            try
            {
                if (Directory.Exists(plugins))
                {
                    // The pattern matches both per-year bundles such as ChemToolbox2020.bundle and
                    // the old shared ChemToolbox.bundle.
                    foreach (string dir in Directory.GetDirectories(plugins, "ChemToolbox*.bundle"))
                    {
                        try { Directory.Delete(dir, true); removed++; }
                        catch (Exception ex) { error = (error == null ? "" : error + "；") + Path.GetFileName(dir) + ": " + ex.Message; }
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }
            try
            {
                string globalData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ChemToolbox");
                if (Directory.Exists(globalData)) Directory.Delete(globalData, true);
            }
            catch { }

            // Unlike Uninstall, this deletes both whole fallback roots, which covers every year at
            // once.
            foreach (string dir in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ChemToolbox"),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "ChemToolboxData")
            })
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch { }
            }

            // 清理 HKCU 按需加载键
            RemoveAllDemandLoad();

            try
            {
                string tmp = Path.GetTempPath();
                foreach (string folder in new string[] { "ChemToolboxAuto", "ChemToolboxPreview" })
                {
                    string path = Path.Combine(tmp, folder);
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                }
            }
            catch { }

            return removed;
        }

        /// <summary>
        /// Deletes every Applications subkey whose name starts with ChemToolbox under each version
        /// and product in HKCU, so keys from any install year go without needing Detect. The keys
        /// are opened writable because DeleteSubKeyTree needs that, and any failure is ignored.
        /// </summary>
        private static void RemoveAllDemandLoad()
        {
            try
            {
                using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD", true))
                {
                    if (root == null) return;
                    foreach (string ver in root.GetSubKeyNames())
                    {
                        using (var verKey = root.OpenSubKey(ver, true))
                        {
                            if (verKey == null) continue;
                            foreach (string prod in verKey.GetSubKeyNames())
                            {
                                using (var apps = verKey.OpenSubKey(prod + @"\Applications", true))
                                {
                                    if (apps == null) continue;
                                    foreach (string app in apps.GetSubKeyNames())
                                    {
                                        if (app.StartsWith("ChemToolbox", StringComparison.OrdinalIgnoreCase))
                                        {
                                            try { apps.DeleteSubKeyTree(app, false); }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        // ---------------- 内部实现 ----------------

        private static byte[] ReadResource(string name)
        {
            // Loads one embedded resource fully into memory; a missing name throws
            // InvalidOperationException, which neither Install nor InstallPortable catches.
            var assembly = Assembly.GetExecutingAssembly();
            using (var s = assembly.GetManifestResourceStream(name))
            {
                if (s == null)
                    throw new InvalidOperationException("安装程序缺少内置文件：" + name);
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the bundle manifest for one year. ProductCode is derived from the year, so each
        /// year's bundle keeps the same code across reinstalls, while UpgradeCode is one value
        /// shared by every year. SeriesMin and SeriesMax are both set to the one series from
        /// SeriesForYear.
        /// </summary>
        private static string BuildPackageXml(InstalledCad cad)
        {
            string series = SeriesForYear(cad.Year);
            string product = StableGuid("ChemToolbox.Product." + cad.Year);
            string upgrade = StableGuid("ChemToolbox.Upgrade");
            string appName = "ChemToolbox" + cad.Year;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<ApplicationPackage SchemaVersion=\"1.0\"");
            sb.AppendLine("                    AutodeskProduct=\"AutoCAD\"");
            sb.AppendLine("                    Name=\"" + appName + "\"");
            sb.AppendLine("                    Description=\"化工工具箱：图框批量打印为 PDF\"");
            sb.AppendLine("                    AppVersion=\"1.0.1\"");
            sb.AppendLine("                    FriendlyName=\"化工工具箱 " + cad.Year + "\"");
            sb.AppendLine("                    ProductType=\"Application\"");
            sb.AppendLine("                    ProductCode=\"{" + product + "}\"");
            sb.AppendLine("                    UpgradeCode=\"{" + upgrade + "}\"");
            sb.AppendLine("                    SupportedOS=\"Win64\">");
            sb.AppendLine("  <CompanyDetails Name=\"化工工具箱\" />");
            sb.AppendLine("  <Components Description=\"化工工具箱主程序\">");
            sb.AppendLine("    <RuntimeRequirements OS=\"Win64\" Platform=\"AutoCAD*\" SeriesMin=\"" + series + "\" SeriesMax=\"" + series + "\" />");
            sb.AppendLine("    <ComponentEntry AppName=\"" + appName + "\"");
            sb.AppendLine("                    Version=\"1.0.1\"");
            sb.AppendLine("                    ModuleName=\"./Contents/Windows/ChemToolbox.dll\"");
            sb.AppendLine("                    AppDescription=\"框选图框，批量生成 PDF，并可合并为一个 PDF。\"");
            sb.AppendLine("                    LoadOnAutoCADStartup=\"True\"");
            sb.AppendLine("                    LoadOnCommandInvocation=\"True\">");
            sb.AppendLine("      <Commands GroupName=\"化工工具箱\">");
            sb.AppendLine("        <Command Global=\"HGTBX\" Local=\"HGTBX\" />");
            sb.AppendLine("        <Command Global=\"BPDF\" Local=\"BPDF\" />");
            sb.AppendLine("        <Command Global=\"HGTBXAUTO\" Local=\"HGTBXAUTO\" />");
            sb.AppendLine("        <Command Global=\"BPDFAUTO\" Local=\"BPDFAUTO\" />");
            sb.AppendLine("      </Commands>");
            sb.AppendLine("    </ComponentEntry>");
            sb.AppendLine("  </Components>");
            sb.AppendLine("</ApplicationPackage>");
            return sb.ToString();
        }

        /// <summary>
        /// 2020 gives R23.1, the value YearFromVersion maps back to 2020; any year up to 2018 gives
        /// R22.0, and any year after 2024 gives R25.0.
        /// </summary>
        private static string SeriesForYear(int year)
        {
            if (year <= 2018) return "R22.0";
            if (year == 2019) return "R23.0";
            if (year == 2020) return "R23.1";
            if (year == 2021) return "R24.0";
            if (year == 2022) return "R24.1";
            if (year == 2023) return "R24.2";
            if (year == 2024) return "R24.3";
            return "R25.0";
        }

        /// <summary>
        /// Hashes the UTF-8 text with MD5 and uses the 16 hash bytes directly as a GUID, so the
        /// same text always yields the same uppercase GUID string; the caller adds the braces.
        /// </summary>
        private static string StableGuid(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                return new Guid(h).ToString().ToUpperInvariant();
            }
        }
    }
}
