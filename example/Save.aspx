<%@ Page Language="C#" Inherits="PriviNia.Utils.EBAXml" %>
<script runat="server">
// Grid save handler: echoes the posted change set, or with ?progress reports on each insert and
// update record, with an error for each that has no name.
void Page_Load(object sender, EventArgs e) {
  EBASaveHandler_ProcessRecords();
  if (Request.Url.Query != "?progress") {
    EBASaveHandler_CompleteSave();
    Response.End();
  }
  EBAProgress_WriteOpenTag();
  int count = EBASaveHandler_ReturnCount();
  for (int i = 0; i < count; i++) {
    EBAProgress_WriteProgress(i + 1, count);
    if (EBASaveHandler_getFieldValue(i, "name") == "")
      EBAProgress_WriteError("Record " + EBASaveHandler_getFieldValue(i, "$key") + " has no \"name\"");
  }
  EBAProgress_WriteCloseTag();
  Response.End();
}
</script>
