<%@ Application Codebehind="Global.asax.cs" Inherits="ORMWeb.Global" Language="C#" %>
