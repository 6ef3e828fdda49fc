<%@ Page Language="C#" %>
<%@ Import Namespace="DravaTor" %>
<%@ Import Namespace="DravaTor.Web" %>
<script runat="server">
	DbConnection conn;
	Pages pages;

	void Page_Load(object sender, EventArgs e)
	{
		conn = new DbConnection();
		conn.Open();
		pages = new Pages(Config.PageIdentifier, conn);
		pages.Active.LogVisit(conn);
	}

	void Page_Unload(object sender, EventArgs e)
	{
		pages.Dispose(this);
		conn.Close();
		conn.Dispose();
	}
</script>
<html>
<head><%= pages.Active.Title %></head>
<body>
<%= new DravaTor.Web.Menu(pages.Active, "ng_webovastranka", MenuStyle.Default).Eval(pages) %>
<h1><%= Html.Encode(pages.Active.Name) %></h1>
<%= pages.Eval(pages.Active.Content(-1), null, true) %>
</body>
</html>
