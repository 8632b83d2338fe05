/*
 * Integration tests that drive the print-template upgrade handler over HTTP through Host. Each
 * test clears one cid, writes RDL report templates into the templates folder, calls UpgradeAll or
 * UpgradeSingle for that cid, and then reads back the upgraded "New" twin files or the JSON
 * upgrade log. Template builds a minimal report, DataSets reads back each data set's field list,
 * and Log maps each template file to its message: "S" on success, a message starting "F:" on
 * failure. Each test uses its own cid so that files and log entries from one test don't show up in
 * another.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xunit;

namespace jsViewdemo.Tests
{
    /// <summary>
    /// Upgrades against the metadata server stand-in that start.sh runs with stubs/MetaServer/meta.json.
    /// </summary>
    [Collection("host")]
    public class PrintTemplatesUpgradeTests
    {
        /// <summary>
        /// Ends at "action=", so callers append the action name and then its own "&amp;" query
        /// arguments.
        /// </summary>
        private const string Upgrade = Host.Url + "PrintTemplatesUpgrade.ashx?action=";
        /// <summary>
        /// Every element that is built or searched for is in this namespace. A lookup without it
        /// would match nothing.
        /// </summary>
        private static readonly XNamespace Rdl = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";

        /// <summary>
        /// Writes a report with one SQL data source named Old and one data set per name. Each data
        /// set queries Old and has the single field "old", so any other field found later must come
        /// from the upgrade. The Title textbox lets a test check that body content survives.
        /// </summary>
        private static void Template(string path, params string[] dataSets)
        {
            new XDocument(new XElement(Rdl + "Report",
                new XElement(Rdl + "DataSources", new XElement(Rdl + "DataSource", new XAttribute("Name", "Old"),
                    new XElement(Rdl + "ConnectionProperties", new XElement(Rdl + "DataProvider", "SQL"), new XElement(Rdl + "ConnectString", "server=old")))),
                new XElement(Rdl + "DataSets", dataSets.Select(name => new XElement(Rdl + "DataSet", new XAttribute("Name", name),
                    new XElement(Rdl + "Query", new XElement(Rdl + "DataSourceName", "Old"), new XElement(Rdl + "CommandText", "select 1")),
                    new XElement(Rdl + "Fields", new XElement(Rdl + "Field", new XAttribute("Name", "old"), new XElement(Rdl + "DataField", "old")))))),
                new XElement(Rdl + "Body", new XElement(Rdl + "ReportItems", new XElement(Rdl + "Textbox", new XAttribute("Name", "Title"), new XElement(Rdl + "Value", "销售合同")))),
                new XElement(Rdl + "Width", "8in"))).Save(path);
        }

        private static Dictionary<string, string> Log(int cid)
        {
            // ToDictionary throws on a repeated fileName, so the log must hold one entry per
            // template.
            return JsonConvert.DeserializeObject<List<UpgardReslt>>(Host.Get(Upgrade + "UpgradeLog&cid=" + cid)).ToDictionary(r => r.fileName, r => r.UpgardMsg);
        }

        /// <summary>
        /// Each data set's name with its data fields, after checking that its data source is a DATASET one.
        /// </summary>
        private static Dictionary<string, string> DataSets(XDocument report)
        {
            // Single() throws unless each data source has exactly one DataProvider. The result is
            // the names of sources whose provider is DATASET.
            string[] sources = report.Descendants(Rdl + "DataSource").Where(s => (string)s.Descendants(Rdl + "DataProvider").Single() == "DATASET")
                .Select(s => (string)s.Attribute("Name")).ToArray();
            return report.Descendants(Rdl + "DataSet").ToDictionary(d => (string)d.Attribute("Name"), d =>
            {
                // Fails the test if any data set still points at a non-DATASET source such as Old.
                Assert.Contains((string)d.Descendants(Rdl + "DataSourceName").Single(), sources);
                // Joins the DataField values in document order, for example
                // "contractNo,signDate,totalAmount".
                return string.Join(",", d.Descendants(Rdl + "DataField").Select(f => f.Value));
            });
        }

        [Fact]
        public void UpgradeAllGivesEachTemplateANewTwinWithTheNewPlatformsDataSets()
        {
            Host.Clear("7001");
            // Three data sets go in, but only the first two are expected in the twin, so the one
            // ending in _9 must be dropped.
            Template(Path.Combine(Host.Templates, "T_7001_SC001.rdlx"), "销售合同主档_1", "销售合同明细_2", "旧数据_9");
            Template(Path.Combine(Host.Templates, "T_7001_SC002.rdlx"), "业务员_saleMan", "抬头_exportCompany", "客户_customer");

            Host.Get(Upgrade + "UpgradeAll&cid=7001");

            // The twin's name puts "New" in front of the module code: SC001 becomes NewSC001.
            XDocument contract = XDocument.Load(Path.Combine(Host.Templates, "T_7001_NewSC001.rdlx"));
            Assert.Equal(new Dictionary<string, string>
            {
                ["销售合同主档_1"] = "contractNo,signDate,totalAmount",
                ["销售合同明细_2"] = "spuCode,qty"
            }, DataSets(contract));
            Assert.Equal("销售合同", contract.Descendants(Rdl + "Textbox").Single().Value);
            Dictionary<string, string> order = DataSets(XDocument.Load(Path.Combine(Host.Templates, "T_7001_NewSC002.rdlx")));
            // Compares keys in enumeration order, which for this add-only dictionary is the twin's
            // data-set order. That order and the names both differ from what went into the
            // template.
            Assert.Equal(new[] { "出口公司抬头信息_exportCompany", "业务员信息_saleMan", "单据客户信息_customer" }, order.Keys);
            // Only the first two fields are fixed here. The rest of the list is not checked.
            Assert.StartsWith("exportCode,exportName,", order["出口公司抬头信息_exportCompany"]);
            Assert.Equal("nickName,realName,email,enName,landLine,mobile,seal", order["业务员信息_saleMan"]);
            Assert.Equal("custName,custAddress", order["单据客户信息_customer"]);
            // The log is keyed by the original file names, not the twins.
            Assert.Equal(new Dictionary<string, string> { ["T_7001_SC001.rdlx"] = "S", ["T_7001_SC002.rdlx"] = "S" }, Log(7001));
        }

        [Fact]
        public void UpgradeSingleUpdatesTheTemplatesEntryInTheLog()
        {
            Host.Clear("7002");
            string path = Path.Combine(Host.Templates, "T_7002_SC001.rdlx");
            // "<Report>" is not well-formed XML, so the first upgrade must fail.
            File.WriteAllText(path, "<Report>");
            Host.Get(Upgrade + "UpgradeAll&cid=7002");
            Assert.StartsWith("F:", Log(7002)["T_7002_SC001.rdlx"]);

            // After a valid rewrite, a single upgrade must replace the failed entry instead of
            // adding one.
            Template(path, "销售合同主档_1");
            Host.Get(Upgrade + "UpgradeSingle&cid=7002&fileName=T_7002_SC001.rdlx");

            Assert.Equal("S", Log(7002)["T_7002_SC001.rdlx"]);
        }

        [Fact]
        public void UpgradeSingleThatFailsLeavesANewTemplateAsItWas()
        {
            Host.Clear("7005");
            string path = Path.Combine(Host.Templates, "T_7005_NewSC001.rdlx");
            // An already upgraded NewSC001 file with a data set ending in _3. The test expects its
            // upgrade to fail and compares the text byte for byte.
            Template(path, "销售合同主档_1", "销售合同附件_3");
            string before = File.ReadAllText(path);

            Host.Get(Upgrade + "UpgradeSingle&cid=7005&fileName=T_7005_NewSC001.rdlx");

            Assert.Equal(before, File.ReadAllText(path));
        }

        [Fact]
        public void UpgradeFailsForAModuleTheServerDoesNotKnow()
        {
            Host.Clear("7003");
            // The module code ZZ is expected to be unknown to the server.
            Template(Path.Combine(Host.Templates, "T_7003_ZZ001.rdlx"), "销售合同主档_1");

            Host.Get(Upgrade + "UpgradeAll&cid=7003");

            Assert.StartsWith("F:", Log(7003)["T_7003_ZZ001.rdlx"]);
        }

        [Fact]
        public void UpgradeSingleLeavesAFileOutsideTheTemplatesFolderAlone()
        {
            Host.Clear("7004");
            // Sits in the web root, which the "../" name below reaches from the templates folder.
            string outside = Path.Combine(Host.WebRoot, "T_7004_SC001.rdlx");
            Template(outside, "销售合同主档_1");
            try
            {
                Host.Get(Upgrade + "UpgradeSingle&cid=7004&fileName=../T_7004_SC001.rdlx");
            }
            finally
            {
                // Deleted even when the request throws, so the file can't affect later runs.
                File.Delete(outside);
            }

            // No twin may appear in the templates folder or next to the outside file.
            Assert.Empty(Directory.GetFiles(Host.Templates, "T_7004_*"));
            Assert.False(File.Exists(Path.Combine(Host.WebRoot, "T_7004_NewSC001.rdlx")));
        }
    }
}
