<%@ Page Language="C#" Inherits="PriviNia.Utils.LPPage" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
// LPPage's data calls on the site's connection strings, each written as "call: row; row", the
// values of a row joined by "|". The customer that it adds is deleted at the end.
void Show(string call, DataTable table) {
  Response.Write(call + ": ");
  for (int i = 0; i < table.Rows.Count; i++)
    Response.Write((i > 0 ? "; " : "") + string.Join("|", table.Rows[i].ItemArray));
  Response.Write("\n");
}

void Page_Load(object sender, EventArgs e) {
  Response.ContentType = "text/plain";
  UpdateData("INSERT OR REPLACE INTO customers (id, name, city) VALUES (4, 'Dan', 'Rome')");
  UpdateDataByConnString("DBConn", "UPDATE customers SET city = 'Roma' WHERE id = 4");
  Show("GetDataTable", GetDataTable("SELECT id, name, city FROM customers ORDER BY id"));
  Show("GetDataTable with timeout", GetDataTable("SELECT count(*) FROM orders", 30));
  Show("GetDataTableByConnString", GetDataTableByConnString("DBConn", "SELECT item, amount FROM orders WHERE customer_id = 1 ORDER BY id"));
  Show("XGetDataTable", XGetDataTable("SELECT name FROM customers WHERE city IS NULL"));
  Show("XGetDataTable by name", XGetDataTable("DBConn", "SELECT max(amount) FROM orders"));
  Show("GetDataView", GetDataView("SELECT name FROM customers WHERE id < 3 ORDER BY id").ToTable());
  Show("GetDataView by name", GetDataView("DBConn", "SELECT item FROM orders WHERE amount > 100").ToTable());
  Response.Write("myLPTesting: " + myLPTesting() + "\n");
  Show("GetDataTableAS", GetDataTableAS("Lite", "SELECT id, name, city FROM customers ORDER BY id"));
  UpdateData("DELETE FROM customers WHERE id = 4");
  Response.End();
}
</script>
