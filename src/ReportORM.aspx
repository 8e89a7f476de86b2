<%@ Page Language="C#" MasterPageFile="~/main.master" AutoEventWireup="true" CodeBehind="ReportORM.aspx.cs" Inherits="ORMWeb.ReportORM" %>
<%@ Register Assembly="DevExpress.Web" Namespace="DevExpress.XtraReports.Web" TagPrefix="dx" %>

<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <dx:ASPxWebDocumentViewer ID="Visor" runat="server" />
</asp:Content>
