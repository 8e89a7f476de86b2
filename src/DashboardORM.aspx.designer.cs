namespace ORMWeb
{
    public partial class DashboardORM
    {
        protected global::DevExpress.DashboardWeb.ASPxDashboard Dash;
    }
}
