/*
 * Tests the troubleshooter listing. Each test builds its own TestHome, writes category, advisor,
 * pack and contact files into it, and checks the names and action strings that
 * home.Solve.GetCategories and home.Entities give back. An action is a tag followed by
 * pipe-separated fields, such as "OCA|wifi.msi", "NoListed|Input" or "LandingPage|Pen:Pen|". The
 * asserts expect every category's list to end with the not-listed entry. The `using` blocks
 * dispose each home when its test ends.
 */
using System;
using System.IO;
using System.Linq;
using SolveAPI.Entities;
using Xunit;

namespace SolveBL.Tests
{
    public class ListingTests
    {
        /// <summary>
        /// Name of the entry the asserts expect as the last item of every category list.
        /// </summary>
        private const string NotListed = "My problem is not listed here";

        [Fact]
        public void CategoriesListTheShippedCategoriesEachWithNotListedHere()
        {
            using (TestHome home = new TestHome())
            {
                TroubleshooterCategory[] categories = home.Solve.GetCategories();

                // Assert.Equal on sequences compares element by element, so the categories must
                // come back in exactly this order. With no advisor files written, each category
                // holds only the not-listed entry, whose action is "NoListed|" plus the category
                // name, e.g. "NoListed|Input".
                Assert.Equal(new[] { "Input", "Storage", "Applications", "Network", "System", "Touch" }, categories.Select(c => c.Name));
                foreach (TroubleshooterCategory category in categories)
                {
                    TroubleshooterEntity item = home.Solve.GetEntitiesForCategory(category).Single();
                    Assert.Equal(NotListed, item.Name);
                    Assert.Equal("NoListed|" + category.Name, item.Action);
                }
            }
        }

        [Fact]
        public void CategoriesAreCachedAndAMissingCategoryFileGivesNone()
        {
            using (TestHome home = new TestHome())
            {
                Assert.Equal(6, home.Solve.GetCategories().Length);
                // The category file is deleted and an Input advisor is written only after the
                // first call.
                File.Delete(home.Path("DTD/DiagCategory.xml"));
                home.Write("ProgramData/PELVOVANCare/OCA.xml", "<Advisors><Advisor OS=\".*\" Arch=\"" + Arch + "\" Type=\"Advisor\" FileName=\"a.msi\"><Category>Input</Category><Title>New</Title></Advisor></Advisors>");

                // The count stays at 6 after the category file is gone, and Input still holds a
                // single entry. Files written or removed after the first listing therefore have no
                // effect.
                Assert.Equal(6, home.Solve.GetCategories().Length);
                Assert.Single(home.Entities("Input"));
            }
            // A fresh home that lacks the category file from the start gives an empty array rather
            // than throwing.
            using (TestHome home = new TestHome())
            {
                File.Delete(home.Path("DTD/DiagCategory.xml"));
                Assert.Empty(home.Solve.GetCategories());
            }
        }

