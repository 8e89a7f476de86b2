<%@ Page Language="C#" MasterPageFile="~/main.master" AutoEventWireup="true" CodeBehind="ConsultaORM.aspx.cs" Inherits="ORMWeb.ConsultaORM" %>
<%@ Register Assembly="DevExpress.Web" Namespace="DevExpress.Web" TagPrefix="dx" %>
<%@ Register Assembly="DevExpress.Web" Namespace="DevExpress.Web.ASPxPivotGrid" TagPrefix="dx" %>

<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <dx:ASPxPageControl ID="dataTabPage" runat="server">
        <dx:ContentControl ID="ContentControl3" runat="server">
            <dx:ASPxGridView ID="grid" runat="server" ClientInstanceName="grid" OnDataBinding="grid_DataBinding"
                OnCustomCallback="grid_CustomCallback" OnToolbarItemClick="grid_ToolbarItemClick">
                <Toolbars>
                    <dx:GridViewToolbar>
                        <Items>
                            <dx:GridViewToolbarItem Name="EjecutarConsulta" Text="Ejecutar consulta" />
                            <dx:GridViewToolbarItem Name="ExportToXLSX" Text="XLSX" />
                            <dx:GridViewToolbarItem Name="ExportToXLS" Text="XLS" />
                            <dx:GridViewToolbarItem Name="ExportToCSV" Text="CSV" />
                            <dx:GridViewToolbarItem Name="ExportToPDF" Text="PDF" />
                            <dx:GridViewToolbarItem Name="ExportToDOCX" Text="DOCX" />
                            <dx:GridViewToolbarItem Name="ExportToRTF" Text="RTF" />
                            <dx:GridViewToolbarItem Name="CustomExportToXLS" Text="XLS (datos)" />
                            <dx:GridViewToolbarItem Name="CustomExportToXLSX" Text="XLSX (datos)" />
                        </Items>
                    </dx:GridViewToolbar>
                </Toolbars>
            </dx:ASPxGridView>
        </dx:ContentControl>
        <dx:ContentControl ID="ContentControl4" runat="server">
            <dx:ASPxButton ID="ASPxButton1" runat="server" Text="Refrescar" OnClick="buttonRefreshPivot_Click" />
            <dx:ASPxButton ID="ASPxButton3" runat="server" Text="Configuración" OnClick="buttonShowHideConfigPivot_Click" />
            <dx:ASPxButton ID="ASPxButton2" runat="server" Text="Exportar" OnClick="buttonSaveAs_Click" />
            <table>
                <tr>
                    <td id="colConfig" runat="server" visible="false">
                        <dx:ASPxPivotCustomizationControl ID="ASPxPivotCustomizationControl1" runat="server" ASPxPivotGridID="pivot" />
                    </td>
                    <td id="colPivot" runat="server" width="100%">
                        <dx:ASPxPivotGrid ID="pivot" runat="server" ClientInstanceName="pivot" OnDataBinding="pivot_DataBinding" />
                    </td>
                </tr>
            </table>
            <dx:ASPxPivotGridExporter ID="ASPxPivotGridExporter1" runat="server" ASPxPivotGridID="pivot" />
        </dx:ContentControl>
    </dx:ASPxPageControl>
    <dx:ASPxPopupControl ID="pcParamsConsulta" runat="server" HeaderText="Parámetros" ClientInstanceName="pcParamsConsulta">
        <dx:ASPxPanel ID="Panel1" runat="server">
            <dx:ASPxPanel ID="CenterPanel" runat="server">
                <dx:ASPxGridView ID="grvParams" runat="server" ClientInstanceName="grvParams" KeyFieldName="POSICION"
                    OnDataBinding="grvParams_DataBinding" OnBatchUpdate="grvParams_BatchUpdate" OnCustomCallback="params_CustomCallback">
                    <Columns>
                        <dx:GridViewDataColumn FieldName="TITULO" Caption="Parámetro" ReadOnly="true" />
                        <dx:GridViewDataColumn FieldName="VALOR" Caption="Valor" />
                    </Columns>
                </dx:ASPxGridView>
            </dx:ASPxPanel>
            <dx:ASPxPanel ID="BottomPanel" runat="server">
                <dx:ASPxButton ID="btnCancelar" runat="server" Text="Cancelar" AutoPostBack="false"
                    OnClientClick="grvParams.PerformCallback(''); pcParamsConsulta.GetMainElement().style.display = 'none';" />
                <dx:ASPxButton ID="btnAceptar" runat="server" Text="Aceptar" OnClick="btnAceptar_Click" />
            </dx:ASPxPanel>
        </dx:ASPxPanel>
    </dx:ASPxPopupControl>
    <h2><asp:Label ID="lblTitle" runat="server" /></h2>
    <p><asp:Label ID="lblMessage" runat="server" /></p>
</asp:Content>
