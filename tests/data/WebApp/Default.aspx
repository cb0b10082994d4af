<%@ Page Language="C#" %>
<script runat="server">
    static int requests;
</script>
request=<%= System.Threading.Interlocked.Increment(ref requests) %>
name=<%= Request.QueryString["name"] %>
path=<%= Request.Path %>
field=<%= Request.Form["field"] %>
