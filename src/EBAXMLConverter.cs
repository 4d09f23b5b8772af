/*
 * Builds and parses the grid XML exchanged with the client. The format is a root element whose
 * fields attribute lists pipe-separated field names, with one child element per record. Each child
 * holds the key in an xk attribute and the other values in attributes named a, b, c and so on. For
 * output, fields are registered with AddField, each row is appended to an accumulated string by
 * AddRecord or AddRecordWithType, and GetEBAXML or WriteEBAXML wraps the rows in the root. For
 * input, SetEBAXML or SetEBAXMLFromURL parses such a document into EBAXMLRecord objects and
 * 1-based FieldMappings, read back with GetRecords and GetFieldMaps. GetColumnIndexLetter names
 * the attributes in both directions, so letter order ties each value to its field position.
 */
using System;
using System.Xml;
using System.Collections;
using System.Web.UI;
using System.Web;
using System.Xml.Serialization;

namespace PriviNia.Utils
{
	public class EBAXMLConverter : LPPage
	{
        /// <summary>
        /// Field names in registration order; AddField, Initialize and ClearFields keep m_NumFields
        /// equal to its count.
        /// </summary>
        protected ArrayList m_FieldNames = new ArrayList();
		/// <summary>
		/// Last document built by GetEBAXML.
		/// </summary>
		protected string m_Xml;
		/// <summary>
		/// Raw input string last accepted by SetEBAXML, exposed as xmlDataString.
		/// </summary>
		protected string m_XmlOut;
        /// <summary>
        /// Record elements appended by AddRecordWithType; Initialize and ClearFields leave it
        /// untouched, so rows accumulate for the life of the object.
        /// </summary>
        protected string m_RecordsXml = string.Empty;
		protected int m_NumFields;
        /// <summary>
        /// Name of the field written as the xk attribute; if no registered field matches it, the
        /// field at position 0 is used.
        /// </summary>
        protected string m_KeyFieldName;
		protected EBAXMLRecord[] m_Records;
		protected FieldMappings[] m_FieldMaps;
		
		public EBAXMLConverter()
		{
		}

		/// <summary>
		/// Empties the field names and resets the field count, so that a new field list starts at 0.
		/// </summary>
		public      void Initialize()
		{
		    m_FieldNames.Clear();
		    m_NumFields=0;
		}
		    

		/// <summary>
		/// Registers one more field; the order of calls fixes the position each value must have in
		/// the list passed to AddRecord.
		/// </summary>
		public void AddField(string FieldName)
		{
			m_NumFields++;
			m_FieldNames.Add(FieldName);
		}
		    

		/// <summary>
		/// Has the same effect as Initialize.
		/// </summary>
		public      void ClearFields()
		{
			m_FieldNames.Clear(); 
			m_NumFields=0;
		}
		    

		//Take in a string and return the XML friendly string
		private string EncodeXMLString(string str)
		{
			string ret=str;
			// An empty string is returned unchanged; a null argument passes this test and the
			// first Replace throws.
			if (str!=string.Empty)
			{
				// Ampersands are replaced first so the ampersands of the entities added below are
				// not encoded a second time; tabs and line breaks become character references so
				// attribute-value normalization in a parser does not turn them into spaces.
				ret=ret.Replace("&","&amp;");
				// Apostrophes become the literal text ~lpsquot;, which contains no ampersand, so
				// an XML parser leaves it as plain text.
				ret=ret.Replace("'","~lpsquot;");  
				ret=ret.Replace("\"","&quot;"); 
				ret=ret.Replace("<","&lt;");
				ret=ret.Replace(">","&gt;");
				ret=ret.Replace(Convert.ToChar(10).ToString(),"&#10;");
				ret=ret.Replace(Convert.ToChar(13).ToString(),"&#13;");
				ret=ret.Replace(Convert.ToChar(9).ToString(),"&#9;");
				ret=ret.Replace(Convert.ToChar(32).ToString(),"&#32;");
			}
			return ret;
		}
		    

