<%@ Page Language="C#" %>
path=<%= Request.Path %>
application=<%= Request.ApplicationPath %>
