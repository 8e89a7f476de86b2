/*
 * Sends visitors with no user name in session to the default page; everyone else sees a fixed
 * error title and message saying a document must be selected.
 */
using System;
using System.Web.UI.WebControls;

namespace ORMWeb
{
    public class inicioORM : System.Web.UI.Page
    {
        protected Label lblTitle;
        protected Label lblMessage;

        /// <summary>
        /// The theme is set in PreInit so it is in place before the page's controls are built.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            DevExpress.Web.ASPxWebControl.GlobalTheme = "MaterialCompact";
            DevExpress.Web.ASPxWebControl.GlobalThemeBaseColor = "#18bc9c";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                VerificarSesion();
                lblTitle.Text = "Error al seleccionar documento";
                lblMessage.Text = "Debe seleccionar un documento para abrir";
            }
        }

        private void VerificarSesion()
        {
            if (Session["NombreUsuario"] == null)
            {
                // This redirect ends the response, so the label text is never set for visitors
                // without a session.
                Response.Redirect("~/default.aspx");
            }
        }
    }
}
