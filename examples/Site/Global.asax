<%@ Application Language="C#" %>
<script runat="server">
	void Application_BeginRequest(object sender, EventArgs e) { DravaTor.Web.Page.Application_BeginRequest(); }
	void Application_Error(object sender, EventArgs e) { DravaTor.Web.Page.Application_Error(); }
	void Application_PostRequestHandlerExecute(object sender, EventArgs e) { DravaTor.Web.Page.Global_PostRequestHandlerExecute(); }
</script>
