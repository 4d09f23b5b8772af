<%@ Page Language="C#" Inherits="PriviNia.Utils.EBAXml" %>
<script runat="server">
// Grid get handler: the customers, read from "DBConn", as the grid's XML.
void Page_Load(object sender, EventArgs e) {
  System.Data.DataTable customers = GetDataTable("SELECT id, name, city, joined FROM customers ORDER BY id");
  EBAGetHandler_ProcessRecords();
  for (int c = 1; c < customers.Columns.Count; c++)
    EBAGetHandler_DefineField(customers.Columns[c].ColumnName);
  foreach (System.Data.DataRow row in customers.Rows) {
    EBAGetHandler_CreateNewRecord(row[0].ToString());
    for (int c = 1; c < customers.Columns.Count; c++)
      EBAGetHandler_DefineRecordFieldValue(customers.Columns[c].ColumnName,
        customers.Columns[c].DataType == typeof(DateTime) ? EBAGetHandler_ConvertDate(row[c]) : row[c].ToString());
    EBAGetHandler_SaveRecord();
  }
  EBAGetHandler_CompleteGet();
  Response.End();
}
</script>
