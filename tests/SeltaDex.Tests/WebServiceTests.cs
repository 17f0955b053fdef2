/*
 * Integration tests run against the LCA service provided by LcaServiceFixture: signing in,
 * downloading the material database, uploading a takeoff workbook and reading back calculated
 * results. Takeoff rebuilds the material rows from the test Model the way the settings command
 * collects them. Written locates the workbook that FillSheet saved, so FillSheet must run before
 * any upload that passes that path. Sign-in state lives in shared objects (User and
 * RevitUtil.Instance), so each test signs in itself before calling the service. Signing in with
 * the second account leaves a token that IsAuthorized rejects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Autodesk.Revit.DB;
using MaterialBase;
using ObdaTo;
using ObdaTo.Helpers;
using Xunit;
using Units = SeltaDex.Enumerations.Units;

namespace SeltaDex.Tests
{
    /// <summary>
    /// xUnit creates one LcaServiceFixture and shares it across all tests in this class.
    /// </summary>
    public class WebServiceTests : IClassFixture<LcaServiceFixture>
    {
        private const string Anna = "anna";
        private const string AnnasPassword = "carbon-2026";

        /// <summary>The takeoff of the model's walls, column and counted windows, as SettingsCommand collects it.</summary>
        private static List<MaterialInfo> Takeoff(Model model)
        {
            RevitUtil.Instance.Clear();
            var links = RevitUtil.Instance.GetDocuments(model.Doc);
            var unitType = SeltaDex.Utilities.UnitUtils.GetThicknessUnitType(model.Doc);
            var infos = new List<MaterialInfo>();
            foreach (var category in new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Windows })
            {
                // Windows are counted per unit, while walls and structural columns are measured by
                // volume.
                var unit = category == BuiltInCategory.OST_Windows ? Units.count : Units.volume;
                foreach (var material in RevitUtil.Instance.CollectMaterials(model.Doc, links, Model.Category(category, unit), ElementId.InvalidElementId))
                {
                    // Only Concrete and Glass get resource ids; every other material keeps a null
                    // ResourceId.
                    material.ResourceId = material.Name == "Concrete" ? "concrete_c30_37" : material.Name == "Glass" ? "window_double" : null;
                    // Flattens the rows returned for each of the material's elements into one
                    // list.
                    var rows = material.Elements.SelectMany(element => MaterialUtils.GetMaterialInformation(DocumentHelper.GetMaterial(model.Doc, new ElementId(material.Id)), element, null, material, unitType)).ToList();
                    if (unit == Units.count)
                    {
                        // CollectMaterialsData merges a counted material into its first row, with no thickness.
                        rows[0].Area = rows.Sum(m => m.Area);
                        rows[0].Volume = rows.Sum(m => m.Volume);
                        rows[0].Thikness = 0;
                        // Quantity takes the row count before trimming, so two window rows become
                        // one row with Quantity 2 and summed area and volume.
                        rows[0].Quantity = rows.Count;
                        rows.RemoveRange(1, rows.Count - 1);
                    }

                    infos.AddRange(rows);
                }
            }

            return infos;
        }

        /// <summary>Where SettingsCommand finds the workbook that FillSheet wrote.</summary>
        private static string Written(string fileName)
        {
            // The name must match the one given to FillSheet, and the extension is always .xlsx.
            return Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Autodesk\\Revit\\Addins\\2020\\SeltaDex\\" + fileName + ".xlsx";
        }

        [Fact]
        public void SignIn_KeepsTheUserAndAuthorizesOnlyAnUnexpiredToken()
        {
            // A wrong password gives null rather than a user or an exception.
            Assert.Null(HttpTask.Login(Anna, "wrong"));

            var user = LcaServiceFixture.SignIn(Anna, AnnasPassword);

            Assert.NotEmpty(user.Token);
            // The token must still be valid more than 50 minutes from now.
            Assert.True(user.ExpiredDateTime > DateTime.Now.AddMinutes(50));
            var loaded = new User();
            // Load reads the saved user back, so the name and token outlast the object that
            // sign-in returned.
            loaded.Load();
            Assert.Equal(new object[] { Anna, user.Token }, new object[] { loaded.UserName, loaded.Token });
            Assert.True(RevitUtil.Instance.IsAuthorized());
            LcaServiceFixture.SignIn("late", "expired-2026");
            Assert.False(RevitUtil.Instance.IsAuthorized());
        }

        [Fact]
        public void RefreshMaterials_DownloadsTheDatabaseOnlyWhenSignedIn()
        {
            // Deleting the whole folder keeps the file checks below from passing on files left by
            // an earlier run.
            var folder = Path.GetDirectoryName(ObdaTo.Constants.FILE_PATH_RESOURCE_DUMP);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            try
            {
                // The dialog makes its provider when it opens, before the user signs in.
                var provider = new SearchProvider();
                // With an expired sign-in, RefreshMaterials writes neither the dump nor the
                // special rules file.
                LcaServiceFixture.SignIn("late", "expired-2026");
                RevitUtil.Instance.RefreshMaterials();
                Assert.False(File.Exists(ObdaTo.Constants.FILE_PATH_RESOURCE_DUMP));
                Assert.False(File.Exists(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES));

                LcaServiceFixture.SignIn(Anna, AnnasPassword);
                RevitUtil.Instance.RefreshMaterials();

                // The provider was made before the download and still finds the new record, so it
                // reads the dump when searching and not only when constructed.
                provider.Update("LCA", "concrete", "EU", "epd");
                Assert.Equal(new[] { "concrete_low_carbon" }, provider.Search("", Units.volume).Select(r => r.ResourceId));
                Assert.Contains("Recycled aggregate", RevitUtil.Instance.LoadSpecialRules(true).Select(r => r.Name));
            }
            finally
            {
                // Removes the downloaded files even when an assertion fails, so later tests do not
                // read this download.
                File.Delete(ObdaTo.Constants.FILE_PATH_RESOURCE_DUMP);
                File.Delete(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES);
            }
        }

        [Fact]
        public void ExportAndSend_TheServiceHoldsTheTakeoffOrRefusesIt()
        {
            // FillSheet saves the Sent workbook in the folder Written points to, and the upload
            // then reads it from there.
            Assert.Equal("success", new ExcelExport().FillSheet("Sent", Takeoff(new Model()), "2020", new string[0], UnitTypes.MM));
            var user = LcaServiceFixture.SignIn(Anna, AnnasPassword);

            Assert.Equal("success", HttpTask.startHttpTask(Written("Sent"), "Sent.xlsx", "2020", "1.0"));

            var client = new WebClient();
            // The listing address comes from config and needs the bearer token. Its reply is split
            // on newlines into file names, one of which must be the upload.
            client.Headers[HttpRequestHeader.Authorization] = "Bearer " + user.Token;
            Assert.Contains("Sent.xlsx", client.DownloadString(readConfig.getConfigByKey("browser_url")).Split('\n'));
            LcaServiceFixture.SignIn("late", "expired-2026");
            // With an expired token the upload returns this message instead of success.
            Assert.Equal("Authentication failed. Sign in again.", HttpTask.startHttpTask(Written("Sent"), "Sent.xlsx", "2020", "1.0"));
        }

        [Fact]
        public void CarbonResults_AreCalculatedFromTheUploadedTakeoff()
        {
            var takeoff = Takeoff(new Model());
            Assert.Equal("success", new ExcelExport().FillSheet("Results", takeoff, "2020", new string[0], UnitTypes.MM));
            LcaServiceFixture.SignIn(Anna, AnnasPassword);

            HttpTask.CallFileUpload(Written("Results"), true, "1.0");
            // The file is uploaded first, then GetResultsHttpTask fetches the calculated workbook
            // that ExcelImport turns into result rows.
            var results = new ExcelImport().GetCalculationResults(HttpTask.GetResultsHttpTask(Written("Results"), "Results.xlsx", "2020", "1.0")).ToList();

            // Concrete 2 m3 and 1 m3 at 300 kg/m3 by its OCLID, insulation 1 and 0.5 m3 at 40 by its name,
            // the glass of 2 counted windows (0.02 m3) at 80 kg a unit by its OCLID.
            Assert.Equal(new[] { "Concrete", "Concrete", "Insulation", "Insulation", "Steel", "Glass" }, results.Select(r => r.IFCMaterial));
            // Dividing the kilograms by 1000 gives tonnes: 2 m3 × 300 = 600 kg gives 0.6, and 1 m3
            // gives 0.3. The insulation's 40 and 20 kg round to 0.0, and the glass's 2 × 80 = 160
            // kg rounds to 0.2.
            Assert.Equal(new[] { 0.6, 0.3, 0.0, 0.0, 0.0, 0.2 }, results.Select(r => Math.Round(r.ResultAbsolute / 1000, 1)));
            // Absolute over volume, so glass gives 160 kg / 0.02 m3 = 8000.
            Assert.Equal(new[] { 300.0, 300.0, 40.0, 40.0, 0.0, 8000.0 }, results.Select(r => Math.Round(r.ResultByVolume, 6)));
            // The five non-zero shares add up to exactly 100.
            Assert.Equal(new[] { 53.6, 26.8, 3.6, 1.8, 0.0, 14.2 }, results.Select(r => Math.Round(r.PercentOfTotal, 6)));
            Assert.Equal(new[] { 1.0, 2.0, 4.0, 5.0, 0.0, 3.0 }, results.Select(r => r.AbsoluteShareQuintile));
            Assert.Equal(new[] { 2.0, 3.0, 4.0, 5.0, 0.0, 1.0 }, results.Select(r => r.IntensityQuintile));
            // The ignored steel row carries zero in every numeric column above.
            Assert.Equal(new[] { "OK", "OK", "OK", "OK", "IGNORED", "OK" }, results.Select(r => r.ResultStatus));
            // Insulation had no ResourceId in the takeoff, yet it comes back with mineral_wool, so
            // the service assigns that id itself.
            Assert.Equal(new[] { "concrete_c30_37", "mineral_wool" }, results.Take(4).Select(r => r.IdData).Distinct());
            // SettingsCommand finds each material's rows by name, class and thickness validity.
            Assert.All(takeoff, m => Assert.Contains(results, r => string.Compare(r.IFCMaterial, m.Material, true) == 0 && string.Compare(r.Class, m.Class, true) == 0 && r.IsValidThickness == m.IsValidThickness));

            LcaServiceFixture.SignIn("late", "expired-2026");
            // Once the token has expired, fetching results returns null instead of a workbook
            // path.
            Assert.Null(HttpTask.GetResultsHttpTask(Written("Results"), "Results.xlsx", "2020", "1.0"));
        }

        [Fact]
        public void MaterialDetails_ReachTheResourcePage()
        {
            LcaServiceFixture.SignIn(Anna, AnnasPassword);

            Assert.True(InternetConnection.ConnectMain());
            Assert.True(InternetConnection.CheckForInternetConnection("material_details"));
            // GetMaterialLink builds the page address for a resource id, and the page text names
            // that resource.
            Assert.Contains("Structural steel section", new WebClient().DownloadString(HttpTask.GetMaterialLink("steel_section", "1.0")));
        }
    }
}