        [Fact]
        public void OcaAdvisorsAreFilteredByOsArchTypeCategoryAndFileName()
        {
            using (TestHome home = new TestHome())
            {
                // Template fields: {0} OS pattern, {1} architecture, {2} type, {3} file name, {4}
                // category markup, {5} title, which is also reused for the description.
                string item = "<Advisor OS=\"{0}\" Arch=\"{1}\" Type=\"{2}\" FileName=\"{3}\">{4}<Title>{5}</Title><Desc>{5} desc</Desc></Advisor>";
                string network = "<Category>Network</Category>";
                home.Write("ProgramData/PELVOVANCare/OCA.xml", "<Advisors>"
                    + string.Format(item, ".*", Arch, "Advisor", "wifi.msi", network, "Wi-Fi")
                    + string.Format(item, ".*", Arch, "Advisor", "http://127.0.0.1/kb.exe", "<Categories><Lang Code=\"ja_jp\"><Item><Type>Network</Type><Title>JP</Title></Item></Lang><Lang Code=\"en_us\"><Item><Type>Network</Type><Title>Localized</Title></Item></Lang></Categories>", "Plain")
                    + string.Format(item, ".*", Arch == "64" ? "32" : "64", "Advisor", "arch.msi", network, "Other arch")
                    + string.Format(item, "^0\\.", Arch, "Advisor", "os.msi", network, "Other OS")
                    + string.Format(item, ".*", Arch, "Driver", "driver.msi", network, "Driver")
                    + string.Format(item, ".*", Arch, "Advisor", "tool.zip", network, "Zip")
                    + string.Format(item, ".*", Arch, "Advisor", "ftp://127.0.0.1/a.exe", network, "Ftp")
                    + string.Format(item, ".*", Arch, "Advisor", "input.exe", "<Category>Input</Category>", "Input")
                    + "</Advisors>");
                // A Windows pack index for networking whose name and description point into a
                // resource file that holds plain text; the expected Network list contains no entry
                // for it.
                home.Write("Windows/diagnostics/index/Networking.xml", "<Pack><Index><Category>Network and Internet</Category><RequiresAdminPrivileges>true</RequiresAdminPrivileges></Index><Execution><Package Path=\"%windir%\\diagnostics\\system\\Networking\" /></Execution></Pack>");
                home.Write("ProgramFiles/PELVOVANCare/diagnostics/system/Networking/DiagPackage.diagpkg", "<DiagPackage><DisplayInformation><Name>@pkg.dll,-1</Name><Description>@pkg.dll,-2</Description></DisplayInformation></DiagPackage>");
                home.Write("ProgramFiles/PELVOVANCare/diagnostics/system/Networking/en-US/DiagPackage.dll.mui", "not a Windows resource file");

                TroubleshooterEntity[] entities = home.Entities("Network");

                Assert.Equal(new[] { "Wi-Fi", "Localized", NotListed }, entities.Select(e => e.Name));
                Assert.Equal(new[] { "OCA|wifi.msi", "OCA|http://127.0.0.1/kb.exe" }, entities.Take(2).Select(e => e.Action));
                // The first OCA advisor is expected to report that it needs elevation.
                Assert.True(entities[0].RequiresElevation);
                Assert.Equal("Localized", entities[1].Name);
                Assert.Equal("Input", home.Entities("Input")[0].Name);
            }
        }

