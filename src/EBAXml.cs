/*
 * Drives three client exchanges on top of one shared EBAXMLConverter. For a save request,
 * EBASaveHandler_ProcessRecords parses the body into records and field maps. The count and field
 * accessors then read those by type and zero-based ordinal, and EBASaveHandler_CompleteSave echoes
 * every record back; these accessors need ProcessRecords to have filled the records first. A get
 * response is built by calling EBAGetHandler_ProcessRecords, then EBAGetHandler_DefineField per
 * column, then for each row EBAGetHandler_CreateNewRecord, any
 * EBAGetHandler_DefineRecordFieldValue calls and EBAGetHandler_SaveRecord, and finally
 * EBAGetHandler_CompleteGet. Progress output is an open tag, then progress or error elements, then
 * a close tag, all written straight to the response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using System.Xml.XPath;
using System.Data;
using System.Data.SqlClient;

namespace PriviNia.Utils
{
	public class EBAXml : LPPage
	{
        /// <summary>
        /// Shared by the save and get flows; its Initialize does not reset the accumulated record
        /// text.
        /// </summary>
        protected EBAXMLConverter EBA_Converter = new EBAXMLConverter(); 
        /// <summary>
        /// Number of defined get-handler columns, which is also the next free slot in
        /// EBA_GetHandlerFieldNames.
        /// </summary>
        protected int EBA_GetHandlerFields = 0;
        /// <summary>
        /// Lower-cased column names by position; slot 0 is the key column.
        /// </summary>
        protected string[] EBA_GetHandlerFieldNames; 
        /// <summary>
        /// Values of the row being built, one per defined column, refilled for each row.
        /// </summary>
        protected ArrayList EBA_GetHandlerArray = new ArrayList();
        protected EBAXMLRecord[] EBA_updategramRecords;
        protected FieldMappings[] arFieldMaps;

        /// <summary>
        /// The raw updategram text as parsed, null before EBASaveHandler_ProcessRecords.
        /// </summary>
        public string XML { get { return EBA_Converter.xmlDataString; } }

        public EBAXml()
        {
        }

        /// <summary>
        /// Case-insensitive lookup returning the 1-based Index of the last matching map, or -1 when
        /// none matches; callers treat anything not above 0 as unknown, e.g. with fields name|age,
        /// "AGE" gives 2.
        /// </summary>
        private int GetFieldIndex(FieldMappings[] FieldMaps, string sFieldName)
        {
            int iIndex = -1;
            for (int fidx = 0; fidx < FieldMaps.Length; fidx++)
            {
                if (FieldMaps[fidx].FieldName.ToLower().Equals(sFieldName.ToLower()))
                {
                    iIndex = FieldMaps[fidx].Index;
                }
            }
            return iIndex;
        }

        /// <summary>
        /// Counts records whose element name is exactly insert; the comparison is case-sensitive,
        /// so INSERT is not counted.
        /// </summary>
        public int EBASaveHandler_ReturnInsertCount()
        {
            int CountOfInserts=0;
            int i=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("insert"))
                {
                    CountOfInserts++;
                }
            }
            return CountOfInserts;
		}

		/// <summary>
		/// Counts inserts and updates together, the same set EBASaveHandler_getFieldValue numbers
		/// through.
		/// </summary>
		public int EBASaveHandler_ReturnCount()
		{
            int CountOfRecords = 0;
            int i=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("update") || EBA_updategramRecords[i].EBAType.Equals("insert"))
                {
                    CountOfRecords++;
                }
            }
            return CountOfRecords;
		}

		public int EBASaveHandler_ReturnUpdateCount()
		{
            int CountOfUpdates = 0;
            int i=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("update"))
                {
                    CountOfUpdates++;
                }
            }
            return CountOfUpdates;
		}

		public int EBASaveHandler_ReturnDeleteCount()
		{
            int CountOfDeletes = 0;
            int i=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("delete"))
                {
                    CountOfDeletes++;
                }
            }
            return CountOfDeletes;
		}

		/// <summary>
		/// RecordNumber is the zero-based position among insert records only, in document order;
		/// column 0 gives the key and column n gives Values[n-1] trimmed. A RecordNumber past the
		/// last insert leaves the empty string, while a column beyond the record's values throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public string EBASaveHandler_ReturnInsertField(int RecordNumber, int DataColumn)
		{
			string t=string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("insert"))
                {
                    // Only the matching ordinal is read, but the loop keeps scanning to the end.
                    if (j.Equals(RecordNumber))
                    {
                        if (DataColumn.Equals(0))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            t = Values[(DataColumn - 1)].ToString().Trim(); // zero based index conversion
                        }
                    }
                    j++;
                }
            }
            return t;
		}

		/// <summary>
		/// Like EBASaveHandler_ReturnInsertField but addressed by name: $key in any case gives the
		/// key, other names go through GetFieldIndex, and an unknown name gives the empty string,
		/// e.g. with fields name|age the name age reads Values[1], the b attribute.
		/// </summary>
		public string XEBASaveHandler_ReturnInsertField(int RecordNumber, string sFieldName)
		{
			string t=string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("insert"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        if (sFieldName.ToLower().Equals("$key"))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            int iFieldIndex = GetFieldIndex(arFieldMaps, sFieldName);
                            if (iFieldIndex > 0)
                            {
                                t = Values[(iFieldIndex - 1)].ToString().Trim();
                            }
                        }
                    }
                    j++;
                }
            }
            return t;
		}

		/// <summary>
		/// The ordinal counts inserts and updates interleaved in document order, so for insert,
		/// update, insert the record numbers 0, 1, 2 follow that sequence.
		/// </summary>
		public string EBASaveHandler_getFieldValue(int RecordNumber, string sFieldName)
		{
			string t=string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("insert") || EBA_updategramRecords[i].EBAType.Equals("update"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        if (sFieldName.ToLower().Equals("$key"))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            int iFieldIndex = GetFieldIndex(arFieldMaps, sFieldName);
                            if (iFieldIndex > 0)
                            {
								t = Values[(iFieldIndex - 1)].ToString().Trim(); // zero based index conversion
							}
                        }
                    }
                    j++;
                }
            }
            return t;
		}

		/// <summary>
		/// Update counterpart of EBASaveHandler_ReturnInsertField, with the same column numbering
		/// and out-of-range behavior.
		/// </summary>
		public string EBASaveHandler_ReturnUpdateField(int RecordNumber, int DataColumn)
		{
			string t=string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("update"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        if (DataColumn.Equals(0))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            t = Values[(DataColumn - 1)].ToString().Trim(); // zero based index conversion
                        }
                    }
                    j++;
                }
            }
            return t;
		}

		/// <summary>
		/// Name-based read of the RecordNumber-th update, with the same $key and unknown-name
		/// handling as the insert version.
		/// </summary>
		public string XEBASaveHandler_ReturnUpdateField(int RecordNumber, string sFieldName)
		{
            string t = string.Empty;
            int i = 0;
            int j = 0;
            for (i = 0; i < EBA_updategramRecords.Length; i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("update"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        if (sFieldName.ToLower().Equals("$key"))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            int iFieldIndex = GetFieldIndex(arFieldMaps, sFieldName);
                            if (iFieldIndex > 0)
                            {
                                t = Values[(iFieldIndex - 1)].ToString().Trim();
                            }
                        }
                    }
                    j++;
                }
            }
            return t;
		}

		/// <summary>
		/// Name-based read of the RecordNumber-th delete record.
		/// </summary>
		public string XEBASaveHandler_ReturnDeleteField(int RecordNumber, string sFieldName)
		{
			string t=string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("delete"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        if (sFieldName.ToLower().Equals("$key"))
                        {
                            t = EBA_updategramRecords[i].Key;
                        }
                        else
                        {
                            ArrayList Values = EBA_updategramRecords[i].Values;
                            int iFieldIndex = GetFieldIndex(arFieldMaps, sFieldName);
                            if (iFieldIndex > 0)
                            {
                                t = Values[(iFieldIndex - 1)].ToString().Trim();
                            }
                        }
                    }
                    j++;
                }
            }
            return t;
		}

     	/// <summary>
     	/// Returns only the key of the RecordNumber-th delete, or the empty string past the last
     	/// one.
     	/// </summary>
     	public string EBASaveHandler_ReturnDeleteField(int RecordNumber)
		{
            string t = string.Empty;
            int i=0;
            int j=0;
            for (i=0;i<EBA_updategramRecords.Length;i++)
            {
                if (EBA_updategramRecords[i].EBAType.Equals("delete"))
                {
                    if (j.Equals(RecordNumber))
                    {
                        t = EBA_updategramRecords[i].Key;
                    }
                    j++;
                }
            }
            return t;
		}

		public void EBASaveHandler_ProcessRecords()
		{
            EBA_Converter.Initialize();
            // Parses the current request body; a root without a fields attribute or a child
            // without xk throws before the records and field maps below are stored.
            EBA_Converter.SetEBAXMLFromURL(HttpContext.Current.Request);
            EBA_updategramRecords = EBA_Converter.GetRecords();
            arFieldMaps = EBA_Converter.GetFieldMaps();
		}

		public void EBASaveHandler_CompleteSave()
		{
            // Clears buffered output and writes each record's outer XML unchanged inside a root
            // element, so the client gets back the records it sent, in order.
            HttpContext.Current.Response.ContentType = "text/xml";
            HttpContext.Current.Response.Expires = 0;
            HttpContext.Current.Response.Buffer = true;
            HttpContext.Current.Response.Clear();
            int i=0;
            HttpContext.Current.Response.Write("<root>");
            for (i = 0; i < EBA_updategramRecords.Length; i++)
            {
                HttpContext.Current.Response.Write(EBA_updategramRecords[i].XML);
            }
            HttpContext.Current.Response.Write("</root>");
        }

		public void EBAProgress_WriteOpenTag()
		{
            // Must come before any EBAProgress_WriteProgress or EBAProgress_WriteError call, since
            // it clears the buffer and opens the root that EBAProgress_WriteCloseTag closes.
            HttpContext.Current.Response.ContentType="text/xml";
			HttpContext.Current.Response.Expires=0;
            HttpContext.Current.Response.Buffer=true;
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.Write("<root>");
        }

		public void EBAProgress_WriteCloseTag()
		{
            HttpContext.Current.Response.Write("</root>");
        }

		public void EBAProgress_WriteProgress(int nCur, int nToGo)
		{
            // Writes an e element with the two counts as attributes a and b, e.g. 3 and 7 give <e
            // a="3" b="7" />.
            HttpContext.Current.Response.Write("<e a=\""+nCur.ToString()+"\" b=\""+nToGo.ToString()+"\" />");
		}

		public void EBAProgress_WriteError(string sError)
		{
            // The message is escaped so quotes and angle brackets cannot break the attribute.
            HttpContext.Current.Response.Write("<er a=\""+System.Security.SecurityElement.Escape(sError)+"\" />");
		}

		public void EBAGetHandler_ProcessRecords()
		{
            HttpContext.Current.Response.ContentType="text/xml";
			HttpContext.Current.Response.Expires=0;
            HttpContext.Current.Response.Buffer=true;
            HttpContext.Current.Response.Clear();
            // Fixed room for 1000 column names; each slot starts as an empty string so the
            // comparisons in EBAGetHandler_DefineRecordFieldValue meet empty strings rather than
            // null in unused slots, and a 1001st EBAGetHandler_DefineField call throws
            // IndexOutOfRangeException.
            EBA_GetHandlerFieldNames = new string[1000];
            for (int i=0;i<EBA_GetHandlerFieldNames.Length;i++)
            {
                EBA_GetHandlerFieldNames[i]="";
            }
			EBA_Converter.Initialize();
			// Defining key first puts the row key at position 0 of both the converter's field list
			// and EBA_GetHandlerArray, and naming it as KeyFieldName makes the converter write it
			// as xk.
			EBA_Converter.KeyFieldName="key";
			EBAGetHandler_DefineField("key");
		}

		public void EBAGetHandler_DefineField(string FieldName)
		{
			// The converter keeps the name as given, while the local list stores it lower-cased
			// for case-insensitive matching.
			EBA_Converter.AddField(FieldName);
			EBA_GetHandlerFieldNames[EBA_GetHandlerFields]=FieldName.ToLower();
			EBA_GetHandlerFields++;
		}

		/// <summary>
		/// Must follow all EBAGetHandler_DefineField calls, since the row is sized from the current
		/// column count; values left unset stay empty strings.
		/// </summary>
		public void EBAGetHandler_CreateNewRecord(string IndexFieldValue)
		{
			int i;
			EBA_GetHandlerArray.Clear();
			for (i=0;i<EBA_GetHandlerFields;i++)
			{
				EBA_GetHandlerArray.Add("");
			}
			EBA_GetHandlerArray[0]=IndexFieldValue;
		}

		public void EBAGetHandler_DefineRecordFieldValue(string ColumnName, string FieldValue)
		{
			int i;
			int positionmatch=0;
			// The last match wins; position 0 is the key column, so a match there and no match at
			// all are both ignored, and the key can only be set through
			// EBAGetHandler_CreateNewRecord.
			for (i=0;i<=EBA_GetHandlerFields;i++)
			{
                if (EBA_GetHandlerFieldNames[i].Equals(ColumnName.ToLower()))
				{
					positionmatch=i;
				}
			}
			if (positionmatch>0)
			{
				// The value is HTML-encoded here and encoded again by the converter, e.g. a&b
				// becomes a&amp;b here and is written as a&amp;amp;b, which a parser reads back as
				// a&amp;b.
				EBA_GetHandlerArray[positionmatch]=EBAGetHandler_HTMLEncode(FieldValue);
			}
		}
			    
		public string EBAGetHandler_HTMLEncode(string YourString)
		{
			// Null input yields an empty string instead of reaching Server.HtmlEncode.
			if (YourString!=null)
            {
                return Server.HtmlEncode(YourString);
			}
			else
			{
                return "";
			}
		}

		public string EBAGetHandler_ConvertDate(object myDate)
		{
			// Null, a database null and any string input, including an already formatted date,
			// return an empty string. Other values are converted and formatted as zero-padded
			// year-month-day.
			if(myDate==null || myDate is DBNull || myDate is string)
			{
				return("");
			}
			else
			{
				// Convert.ToDateTime throws InvalidCastException for values such as numbers that
				// have no date conversion.
				DateTime dateValue = Convert.ToDateTime(myDate);
				return(dateValue.Year.ToString("0000")+"-"+dateValue.Month.ToString("00")+"-"+dateValue.Day.ToString("00"));
			}
		}

		public void EBAGetHandler_SaveRecord()
		{
			// Appends the current row right away as XML text, so EBA_GetHandlerArray can be
			// refilled for the next row.
			EBA_Converter.AddRecord(EBA_GetHandlerArray);
		}

		public void EBAGetHandler_CompleteGet()
		{
            // Clears the response and writes the root with the fields list and every row saved so
            // far.
            EBA_Converter.WriteEBAXML();
        }


        /// <summary>
        /// Writes a fixed greeting to the response.
        /// </summary>
        public void myTesting()
        {
            System.Web.HttpContext.Current.Response.Write("Hello, EBAXml !");
        }


    }
}
