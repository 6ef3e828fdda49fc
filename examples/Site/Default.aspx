<%@ Page Language="C#" %>
<%@ Import Namespace="DravaTor" %>
<%@ Import Namespace="DravaTor.Web" %>
<script runat="server">
	DbConnection conn;
	Pages pages;
	string menu, content;

	void Page_Load(object sender, EventArgs e)
	{
		conn = new DbConnection();
		conn.Open();
		pages = new Pages(Config.PageIdentifier, conn);
		pages.Active.LogVisit(conn);
		menu = new DravaTor.Web.Menu(pages.Active, "ng_webovastranka", MenuStyle.Default).Eval(pages);
		content = pages.Eval(pages.Active.Content(-1), null, true);
		// Registers the scripts that the content needs and the processing time, which the server form writes.
		pages.Dispose(this);
	}

	void Page_Unload(object sender, EventArgs e)
	{
		conn.Close();
		conn.Dispose();
	}
</script>
<html>
<head><%= pages.Active.Title %></head>
<body>
<form runat="server">
<%= menu %>
<h1><%= Html.Encode(pages.Active.Name) %></h1>
<%= content %>
</form>
</body>
</html>
