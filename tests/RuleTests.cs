/*
 * Unit tests that call EBAXMLConverter, EBAXml, XmlRoot and LPPage directly with XML strings and
 * fixed dates, with no web request. The converter tests cover both directions: GetEBAXML writes
 * records with a key in xk and letters for the other fields, and SetEBAXML reads them back. Each
 * test builds its own objects, so no state passes from one test to another. SaveHandler lets the
 * EBAXml change-set accessors run on a string by filling the same fields that a request would.
 */
using System;
using System.Collections;
using System.Xml;
using PriviNia.Utils;
using Xunit;

// The rules that run without a web request: the grid XML converter, the multi-grid change set
// and LPPage's text and date helpers.
public class RuleTests
{
	[Fact]
	public void GetEBAXMLPutsTheKeyInXkAndLettersTheOtherFieldsPastZ()
	{
		EBAXMLConverter converter = new EBAXMLConverter();
		converter.KeyFieldName = "id";
		ArrayList values = new ArrayList();
		string fields = "";
		// Field 1 is the key and the other 28 fields are lettered in order. So f0 gets a, f2 gets
		// b, and fk gets the (k-1)th letter: f26 is z, and f27 and f28 run on to aa and ab.
		for (int i = 0; i < 29; i++)
		{
			converter.AddField(i == 1 ? "id" : "f" + i);
			values.Add(i == 1 ? "K" : "v" + i);
			// Builds the expected list "f0|f2|…|f28". No bar goes before f0, and the key at i == 1
			// adds nothing, so the list has no leading or doubled bar.
			fields += i == 1 ? "" : (i == 0 ? "" : "|") + "f" + i;
		}
		converter.AddRecord(values);
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(converter.GetEBAXML());
		Assert.Equal(fields, doc.DocumentElement.GetAttribute("fields"));
		// The keys attribute is expected to list the same non-key fields as fields.
		Assert.Equal(fields, doc.DocumentElement.GetAttribute("keys"));
		XmlElement record = (XmlElement)doc.DocumentElement.FirstChild;
		Assert.Equal("e", record.Name);
		Assert.Equal("K", record.GetAttribute("xk"));
		Assert.Equal("v0", record.GetAttribute("a"));
		Assert.Equal("v2", record.GetAttribute("b"));
		Assert.Equal("v26", record.GetAttribute("z"));
		Assert.Equal("v27", record.GetAttribute("aa"));
		Assert.Equal("v28", record.GetAttribute("ab"));
	}

	[Fact]
	public void GetEBAXMLEncodesMarkupAndNewlines()
	{
		EBAXMLConverter converter = new EBAXMLConverter();
		converter.KeyFieldName = "key";
		converter.AddField("key");
		converter.AddField("a<b>");
		converter.AddRecordWithType("r", new ArrayList { "R&D \"1\"", "x&\"<>\n" });
		// The expected output escapes both field names and values, writes the newline as &#10;,
		// uses the tag passed to AddRecordWithType, and has two spaces before "/>".
		Assert.Equal("<root fields=\"a&lt;b&gt;\" keys=\"a&lt;b&gt;\"><r xk=\"R&amp;D &quot;1&quot;\" a=\"x&amp;&quot;&lt;&gt;&#10;\"  /></root>",
			converter.GetEBAXML());
	}

	[Fact]
	public void SetEBAXMLMapsFieldsAndReadsLettersUntilTheFirstGap()
	{
		EBAXMLConverter converter = new EBAXMLConverter();
		// Letters are read a, b, and then stop at the missing c, so d="lost" never reaches Values.
		// Field maps are numbered from 1.
		converter.SetEBAXML("<root fields=\"name|city|zip\"><insert xk=\"5\" a=\"Eve &quot;E&quot;\" b=\"Rome\" d=\"lost\" /><delete xk=\"2\" /></root>");
		FieldMappings[] maps = converter.GetFieldMaps();
		Assert.Equal(new[] { "name", "city", "zip" }, Array.ConvertAll(maps, m => m.FieldName));
		Assert.Equal(new[] { 1, 2, 3 }, Array.ConvertAll(maps, m => m.Index));
		EBAXMLRecord[] records = converter.GetRecords();
		Assert.Equal("insert", records[0].EBAType);
		Assert.Equal("5", records[0].Key);
		Assert.Equal(new ArrayList { "Eve \"E\"", "Rome" }, records[0].Values);
		Assert.Equal("delete", records[1].EBAType);
		Assert.Empty(records[1].Values);
	}