		//Return A-Z or AA...ZZ column letter based on column index number
		private string GetColumnIndexLetter(int ColumnIndex)
		{
			string cletter;
			int xletter;
            // Indexes 0 to 25 map to a single letter a to z; above that the first letter comes
            // from ColumnIndex/26 and the second from the remainder, e.g. 26 gives 26/26=1 → a and
            // 26%26=0 → a, so "aa", and 27 gives "ab".
            if (ColumnIndex>25)
			{
				xletter=ColumnIndex/26;
				cletter=Convert.ToChar(xletter+96).ToString()+Convert.ToChar((ColumnIndex % 26)+97).ToString();
			}
			else
			{
				cletter=Convert.ToChar(ColumnIndex+97).ToString();
			}
			return cletter;
		}
		    

		public void AddRecord(ArrayList Values)
		{
			// Writes the row as an element named e.
			AddRecordWithType("e",Values);
		} 
		    

        /// <summary>
        /// Values needs at least m_NumFields entries in field-registration order, and each entry is
        /// turned into text with ToString.
        /// </summary>
        public void AddRecordWithType(string EBARecordType, ArrayList Values)
		{
			int keyfield;
            string sColumnLetter;
			int X;
			int savei;
            string sRecordXml;
			savei=0;
			// Finds the key position; with duplicate names the last match wins.
			for (X=0;X<m_NumFields;X++)
			{
                if (m_FieldNames[X].Equals(m_KeyFieldName))
				{
					savei=X;
				}
			}
            keyfield=savei;
            sRecordXml="<"+EBARecordType+" ";
			// savei is reused as the letter counter and advances only for non-key fields, so
			// letters stay contiguous from a.
			savei=0;
            for (X=0;X<m_NumFields;X++)
			{
				if(X==keyfield)
				{
                    // The key is escaped with SecurityElement.Escape rather than EncodeXMLString,
                    // so its spaces and line breaks are written literally.
                    sRecordXml=sRecordXml+"xk=\""+System.Security.SecurityElement.Escape(Values[X].ToString())+"\" ";
				}
				else
				{
                    sColumnLetter=GetColumnIndexLetter(savei);
					// With fields key, name, age, key field key and values 7, Bo, 3 this yields <e
					// xk="7" a="Bo" b="3"  /> appended to m_RecordsXml.
					sRecordXml=sRecordXml+sColumnLetter+"=\""+EncodeXMLString(Values[X].ToString())+"\" ";  
					savei++;
				}
			}
            sRecordXml=sRecordXml+" />";
			m_RecordsXml=m_RecordsXml+sRecordXml;
		}
		    

		public void WriteEBAXML()
		{
            // Clears anything already buffered so the response holds only this document; the built
            // string is parsed before saving, so malformed record text throws before any XML is
            // written.
            HttpContext.Current.Response.Expires=0;
            HttpContext.Current.Response.Buffer=true;
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.ContentType="text/xml";
			XmlDataDocument MyDoc = new XmlDataDocument();
			MyDoc.LoadXml(GetEBAXML());
            MyDoc.Save(HttpContext.Current.Response.OutputStream);
		}
		    

		public string GetEBAXML()
		{
			string sRootXml = "<root fields=\"";
			string delim="";
			int X;
			
			int keyfield=0;
			
			// The key position is found the same way as in AddRecordWithType, so the name list
			// lines up with the letter attributes a, b, c in order.
			for (X=0;X<m_NumFields;X++)
			{
               if (m_FieldNames[X].ToString().Equals(m_KeyFieldName))
			   {
				   keyfield=X;
			   }
			}
			string sFieldList="";
			for (X=0;X<m_NumFields;X++)
			{
				if(!(keyfield==X))
				{
					sFieldList=sFieldList+delim+m_FieldNames[X].ToString();
					delim="|";
				}
			}
			sFieldList=EncodeXMLString(sFieldList);
			// fields and keys carry the same pipe-separated list of non-key names, e.g. name|age
			// for the example above.
			sRootXml=sRootXml+sFieldList+"\" keys=\""+sFieldList+"\">";
			sRootXml=sRootXml+m_RecordsXml;
			sRootXml=sRootXml+"</root>";
			m_Xml=sRootXml;
			return m_Xml;
		}
		    

