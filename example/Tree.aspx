<%@ Page Language="C#" Inherits="PriviNia.Utils.CHXml" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
// The customers with their orders as hierarchical XML; ?detail writes the orders too.
void Page_Load(object sender, EventArgs e) {
  DataTable customers = GetDataTable("SELECT id, name, city FROM customers ORDER BY id").Copy();
  DataTable orders = XGetDataTable("SELECT customer_id, item, ordered, amount FROM orders ORDER BY id").Copy();
  customers.TableName = "customers";
  orders.TableName = "orders";
  DataSet report = new DataSet();
  report.Tables.Add(customers);
  report.Tables.Add(orders);
  report.Relations.Add(customers.Columns["id"], orders.Columns["customer_id"]);
  CHDefineField("customer", 0, customers);
  CHDefineField("order", 1, "item|ordered|amount");
  CHXMLWriteOpenTag();
  CHXMLWriteRecord(0, report, new string[] { "customer", "order" }, Request.Url.Query == "?detail" ? "WITHDETAIL" : "");
  CHXMLWriteCloseTag();
  Response.End();
}
</script>