	[Fact]
	public void SaveHandlerNumbersRecordsByTypeAndReadsFieldsByNumberAndName()
	{
		// Records are indexed within their own type: insert 0 is xk 5 and insert 1 is xk 6. Field
		// 0 is the key, and an index past the last record gives "". Named lookups ignore case,
		// "$KEY" gives the key, and the update's " Ann " is expected trimmed. getFieldValue counts
		// all records in document order.
		SaveHandler page = new SaveHandler("<root fields=\"name|city\"><update xk=\"1\" a=\" Ann \" b=\"Oslo\" /><insert xk=\"5\" a=\"Eve\" b=\"Rome\" />"
			+ "<delete xk=\"2\" /><insert xk=\"6\" a=\"Fay\" b=\"\" /></root>");
		Assert.Equal(2, page.EBASaveHandler_ReturnInsertCount());
		Assert.Equal(1, page.EBASaveHandler_ReturnUpdateCount());
		Assert.Equal(1, page.EBASaveHandler_ReturnDeleteCount());
		Assert.Equal(3, page.EBASaveHandler_ReturnCount());
		Assert.Equal("6", page.EBASaveHandler_ReturnInsertField(1, 0));
		Assert.Equal("Fay", page.EBASaveHandler_ReturnInsertField(1, 1));
		Assert.Equal("", page.EBASaveHandler_ReturnInsertField(2, 1));
		Assert.Equal("Ann", page.EBASaveHandler_ReturnUpdateField(0, 1));
		Assert.Equal("Rome", page.XEBASaveHandler_ReturnInsertField(0, "CITY"));
		Assert.Equal("1", page.XEBASaveHandler_ReturnUpdateField(0, "$KEY"));
		Assert.Equal("", page.XEBASaveHandler_ReturnUpdateField(0, "zip"));
		Assert.Equal("2", page.EBASaveHandler_ReturnDeleteField(0));
		Assert.Equal("Ann", page.EBASaveHandler_getFieldValue(0, "name"));
		Assert.Equal("Eve", page.EBASaveHandler_getFieldValue(1, "name"));
	}

	// EBASaveHandler_ProcessRecords reads the request; outside one, the same steps on a string.
	class SaveHandler : EBAXml
	{
		/// <summary>
		/// The base constructor runs first. This body then does the parsing steps in order, so the
		/// accessors find records and field maps already set.
		/// </summary>
		public SaveHandler(string xml)
		{
			EBA_Converter.SetEBAXML(xml);
			EBA_updategramRecords = EBA_Converter.GetRecords();
			arFieldMaps = EBA_Converter.GetFieldMaps();
		}
	}

	[Fact]
	public void XmlRootCountsRecordsAndReadsFieldsByNameInAnyCase()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<root fields=\"name|city\"><insert xk=\"5\" a=\"Eve\" b=\"Rome\" /><update xk=\"1\" a=\"Ann\" b=\"Bergen\" />"
			+ "<insert xk=\"6\" a=\"Fay\" /><delete xk=\"2\" /></root>");
		XmlRoot root = new XmlRoot();
		root.ProcessRecords(1, doc.DocumentElement);
		Assert.Equal(2, root.GetInsertCount());
		Assert.Equal(1, root.GetUpdateCount());
		Assert.Equal(1, root.GetDeleteCount());
		// The key comes back as an int. A missing attribute (insert 1 has no b), an unknown field
		// and a record index past the end all give "".
		Assert.Equal(6, root.GetRecordKey("insert", 1));
		Assert.Equal(2, root.GetRecordKey("delete", 0));
		Assert.Equal("Bergen", root.GetRecordData("update", 0, "CITY"));
		Assert.Equal("", root.GetRecordData("insert", 1, "city"));
		Assert.Equal("", root.GetRecordData("insert", 0, "zip"));
		Assert.Equal("", root.GetRecordData("insert", 2, "name"));
	}

	[Fact]
	public void XFormatDateWritesEachFormat()
	{
		LPPage page = new LPPage();
		DateTime d = new DateTime(2024, 3, 5, 7, 8, 9);
		// MM means minutes after HH and month after YYYY. A format that isn't one of the listed
		// strings, or null, gives "".
		Assert.Equal("07:08", page.XFormatDate(d, "HH:MM"));
		Assert.Equal("2024-03", page.XFormatDate(d, "YYYY-MM"));
		Assert.Equal("050324", page.XFormatDate(d, "DDMMYY"));
		Assert.Equal("2024-03-05 07:08", page.XFormatDate(d, "YYYY-MM-DD HH:MM"));
		Assert.Equal("2024-03-05", page.XFormatDate(d, "YYYY-MM-DD"));
		Assert.Equal("05-03-2024", page.XFormatDate(d, "DD-MM-YYYY"));
		Assert.Equal("05.03.2024", page.XFormatDate(d, "DD.MM.YYYY"));
		Assert.Equal("05-03-2024 07:08", page.XFormatDate(d, "DD-MM-YYYY HH:MM"));
		Assert.Equal("05.03.2024 07:08", page.XFormatDate(d, "DD.MM.YYYY HH:MM"));
		Assert.Equal("20240305070809", page.XFormatDate(d, "YYYYMMDDHHMMSS"));
		Assert.Equal("", page.XFormatDate(d, "MM/DD"));
		Assert.Equal("", page.XFormatDate(d, null));
	}

	[Fact]
	public void ValidateDateParsesByFormatAndGivesTheFirstDayWhenBad()
	{
		LPPage page = new LPPage();
		Assert.Equal(new DateTime(2024, 3, 5), page.validateDate("05.03.2024", "dd.MM.yyyy"));
		// 31 February doesn't parse, so the result is new DateTime(1, 1, 1).
		Assert.Equal(new DateTime(1, 1, 1), page.validateDate("31.02.2024", "dd.MM.yyyy"));
	}

	[Fact]
	public void SplitAndQuote()
	{
		LPPage page = new LPPage();
		// SplitStr keeps empty pieces between bars. SplitStrX splits on each character of its
		// second argument. Quote doubles every single quote.
		Assert.Equal(new[] { "a", "", "b" }, page.SplitStr("a||b"));
		Assert.Equal(new[] { "a", "b", "c" }, page.SplitStrX("a,b;c", ",;"));
		Assert.Equal("O''Neil''s", page.Quote("O'Neil's"));
	}
}
