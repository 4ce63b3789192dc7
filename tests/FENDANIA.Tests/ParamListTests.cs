using System.Data;
using System.IO;
using System.Xml;
using FENDANIA.Client.Core;
using Xunit;

namespace FENDANIA.Tests
{
    public class ParamListTests
    {
        private static readonly XmlObjectPart Part = new XmlObjectPart("Object", "Name", "Type", "Reset", "Item", "Key");

        private static string Write(ParamList list)
        {
            var sw = new StringWriter();
            var writer = new XmlTextWriter(sw) { Formatting = Formatting.Indented };
            writer.WriteStartElement("FENDANIA.Communication");
            list.ToXml(writer, Part);
            writer.WriteEndElement();
            return sw.ToString();
        }

        private static void Read(ParamList target, string xml)
        {
            var reader = new XmlTextReader(new StringReader(xml));
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Object" && reader.Depth == 1)
                    target.ReadFromXml(reader, Part);
        }

        [Fact]
        public void XmlRoundTripKeepsNestedListsAndResetClearsOldItems()
        {
            var list = new ParamList
            {
                ["Request"] = new ParamList { ["Command"] = "LoadFunctionData", ["Inner"] = new ParamList { ["Deep"] = "x<y" } },
                ["Response"] = new ParamList { ["Invoke"] = "Step1" }
            };
            var read = new ParamList { ["Response"] = new ParamList { ["Old"] = "kept" } };
            Read(read, Write(list));

            Assert.Equal("LoadFunctionData", read.GetParam("Request.Command"));
            Assert.Equal("x<y", read.GetParam("Request.Inner.Deep"));
            Assert.Equal("Step1", read.GetParam("Response.Invoke"));
            Assert.Equal("kept", read.GetParam("Response.Old"));

            Read(read, "<R>\n  <Object Name=\"Response\" Reset=\"1\">\n    <Item Key=\"New\">v</Item>\n  </Object>\n</R>");
            Assert.Null(read.GetParam("Response.Old"));
            Assert.Equal("v", read.GetParam("Response.New"));
        }

        [Fact]
        public void ItemsWithNoWhitespaceBetweenThemAreAllRead()
        {
            var read = new ParamList();
            Read(read, "<R><Object Name=\"A\"><Item Key=\"x\">1</Item><Item Key=\"y\">2</Item></Object>" +
                "<Object Name=\"B\"><Item Key=\"z\">3</Item></Object><Object Name=\"C\"><Item Key=\"w\">4</Item></Object></R>");
            Assert.Equal("2", read.GetParam("A.y"));
            Assert.Equal("3", read.GetParam("B.z"));
            Assert.Equal("4", read.GetParam("C.w"));
        }

        [Fact]
        public void DottedNamesNeedExistingChildren()
        {
            var list = new ParamList { ["A"] = new ParamList() };
            list.SetParam("A.X", "1");
            Assert.Equal("1", list.GetParam("A.X"));
            Assert.Throws<System.NullReferenceException>(() => list.SetParam("B.X", "1"));
        }

        [Fact]
        public void CopyDataCopiesEachPair()
        {
            var list = new ParamList
            {
                ["InitFunction"] = new ParamList(),
                ["Task"] = new ParamList { ["PickInfo"] = "3 ks", ["Other"] = "o" }
            };
            list.CopyData("InitFunction.InfoTextLine2=Task.PickInfo;;InitFunction.Copy=Task.Other", ";");
            Assert.Equal("3 ks", list.GetParam("InitFunction.InfoTextLine2"));
            Assert.Equal("o", list.GetParam("InitFunction.Copy"));
        }

        [Fact]
        public void IncludeDataRowCopiesColumnsAndDataSetName()
        {
            var ds = new DataSet("BATCHES");
            var table = ds.Tables.Add("Record");
            table.Columns.Add("ID");
            table.Columns.Add("Name");
            table.Columns.Add("Quantity", typeof(int));
            table.Columns.Add("Note");
            var row = table.Rows.Add("7", "B-7", 5, null);

            var list = new ParamList();
            list.IncludeDataRow("MainDataRow", row);
            Assert.Equal("BATCHES", list.GetParam("MainDataRow.DSID"));
            Assert.Equal("B-7", list.GetParam("MainDataRow.Name"));
            Assert.Equal("5", list.GetParam("MainDataRow.Quantity"));
            Assert.Equal("", list.GetParam("MainDataRow.Note"));
            Assert.Contains("Type=\"DataRow\"", Write(list));
        }

        [Fact]
        public void GetDataSetReadsTablesAndDsid()
        {
            var list = new ParamList
            {
                ["MainDataSet"] = "<DS><Column><FieldName>Name</FieldName><Label>Batch</Label></Column>" +
                    "<Record><ID>1</ID><Name>B-1</Name></Record><Record><ID>2</ID><Name>B-2</Name></Record>" +
                    "<Dataset><DSID>BATCHES</DSID></Dataset></DS>"
            };
            var ds = list.GetDataSet("MainDataSet");
            Assert.Equal("BATCHES", ds.DataSetName);
            Assert.Equal(2, ds.Tables["Record"].Rows.Count);
            Assert.Equal("Batch", ds.Tables["Column"].Rows[0]["Label"]);
            Assert.Null(new ParamList().GetDataSet("MainDataSet"));
        }
    }
}
