<%@ Page Language="C#" Inherits="PriviNia.Utils.XmlContainer" %>
<script runat="server">
// Change sets of two grids in one post: the customers' (name, city) and the orders' (item, amount).
// Writes each root's counts, then each record's key and fields by name.
string[][] gridFields = { new string[] { "name", "city" }, new string[] { "item", "amount" } };

void Write(int root, string type, int key, Func<string, string> field) {
  Response.Write(type + " " + key);
  foreach (string name in gridFields[root])
    Response.Write(" " + name + "=" + field(name));
  Response.Write("\n");
}

void Page_Load(object sender, EventArgs e) {
  ProcessRecords();
  Response.ContentType = "text/plain";
  for (int r = 0; r < XMLContainerGetRootCount(); r++) {
    Response.Write("root " + r + ": " + XMLContainerGetInsertRecordCount(r) + " insert, "
      + XMLContainerGetUpdateRecordCount(r) + " update, " + XMLContainerGetDeleteRecordCount(r) + " delete\n");
    for (int i = 0; i < XMLContainerGetInsertRecordCount(r); i++)
      Write(r, "insert", XMLContainerGetInsertRecordKey(r, i), f => XMLContainerGetInsertRecordData(r, i, f));
    for (int i = 0; i < XMLContainerGetUpdateRecordCount(r); i++)
      Write(r, "update", XMLContainerGetUpdateRecordKey(r, i), f => XMLContainerGetUpdateRecordData(r, i, f));
    for (int i = 0; i < XMLContainerGetDeleteRecordCount(r); i++)
      Write(r, "delete", XMLContainerGetDeleteRecordKey(r, i), f => XMLContainerGetDeleteRecordData(r, i, f));
  }
  Response.End();
}
</script>
