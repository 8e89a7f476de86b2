<%@ Page Language="C#" MasterPageFile="~/main.master" AutoEventWireup="true" CodeBehind="DashboardORM.aspx.cs" Inherits="ORMWeb.DashboardORM" %>
<%@ Register Assembly="DevExpress.Web" Namespace="DevExpress.DashboardWeb" TagPrefix="dx" %>

<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <dx:ASPxDashboard ID="Dash" runat="server" OnDashboardLoading="Dash_DashboardLoading" />
</asp:Content>
