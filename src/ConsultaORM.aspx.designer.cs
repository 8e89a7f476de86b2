namespace ORMWeb
{

    public partial class ConsultaORM
    {

        protected global::DevExpress.Web.ASPxPageControl dataTabPage;

        protected global::DevExpress.Web.ContentControl ContentControl3;

        protected global::DevExpress.Web.ASPxGridView grid;

        protected global::DevExpress.Web.ContentControl ContentControl4;

        protected global::DevExpress.Web.ASPxButton ASPxButton1;

        protected global::DevExpress.Web.ASPxButton ASPxButton3;

        protected global::DevExpress.Web.ASPxButton ASPxButton2;

        protected global::System.Web.UI.HtmlControls.HtmlTableCell colConfig;

        protected global::DevExpress.Web.ASPxPivotGrid.ASPxPivotCustomizationControl ASPxPivotCustomizationControl1;

        protected global::System.Web.UI.HtmlControls.HtmlTableCell colPivot;

        protected global::DevExpress.Web.ASPxPivotGrid.ASPxPivotGrid pivot;

        protected global::DevExpress.Web.ASPxPivotGrid.ASPxPivotGridExporter ASPxPivotGridExporter1;

        protected global::DevExpress.Web.ASPxPopupControl pcParamsConsulta;

        protected global::DevExpress.Web.ASPxPanel Panel1;

        protected global::DevExpress.Web.ASPxPanel CenterPanel;

        protected global::DevExpress.Web.ASPxGridView grvParams;

        protected global::DevExpress.Web.ASPxPanel BottomPanel;

        protected global::DevExpress.Web.ASPxButton btnCancelar;

        protected global::DevExpress.Web.ASPxButton btnAceptar;

        protected global::System.Web.UI.WebControls.Label lblTitle;

        protected global::System.Web.UI.WebControls.Label lblMessage;
    }
}
