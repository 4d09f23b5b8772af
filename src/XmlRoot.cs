/*
 * Parses an XML document posted in the request body into batches of insert, update and delete
 * commands, then answers lookups by field name. XmlContainer.ProcessRecords loads the body and
 * builds one XmlRoot for each child of the document element. Each XmlRoot reads its pipe-separated
 * "fields" attribute and turns every insert, update or delete child into an XmlRootCommand. That
 * command keeps its attributes a, b, c and onward as positional values, plus an "xk" key. A lookup
 * finds the field name's position in "fields" and then reads the attribute with that position's
 * letter. ProcessRecords must run before any getter, since m_RootRecords stays null until then.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;
using System.Collections;

namespace PriviNia.Utils {
  public class XmlContainer : LPPage {
	  protected int m_Count;
    protected XmlRoot[] m_RootRecords;

		public void ProcessRecords() {
      XmlDocument xDoc = new XmlDocument();
      // A null resolver keeps Load from fetching external DTDs or entities.
      xDoc.XmlResolver = null;
      xDoc.Load(HttpContext.Current.Request.InputStream);
      // ChildNodes counts every child node, not only elements.
      XmlNodeList RootNodelist = xDoc.DocumentElement.ChildNodes;
      m_Count = RootNodelist.Count;
      m_RootRecords = new XmlRoot[m_Count];
      for (int nIdx = 0; nIdx < m_Count; nIdx++) {
      	m_RootRecords[nIdx] = new XmlRoot();
      	// Each XmlRoot receives a one-based id, while the getters below take a zero-based index
      	// into m_RootRecords.
      	m_RootRecords[nIdx].ProcessRecords(nIdx + 1, RootNodelist[nIdx]);
      }
    }
		
		/// <summary>
		/// nIdx is zero-based; an index outside the roots array throws IndexOutOfRangeException.
		/// </summary>
		public int XMLContainerGetInsertRecordCount(int nIdx) {
			return m_RootRecords[nIdx].GetInsertCount();
		}

		public int XMLContainerGetUpdateRecordCount(int nIdx) {
      return m_RootRecords[nIdx].GetUpdateCount();
    }

    public int XMLContainerGetDeleteRecordCount(int nIdx) {
			return m_RootRecords[nIdx].GetDeleteCount();
    }

    public int XMLContainerGetRootCount() {
      return m_Count;
    }
    
    /// <summary>
    /// nId selects the root, zero-based. nRow is the position among that root's commands of one
    /// type, in document order.
    /// </summary>
    public string XMLContainerGetInsertRecordData(int nId, int nRow, string sFieldName) {
			return m_RootRecords[nId].GetRecordData("insert", nRow, sFieldName);
    }
		
		public int XMLContainerGetInsertRecordKey(int nId, int nRow) {
			return m_RootRecords[nId].GetRecordKey("insert", nRow);
    }
		
		public string XMLContainerGetUpdateRecordData(int nId, int nRow, string sFieldName) {
			return m_RootRecords[nId].GetRecordData("update", nRow, sFieldName);
    }
    
		public int XMLContainerGetUpdateRecordKey(int nId, int nRow) {
			return m_RootRecords[nId].GetRecordKey("update", nRow);
    }
    
		public string XMLContainerGetDeleteRecordData(int nId, int nRow, string sFieldName) {
			return m_RootRecords[nId].GetRecordData("delete", nRow, sFieldName);
    }
		
		public int XMLContainerGetDeleteRecordKey(int nId, int nRow) {
			return m_RootRecords[nId].GetRecordKey("delete", nRow);
    }
    
    /// <summary>
    /// Maps a zero-based index to a lowercase name: 0 gives "a", 25 "z", 26 "aa", 52 "ba". For 27,
    /// 27/26=1 gives char 97 "a" and 27%26=1 gives "b", so "ab". Indexes up to 701 ("zz") give
    /// letters.
    /// </summary>
    public string GetColumnIndexLetter(int ColumnIndex) {
      string sColumn;
	    if (ColumnIndex > 25){
	      int nFirstLetter =  ColumnIndex / 26;   
	      sColumn = Convert.ToChar(nFirstLetter + 96).ToString() + Convert.ToChar((ColumnIndex % 26 + 97)).ToString() ;
	    }
	    else
	      sColumn = Convert.ToChar(ColumnIndex  + 97).ToString();
    
      return sColumn;
    }
  }
  
  public class XmlRoot : XmlContainer {
		protected int m_Id;
	  protected int m_RootCount;
    protected int m_InsertCount;
    protected int m_UpdateCount;
    protected int m_DeleteCount;
    protected ArrayList m_InsertRecords;
    protected ArrayList m_UpdateRecords;
    protected ArrayList m_DeleteRecords;
    /// <summary>
    /// Stays null when the root has no "fields" attribute; every field lookup on that root then
    /// returns an empty string.
    /// </summary>
    protected string[] m_FieldNames; 
    
		public void ProcessRecords(int nId, XmlNode RootNode) {
  		m_Id = nId;
	    // m_RootCount counts all children, including ones that are not insert, update or delete.
	    m_RootCount = RootNode.ChildNodes.Count;
      m_InsertCount = 0; m_UpdateCount = 0; m_DeleteCount = 0;
      XmlNodeList CommandNodelist = RootNode.ChildNodes;
      m_InsertRecords = new ArrayList();
      m_UpdateRecords = new ArrayList();
      m_DeleteRecords = new ArrayList();
      XmlRootCommand xRootCommand;
      XmlAttribute xAttribute;
      xAttribute = RootNode.Attributes["fields"];
      if ( xAttribute != null) {
      	m_FieldNames = SplitStr(xAttribute.Value);
      }

      // Names are compared case-sensitively and other elements are skipped. Each list keeps
      // document order, so a row number is a position among siblings of the same type.
      for (int nIdx = 0; nIdx < CommandNodelist.Count; nIdx++) {
	      if (CommandNodelist[nIdx].Name.Equals("insert")) {
      		m_InsertCount++;
					xRootCommand = new XmlRootCommand();
					xRootCommand.ProcessRecords(CommandNodelist[nIdx].Name, CommandNodelist[nIdx]);
					m_InsertRecords.Add(xRootCommand);
	      }
	      if (CommandNodelist[nIdx].Name.Equals("update")) {
      		m_UpdateCount++;
					xRootCommand = new XmlRootCommand();
					xRootCommand.ProcessRecords(CommandNodelist[nIdx].Name,CommandNodelist[nIdx]);
					m_UpdateRecords.Add(xRootCommand);
	      }
	      if (CommandNodelist[nIdx].Name.Equals("delete")) {
      		m_DeleteCount++;
					xRootCommand = new XmlRootCommand();
					xRootCommand.ProcessRecords(CommandNodelist[nIdx].Name, CommandNodelist[nIdx]);
					m_DeleteRecords.Add(xRootCommand);
	      }
	    }
    }
		
		/// <summary>
		/// Returns an empty string for an unknown field name, an unrecognised sType, or a row at or
		/// past the count. With fields="id|name", the name "NAME" maps to index 1, which reads
		/// attribute "b".
		/// </summary>
		public string GetRecordData(string sType, int nRow, string sFieldName) {
			string sValue = string.Empty;
			int nIdx = FindFieldIndex(sFieldName);
			if (nIdx < 0)
				return sValue;
				
			XmlRootCommand xRootCommand;
      switch (sType) {
				case "insert":
	        if (nRow < m_InsertCount) {
						xRootCommand = (XmlRootCommand)m_InsertRecords[nRow];
						sValue = xRootCommand.GetFieldValue(nIdx);
					}	
		        break;
		    case "update":
	        if (nRow < m_UpdateCount) {
						xRootCommand = (XmlRootCommand)m_UpdateRecords[nRow];
						sValue = xRootCommand.GetFieldValue(nIdx);
					}	
		        break;
		    case "delete":
	        if (nRow < m_DeleteCount) {
						xRootCommand = (XmlRootCommand)m_DeleteRecords[nRow];
						sValue = xRootCommand.GetFieldValue(nIdx);
					}	
		        break;
      }
			return sValue;						
		}
		
		/// <summary>
		/// Returns 0 when the row does not exist or the command had no "xk" attribute.
		/// </summary>
		public int GetRecordKey(string sType, int nRow) {
			int nKey = 0;

			XmlRootCommand xRootCommand;
      switch (sType) {
				case "insert":
	        if (nRow < m_InsertCount) {
						xRootCommand = (XmlRootCommand)m_InsertRecords[nRow];
						nKey = xRootCommand.GetRecordKey();
					}	
		        break;
		    case "update":
	        if (nRow < m_UpdateCount) {
						xRootCommand = (XmlRootCommand)m_UpdateRecords[nRow];
						nKey = xRootCommand.GetRecordKey();
					}	
		        break;
		    case "delete":
	        if (nRow < m_DeleteCount) {
						xRootCommand = (XmlRootCommand)m_DeleteRecords[nRow];
						nKey = xRootCommand.GetRecordKey();
					}	
		        break;
      }
			return nKey;						
		}
		
		/// <summary>
		/// The comparison ignores case through ToLower, and the first match wins when names repeat.
		/// </summary>
		private int FindFieldIndex(string sFieldName) {
			int nIdx = -1;
	    for (int nCount=0;m_FieldNames != null && nCount < m_FieldNames.Length;nCount++) {
	  	  if (m_FieldNames[nCount].ToLower().Equals(sFieldName.ToLower())) {
	      	  nIdx = nCount;
	          break;
          }
     	}		 
		 return nIdx;
		}
		
		public int GetInsertCount() {
			return m_InsertCount;
    }
    
    public int GetUpdateCount() {
      return m_UpdateCount;
    }

    public int GetDeleteCount() {
      return m_DeleteCount;
    }

	}

  public class XmlRootCommand : XmlRoot {
  	protected string m_CmdName;
		protected int m_Key;
		protected ArrayList m_FieldMaps;
		
		/// <summary>
		/// Reads attributes a, b, c and onward, stopping at the first letter that is missing. With
		/// attributes a and c but no b, only a is kept. A non-numeric "xk" makes Convert.ToInt32
		/// throw FormatException.
		/// </summary>
		public void ProcessRecords(string sCmd, XmlNode cmdNode) {
      XmlFieldMap xFieldMap;
      XmlAttribute xAttribute;
      string cColid;
      string cValue;
      int nIdx = 0;

      m_CmdName = sCmd;
      m_FieldMaps = new ArrayList();
      bool lCancel = false;
      m_Key = 0;
      xAttribute = cmdNode.Attributes["xk"];
      if (xAttribute != null)
      	m_Key = Convert.ToInt32(xAttribute.Value);
      
	    do {
	      cColid = GetColumnIndexLetter(nIdx);
	      xAttribute = cmdNode.Attributes[cColid];
	      if (xAttribute == null) {
		      lCancel = true;
	      }
	      else {
      		xFieldMap = new XmlFieldMap();
	      	xFieldMap.FCode = cColid;
					cValue = xAttribute.Value;
					// Any literal "&quot;" text still present after XML parsing becomes a double
					// quote.
					cValue = cValue.Replace("&quot;", "\"");
	      	xFieldMap.FValue = cValue;
	      	m_FieldMaps.Add(xFieldMap);
      		nIdx++;
	      }
	    } while (!lCancel);
    }
    
    public int GetRecordKey() {
    	return m_Key;
    }
    
    /// <summary>
    /// Turns the position into its letter name and scans the stored pairs linearly. Returns an
    /// empty string when no pair has that letter.
    /// </summary>
    public string GetFieldValue(int nIdx) {
    	string sValue = string.Empty;
    	int nCounter;
    	string cCol = GetColumnIndexLetter(nIdx);
    	
    	for (nCounter = 0;nCounter < m_FieldMaps.Count;nCounter++) {
				XmlFieldMap xFieldMap = (XmlFieldMap)m_FieldMaps[nCounter];
				if (cCol.Equals(xFieldMap.FCode) ) {
					sValue = xFieldMap.FValue;
					break;
				}			
			}
			return sValue;
		}
		
		public string GetCommandName() {
			return m_CmdName;
		}
		
  }
  
  /// <summary>
  /// Holds one attribute as a letter code and its value.
  /// </summary>
  public class XmlFieldMap {
    private string _fieldCode;
    private string _fieldValue;
    
    public string FCode {
  	get { 	return _fieldCode; }
	  set { _fieldCode = value; }
    }
    
    public string FValue {
  	get { 	return _fieldValue; }
	  set { _fieldValue = value; }
    }
  }

}
