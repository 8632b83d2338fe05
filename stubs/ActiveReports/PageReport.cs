// Stand-in for the report library's page report model, which no registry here serves: only the
// members that PrintTemplatesUpgrade calls. It works on the report file itself (RDL XML): loading
// reads its DataSources and DataSets, saving writes them back and keeps the rest of the file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GrapeCity.ActiveReports.PageReportModel;

namespace GrapeCity.ActiveReports
{
    public class PageReport
    {
        private readonly XDocument document;
        private readonly XNamespace ns;

        public Report Report { get; } = new Report();

        public PageReport(FileInfo file)
        {
            // Streams, not paths: the caller's paths may hold backslashes that only FileStream maps.
            using (Stream stream = file.Open(FileMode.Open, FileAccess.Read))
                document = XDocument.Load(stream);
            ns = document.Root.Name.Namespace;
            foreach (XElement e in Items("DataSources", "DataSource"))
            {
                DataSource dataSource = new DataSource { Name = (string)e.Attribute("Name") };
                dataSource.ConnectionProperties.DataProvider = (string)e.Element(ns + "ConnectionProperties")?.Element(ns + "DataProvider");
                Report.DataSources.Add(dataSource);
            }
            foreach (XElement e in Items("DataSets", "DataSet"))
            {
                DataSet dataSet = new DataSet { Name = (string)e.Attribute("Name") };
                dataSet.Query.DataSourceName = (string)e.Element(ns + "Query")?.Element(ns + "DataSourceName");
                foreach (XElement f in e.Elements(ns + "Fields").Elements(ns + "Field"))
                    dataSet.Fields.Add(new Field { Name = (string)f.Attribute("Name"), DataField = (string)f.Element(ns + "DataField") });
                Report.DataSets.Add(dataSet);
            }
        }

        public void Save(FileInfo file)
        {
            // Each data source's ConnectString and each data set's CommandText are written empty,
            // and any other children of these items are dropped. ActiveReports' own Save writes
            // back the values its model holds.
            Replace("DataSources", Report.DataSources.Select(s => new XElement(ns + "DataSource", new XAttribute("Name", s.Name),
                new XElement(ns + "ConnectionProperties",
                    new XElement(ns + "DataProvider", s.ConnectionProperties.DataProvider),
                    new XElement(ns + "ConnectString")))));
            Replace("DataSets", Report.DataSets.Select(d => new XElement(ns + "DataSet", new XAttribute("Name", d.Name),
                new XElement(ns + "Query",
                    new XElement(ns + "DataSourceName", d.Query.DataSourceName),
                    new XElement(ns + "CommandText")),
                d.Fields.Count == 0 ? null : new XElement(ns + "Fields", d.Fields.Select(f => new XElement(ns + "Field", new XAttribute("Name", f.Name),
                    new XElement(ns + "DataField", f.DataField)))))));
            using (Stream stream = file.Open(FileMode.Create, FileAccess.Write))
                document.Save(stream);
        }

        private IEnumerable<XElement> Items(string list, string item)
        {
            return document.Root.Elements(ns + list).Elements(ns + item);
        }

        /// <summary>
        /// RDL allows no empty list, so an emptied one is removed; a new one goes to the end of the report.
        /// </summary>
        private void Replace(string name, IEnumerable<XElement> items)
        {
            XElement old = document.Root.Element(ns + name);
            XElement list = new XElement(ns + name, items);
            if (!list.HasElements)
                old?.Remove();
            else if (old != null)
                old.ReplaceWith(list);
            else
                document.Root.Add(list);
        }
    }
}

namespace GrapeCity.ActiveReports.PageReportModel
{
    public class Report
    {
        public List<DataSource> DataSources { get; } = new List<DataSource>();
        public DataSetCollection DataSets { get; } = new DataSetCollection();
    }

    public class DataSetCollection : List<DataSet>
    {
    }

    public interface IDataSet
    {
        string Name { get; }
    }

    public class DataSet : IDataSet
    {
        public string Name { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public Query Query { get; } = new Query();
    }

    public class Query
    {
        public string DataSourceName { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        public string DataField { get; set; }
    }

    public class DataSource
    {
        public string Name { get; set; }
        public ConnectionProperties ConnectionProperties { get; } = new ConnectionProperties();
    }

    public class ConnectionProperties
    {
        public string DataProvider { get; set; }
    }
}
