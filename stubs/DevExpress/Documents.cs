// Part of a plain stand-in for the DevExpress web controls: dashboard viewer and report viewer.
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Xml.Linq;
using DevExpress.Web;
using DevExpress.XtraReports.UI;

namespace DevExpress.DashboardCommon
{
    public class Dashboard
    {
        XDocument document;

        public void LoadFromXml(Stream stream)
        {
            document = XDocument.Load(stream);
        }

        /// <summary>
        /// Returns the loaded document itself, or null before LoadFromXml, while DevExpress builds
        /// the XML from its dashboard model.
        /// </summary>
        public XDocument SaveToXDocument()
        {
            return document;
        }
    }
}

namespace DevExpress.DashboardWeb
{
    public class DashboardConfigurator
    {
        public static bool PassCredentials { get; set; }
    }

    public class DashboardLoadingWebEventArgs : EventArgs
    {
        public DashboardLoadingWebEventArgs(string dashboardId)
        {
            DashboardId = dashboardId;
        }

        public string DashboardId { get; private set; }

        public XDocument DashboardXml { get; set; }
    }

    public delegate void DashboardLoadingWebEventHandler(object sender, DashboardLoadingWebEventArgs e);

    public class ASPxDashboard : ASPxWebControl
    {
        XDocument dashboard;

        public event DashboardLoadingWebEventHandler DashboardLoading;

        public string InitialDashboardId
        {
            get { return Get("InitialDashboardId", string.Empty); }
            set { ViewState["InitialDashboardId"] = value; }
        }

        public bool AllowExecutingCustomSql { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (InitialDashboardId.Length > 0)
            {
                DashboardLoadingWebEventArgs args = new DashboardLoadingWebEventArgs(InitialDashboardId);
                DashboardLoading?.Invoke(this, args);
                dashboard = args.DashboardXml;
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            XElement root = dashboard == null ? null : dashboard.Root;
            if (root == null || root.Name.LocalName != "Dashboard")
            {
                return;
            }
            XElement title = root.Element("Title");
            TextDiv(writer, title == null ? null : (string)title.Attribute("Text"), "data-role", "title");
            XElement items = root.Element("Items");
            foreach (XElement item in items == null ? Enumerable.Empty<XElement>() : items.Elements())
            {
                TextDiv(writer, (string)item.Attribute("Name") ?? (string)item.Attribute("ComponentName"), "data-role", "item");
            }
        }

    }
}

namespace DevExpress.XtraReports.UI
{
    public class XtraReport
    {
        public string DisplayName { get; set; }

        internal XDocument Layout { get; private set; }

        /// <summary>
        /// Only keeps the XML and its root DisplayName, while DevExpress builds the report's bands
        /// and controls from the layout.
        /// </summary>
        public void LoadLayoutFromXml(Stream stream)
        {
            Layout = XDocument.Load(stream);
            XAttribute name = Layout.Root == null ? null : Layout.Root.Attribute("DisplayName");
            if (name != null)
            {
                DisplayName = name.Value;
            }
        }
    }
}

namespace DevExpress.XtraReports.Web
{
    public class ASPxReportDesigner : ASPxWebControl
    {
        internal static bool Initialized { get; private set; }

        public static void StaticInitialize()
        {
            Initialized = true;
        }
    }

    public class ASPxWebDocumentViewer : ASPxWebControl
    {
        XtraReport report;

        public void OpenReport(XtraReport report)
        {
            this.report = report;
        }

        /// <summary>
        /// Writes the report name and every Name and Text attribute as plain text divs instead of a
        /// rendered document.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (!ASPxReportDesigner.Initialized)
            {
                TextDiv(writer, "Report services are not initialized");
                return;
            }
            if (report == null)
            {
                return;
            }
            TextDiv(writer, report.DisplayName);
            if (report.Layout == null || report.Layout.Root == null)
            {
                return;
            }
            foreach (XElement element in report.Layout.Root.DescendantsAndSelf())
            {
                foreach (string attribute in new[] { "Name", "Text" })
                {
                    XAttribute value = element.Attribute(attribute);
                    if (value != null)
                    {
                        TextDiv(writer, value.Value);
                    }
                }
            }
        }

    }
}
