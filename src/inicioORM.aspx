<%@ Page Language="C#" MasterPageFile="~/main.master" AutoEventWireup="true" CodeBehind="inicioORM.aspx.cs" Inherits="ORMWeb.inicioORM" %>

<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" /></h2>
    <p><asp:Label ID="lblMessage" runat="server" /></p>
</asp:Content>
