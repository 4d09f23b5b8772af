/*
 * Writes a DataSet straight to the HTTP response as nested XML with short letter names. Callers
 * add one definition per depth with CHDefineField, then call CHXMLWriteOpenTag, CHXMLWriteRecord
 * and CHXMLWriteCloseTag in that order. The root tag lists the real tag names and field lists, so
 * the letters can be mapped back. Each row becomes an element named by its depth's letter, with
 * attributes a, b, c and onward in field order plus a running xk number. Child rows are found
 * through each table's first DataRelation.
 */
using System;
using System.Data;
using System.Web;
using System.Collections;

namespace PriviNia.Utils {
  public class CHXml : LPPage {
  /// <summary>
  /// Definitions are looked up by list position, not by Level, so they must be added in depth order
  /// 0, 1, 2 and onward.
  /// </summary>
  protected ArrayList arCHXMLDefinition = new ArrayList();
  /// <summary>
  /// Incremented before each row is written and never reset, so xk values start at 1 and stay
  /// unique within this instance.
  /// </summary>
  protected int nKey = 0;
  
  public void CHDefineField(string shTagName, int nDepth, string FieldNames) {  
	    string[] arFieldNames;	    
	    arFieldNames = SplitStr(FieldNames);
	    

		CHXMLDefinition xhDef = new CHXMLDefinition();
		xhDef.htagName = shTagName;
		xhDef.Level = nDepth;
		xhDef.FieldNames = arFieldNames;
		xhDef.rawString = FieldNames;
		 
		arCHXMLDefinition.Add(xhDef);
  }

  /// <summary>
  /// Builds the pipe-separated field list from the table's column names in column order.
  /// </summary>
  public void CHDefineField(string shTagName, int nDepth, DataTable dbRs) {  
   string[] arFieldNames;
   int nCount;	  	    
   string sFieldNames = string.Empty;
   for (nCount = 0; nCount < dbRs.Columns.Count; nCount++) {
     if (sFieldNames.Equals(string.Empty))
     	sFieldNames = dbRs.Columns[nCount].ColumnName;
     else
     	sFieldNames = sFieldNames + "|" + dbRs.Columns[nCount].ColumnName;
   }
   arFieldNames = SplitStr(sFieldNames);
   

	 CHXMLDefinition xhDef = new CHXMLDefinition();
	 xhDef.htagName = shTagName;
	 xhDef.Level = nDepth;
	 xhDef.FieldNames = arFieldNames;
	 xhDef.rawString = sFieldNames;
		 
	 arCHXMLDefinition.Add(xhDef);
  }
  
  
	/// <summary>
	/// nDepth selects both the table and the definition. Nothing is written when that table does
	/// not exist. With "WITHDETAIL" every level below is written; otherwise children are followed
	/// only when the set has more than two tables.
	/// </summary>
	public void CHXMLWriteRecord(int nDepth, DataSet dsReport, string[] arhTagName, string sFlag) {
	
		if (nDepth > arhTagName.Length) {
			HttpContext.Current.Response.Write("Hierarchy Tag Count Mismatch"); 
			return;
		}
		
		int nItems = dsReport.Tables.Count - 1;
		if (nItems < nDepth) return;
		
    for (int i = 0; i < dsReport.Tables[nDepth].Rows.Count; i++) {
			DataRow oRow = dsReport.Tables[nDepth].Rows[i];
			CHXMLWriteColumn(nDepth, oRow);
			if (sFlag.Equals("WITHDETAIL"))
				CHXMLWriteChildRecords(nDepth, dsReport, oRow, sFlag);
			else
				if (dsReport.Tables.Count > 2)
					CHXMLWriteChildRecords(nDepth, dsReport, oRow, sFlag);
			CHXMLWriteHCloseTag(nDepth);	
   	}
  
  } 
  
	private void CHXMLWriteChildRecords(int nDepth, DataSet dsReport, DataRow dsRow, string sFlag) {
  	DataRelation oRelations;
  	DataRow[] cRows;
  	
		int nItems = dsReport.Tables.Count - 1;
		if (nItems < nDepth) 
			return;
		
		if (dsReport.Tables[nDepth].ChildRelations.Count.Equals(0) )
			return;
	    // Only the first child relation of the table is followed.
	    oRelations = dsReport.Tables[nDepth].ChildRelations[0];
	    cRows = dsRow.GetChildRows(oRelations);
	    for (int nIdx = 0; nIdx < cRows.Length; nIdx++ ) {
				CHXMLWriteColumn(nDepth + 1,cRows[nIdx]);
				if (sFlag.Equals("WITHDETAIL"))
					CHXMLWriteChildRecords(nDepth + 1, dsReport, cRows[nIdx], sFlag);
				else
					if (nDepth + 2 < dsReport.Tables.Count - 1)
						CHXMLWriteChildRecords(nDepth + 1, dsReport, cRows[nIdx], sFlag);
				CHXMLWriteHCloseTag(nDepth + 1);	
	    }
  }
  