        [Fact]
        public void DtdAdvisorsFollowRegionCultureFallbacksAndTheFeatureSwitch()
        {
            using (TestHome home = new TestHome())
            {
                string label = "<Label><Name>{0}</Name><Description>{0} desc</Description></Label>";
                home.WriteEncrypted("DTD/Storage/Disk/diag.enc", "script");
                home.Write("DTD/Storage/Disk/mainUI.en-US.xml", string.Format(label, "Disk"));
                home.WriteEncrypted("DTD/Storage/Memory/diag.enc", "script");
                home.Write("DTD/Storage/Memory/Config.xml", "<Config><SupportRegion Name=\"JP\" DefaultLanguage=\"ja-JP\" /><SupportRegion Name=\"US\" DefaultLanguage=\"fr-FR\" /></Config>");
                home.Write("DTD/Storage/Memory/mainUI.fr-FR.xml", string.Format(label, "Memoire"));
                home.WriteEncrypted("DTD/Storage/Battery/diag.enc", "script");
                home.Write("DTD/Storage/Battery/Config.xml", "<Config><SupportRegion Name=\"US\" DefaultLanguage=\"de-DE\" /></Config>");
                home.Write("DTD/Storage/Battery/mainUI.en-US.xml", string.Format(label, "Battery"));
                home.Write("DTD/Storage/Japan/Config.xml", "<Config><SupportRegion Name=\"JP\" DefaultLanguage=\"ja-JP\" /></Config>");
                home.WriteEncrypted("DTD/Storage/Japan/diag.enc", "script");
                home.Write("DTD/Storage/Japan/mainUI.en-US.xml", string.Format(label, "Japan"));
                home.Write("DTD/Storage/NoScript/mainUI.en-US.xml", string.Format(label, "NoScript"));

                TroubleshooterEntity[] us = home.Entities("Storage");
                // Sorting puts the not-listed entry last and the rest by name, so the order in
                // which the code returns them does not matter. Under the default region, Disk
                // comes from its en-US label. Memory maps region US to fr-FR and shows "Memoire".
                // Battery maps US to de-DE, which has no label file, and still shows its en-US
                // label. Japan supports only JP, and NoScript has no diag.enc, so neither is
                // listed.
                Assert.Equal(new[] { "Battery", "Disk", "Memoire", NotListed }, us.Select(e => e.Name).OrderBy(n => n == NotListed).ThenBy(n => n));
                // A DTD advisor's action is its folder path with no trailing separator;
                // backslashes are turned into slashes only to compare.
                Assert.Equal(home.Path("DTD/Storage/Disk").TrimEnd('/'), us.Single(e => e.Name == "Disk").Action.Replace('\\', '/'));

                // With region JP only Japan remains, shown through its en-US label. Memory lists
                // JP but has only a fr-FR label, and Disk and Battery drop out as well.
                home.Set("Region", "JP");
                Assert.Equal(new[] { "Japan", NotListed }, home.Entities("Storage").Select(e => e.Name).OrderBy(n => n == NotListed).ThenBy(n => n));

                // The Backstage feature switch removes every DTD advisor from Storage.
                home.Set("Features", "Backstage");
                Assert.Equal(new[] { NotListed }, home.Entities("Storage").Select(e => e.Name));
            }
        }

        [Fact]
        public void TouchListsLandingPagesAndTheCalibrationTool()
        {
            using (TestHome home = new TestHome())
            {
                home.Write("ProgramData/PELVOVANCare/Contact/LangRegion/en-US/Contacts.xml",
                    "<Contacts><TroubleshooterSection UrlValue=\"\"><Category><Pen Link=\"Pen input\" Sub=\"Pen\" URL=\"\" />"
                    + "<Screen Link=\"Screen\" URL=\"" + TestHome.Encrypt("http://127.0.0.1/screen") + "\" /></Category></TroubleshooterSection></Contacts>");
                // Touch entries come from the child elements of Contacts.xml's Category in
                // document order, named by their Link attribute.
                Assert.Equal(new[] { "Pen input", "Screen", NotListed }, home.Entities("Touch").Select(e => e.Name));

                // The calibration entry appears only once CalibG4.exe exists, after the landing
                // pages and before the not-listed entry.
                home.Write("ProgramFiles/PELVOVANCare/TouchPen/CalibG4.exe", "tool");
                TroubleshooterEntity[] touch = home.Entities("Touch");

                Assert.Equal(new[] { "Pen input", "Screen", "Touch panel calibration", NotListed }, touch.Select(e => e.Name));
                // Action layout: "LandingPage|", the element name, then ":" and Sub when Sub is
                // set, then "|" and the URL. An empty URL leaves the field empty. Screen's URL is
                // written through TestHome.Encrypt and expected back in plain form.
                Assert.Equal("LandingPage|Pen:Pen|", touch[0].Action);
                Assert.Equal("LandingPage|Screen|http://127.0.0.1/screen", touch[1].Action);
                Assert.EndsWith("TouchPen\\CalibG4.exe", touch[2].Action);
                // This home has no OCA file, so Network holds only the not-listed entry.
                Assert.Single(home.Entities("Network"));
            }
        }

        private static string Arch
        {
            // Architecture written into test advisors so they match the running OS; the opposite
            // value marks the advisor that must be filtered out.
            get { return Environment.Is64BitOperatingSystem ? "64" : "32"; }
        }
    }
}