		public void SetEBAXML(string XMLString)
		{
			XmlDocument XMLDoc = new XmlDocument();
			// With no resolver, external resources such as a DTD are not fetched while loading.
			XMLDoc.XmlResolver = null;
            XMLDoc.LoadXml(XMLString); // this can error if the XMLString is bad
			m_XmlOut=XMLString;
			XmlNodeList XMLRecordset;
			string[] FieldNames;
			// A root without a fields attribute makes this lookup throw NullReferenceException.
			FieldNames=SplitStr(XMLDoc.DocumentElement.Attributes["fields"].Value);
			m_FieldMaps=new FieldMappings[FieldNames.Length];
            for (int i = 0; i < FieldNames.Length; i++)
			{
				m_FieldMaps[i]=new FieldMappings();
				m_FieldMaps[i].FieldName=FieldNames[i];
                // Index is 1-based: the field at list position i is read by EBAXml from
                // Values[Index-1], which lines up with the attribute letter for position i.
                m_FieldMaps[i].Index = (i + 1);
			}	
			// Each child node becomes a record; its element name, such as insert, update or
			// delete, is the record type the save handler filters on.
			XMLRecordset=XMLDoc.DocumentElement.ChildNodes;
			m_Records=new EBAXMLRecord[XMLRecordset.Count]; 
            for (int i = 0; i < m_Records.Length; i++)
			{
				m_Records[i]=new EBAXMLRecord();
				m_Records[i].EBAType = XMLRecordset[i].Name;
				// A child without an xk attribute throws here.
				m_Records[i].Key = XMLRecordset[i].Attributes["xk"].Value;
				m_Records[i].XML =  XMLRecordset[i].OuterXml;
				bool isDone=false;
				ArrayList Vals = new ArrayList();
				string val;
				int ii=0;
				// Reads a, b, c and so on in order and stops at the first missing letter, so a gap
				// drops every later value.
				do
				{
					XmlAttribute Attr;
					Attr = XMLRecordset[i].Attributes[GetColumnIndexLetter(ii)];
					if(Attr==null)
					{
						isDone=true;
					}
					else
					{
						val=Attr.Value;
						// The parser has already decoded entities; this turns any remaining
						// literal &quot; text into a double quote.
						val=val.Replace("&quot;","\"");
						Vals.Add(val);
						ii++;
					}
				}while(!isDone);
				m_Records[i].Values=Vals;
			}
		}
		    

		public void SetEBAXMLFromURL(HttpRequest XMLSource)
		{ // this function takes the XML from the request and builds the object model for our save handler.
			XmlDocument XMLDoc = new XmlDocument();			
			XMLDoc.XmlResolver = null;
			// The stream is parsed here and its serialized form is parsed again by SetEBAXML, so
			// the body must be well-formed XML for both parses.
			XMLDoc.Load(XMLSource.InputStream);
			SetEBAXML(XMLDoc.OuterXml);
		}

		/// <summary>
		/// Null until SetEBAXML has run.
		/// </summary>
		public EBAXMLRecord[] GetRecords()
		{
			return m_Records;
		}

		public FieldMappings[] GetFieldMaps()
		{
			return m_FieldMaps;
		}

		public string KeyFieldName
		{
			get{ return m_KeyFieldName; }
			set{ m_KeyFieldName = value; }
		}
		public string xmlDataString
		{
			get{return m_XmlOut;}
		}
			    
	}

	/// <summary>
	/// Pairs a name from the fields attribute with its 1-based position in that list.
	/// </summary>
	public class FieldMappings
	{
	    protected string m_FldName;
	    protected int m_Idx;

	    public string FieldName
	    {
		    get{ return m_FldName;}
		    set{ m_FldName = value;}
	    }

	    public int Index
	    {
		    get{ return m_Idx;}
		    set{ m_Idx = value;}
	    }
	}

	/// <summary>
	/// One parsed record: its element name as type, its xk key, its outer XML echoed back by the
	/// save handler, and its letter-attribute values in order.
	/// </summary>
	public class EBAXMLRecord : Page
	{
	    protected string m_Key;
	    protected ArrayList m_Values;
	    protected string m_EBAType; // Insert, Delete, etc
	    protected string m_XML;
	    
	    public string Key
	    {
		    get{ return m_Key;}
		    set{ m_Key = value;}
	    }
	    

	    public ArrayList Values
	    {
		    get{ return m_Values;}
		    set{ m_Values = value;}
	    }
	    

	    public string EBAType
	    {
		    get{ return m_EBAType;}
		    set{ m_EBAType = value;}
	    }
	    
	    public string XML
	    {
		    get{ return m_XML;}
		    set{ m_XML = value;}
	    }

	}
}