	private void CHXMLWriteColumn(int nDepth, DataRow oRow) {
		string sColumnName;
		string hTags = string.Empty;
		int nCount;
		string sFieldValue;
    
		nKey++;
    CHXMLDefinition xDef = (CHXMLDefinition)arCHXMLDefinition[nDepth];
    string[] arFields = xDef.FieldNames;
    
    for (nCount = 0; nCount < arFields.Length; nCount++) {
      // DateTime values are written as DD-MM-YYYY, dropping the time. DBNull becomes an empty
      // string through ToString.
      if (oRow[arFields[nCount]].GetType().Name.Equals("DateTime")) {
        sFieldValue = XFormatDate((DateTime)oRow[arFields[nCount]], "DD-MM-YYYY");
			} else {
      	sFieldValue = oRow[arFields[nCount]].ToString().Trim();
			}
			
    	hTags = hTags + GetColumnIndexLetter(nCount) + "=\"" + EncodeXMLString(sFieldValue) + "\" " ;

    }
    
    // The element name is the depth's letter, so depth 0 rows are "a" elements.
    sColumnName = "<" + GetColumnIndexLetter(nDepth) + " xk=\"" + nKey.ToString() + "\" " + hTags.Trim() + ">";
    
    HttpContext.Current.Response.Write(sColumnName);
	}
	
	private string EncodeXMLString(string str) {
		string sOutput = str;
		if (!str.Equals(string.Empty)) {
			// "&" is replaced first so the entities added by the later replacements are not
			// escaped a second time.
			sOutput = sOutput.Replace("&", "&amp;");
			sOutput = sOutput.Replace("\"", "&quot;");
			sOutput = sOutput.Replace("<", "&lt;");
			sOutput = sOutput.Replace(">", "&gt;");
			sOutput = sOutput.Replace(Convert.ToChar(10).ToString(), "&#10;");
			sOutput = sOutput.Replace(Convert.ToChar(13).ToString(), "&#13;");
			sOutput = sOutput.Replace(Convert.ToChar(9).ToString(), "&#9;");
			sOutput = sOutput.Replace(Convert.ToChar(32).ToString(), "&#32;");
			
		}
    return sOutput;
	}

  public void CHXMLWriteOpenTag() {
   		string CHXMLOpenTag;
   		string sHTagNames = string.Empty;
   		string hTags = string.Empty;
   		int nIdx;

     for (nIdx = 0; nIdx < arCHXMLDefinition.Count; nIdx++ ) {
     	CHXMLDefinition xChXMLDef = (CHXMLDefinition)arCHXMLDefinition[nIdx];
     	if (sHTagNames.Equals(string.Empty))
		     sHTagNames = xChXMLDef.htagName;
     	else
		     sHTagNames = sHTagNames + "|" + xChXMLDef.htagName;
		    // Adds one attribute per definition, named "hafields", "hbfields" and onward, holding
		    // that definition's field list.
		    hTags = hTags + "h" + GetColumnIndexLetter(nIdx) + "fields=\"" + xChXMLDef.rawString + "\" " ;
     }

		CHXMLOpenTag = "<root hTagNames=\"" + sHTagNames + "\" " + hTags.Trim() + ">";
		HttpContext.Current.Response.ContentType = "text/xml";
		HttpContext.Current.Response.Expires = 0;

		// Clear drops any output buffered so far, so the XML starts at the root tag.
		HttpContext.Current.Response.Clear();
    HttpContext.Current.Response.Write(CHXMLOpenTag);
  }

  public void CHXMLWriteCloseTag() {
    HttpContext.Current.Response.Write("</root>");
  }
   
  private void CHXMLWriteHCloseTag(int nDepth) {
    HttpContext.Current.Response.Write("</" + GetColumnIndexLetter(nDepth) + ">");
  }
  
  /// <summary>
  /// Same index-to-letter mapping as XmlContainer.GetColumnIndexLetter, so the letters match what
  /// XmlRootCommand reads.
  /// </summary>
  private string GetColumnIndexLetter(int ColumnIndex) {
     string sColumn;
    if (ColumnIndex > 25){
      int nFirstLetter =  ColumnIndex / 26;   
      sColumn = Convert.ToChar(nFirstLetter + 96).ToString() + Convert.ToChar((ColumnIndex % 26 + 97)).ToString() ;
    }
    else
      sColumn = Convert.ToChar(ColumnIndex  + 97).ToString();
    
    return sColumn;
  }

  /// <summary>
  /// Holds one depth's tag name, its split field names and the same list as the original
  /// pipe-separated text.
  /// </summary>
  public class CHXMLDefinition : System.Web.UI.Page {
    protected int m_Level;
    protected string m_htagName;
    protected string[] m_FieldNames;
    protected string m_rawString;
    
    public int Level {
  	 get { 	return m_Level; }
	   set { m_Level = value; }
    }
    public string[] FieldNames {
  	 get { 	return m_FieldNames; }
	   set { m_FieldNames = value; }
    }
    public string rawString { 
  	 get { 	return m_rawString; }
	   set { m_rawString = value; }
    }
    public string htagName {
  	 get { 	return m_htagName; }
	   set { m_htagName = value; }
    }
  }
    
  }   
}
