// Part of a plain stand-in for the DevExpress web controls: pivot grid, its field list and its exporter.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Web.UI;
using DevExpress.Web;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraPivotGrid
{
    public enum PivotArea
    {
        RowArea,
        ColumnArea,
        FilterArea,
        DataArea
    }
}

namespace DevExpress.Web.ASPxPivotGrid
{
    public class PivotGridField
    {
        public string FieldName { get; set; }

        public PivotArea Area { get; set; }

        public bool Visible { get; set; } = true;
    }

    public class PivotGridFieldCollection : Collection<PivotGridField>
    {
    }

    [ParseChildren(true), PersistChildren(false)]
    public class ASPxPivotGrid : ASPxWebControl
    {
        public object DataSource { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public PivotGridFieldCollection Fields { get; } = new PivotGridFieldCollection();

        public void RetrieveFields(PivotArea area, bool visible)
        {
            Fields.Clear();
            DataTable table = DataSource as DataTable;
            if (table != null)
            {
                foreach (DataColumn column in table.Columns)
                {
                    Fields.Add(new PivotGridField { FieldName = column.ColumnName, Area = area, Visible = visible });
                }
            }
        }

        internal void RenderFields(HtmlTextWriter writer)
        {
            foreach (PivotGridField field in Fields.Where(f => f.Visible))
            {
                TextDiv(writer, field.FieldName + " (" + field.Area + ")", "data-field", field.FieldName ?? string.Empty, "data-area", field.Area.ToString());
            }
        }

        /// <summary>
        /// Only the visible field list and a row count are drawn, with no table of summaries,
        /// unlike DevExpress, which renders the aggregated pivot layout.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            RenderFields(writer);
            DataTable table = DataSource as DataTable;
            TextDiv(writer, "Filas: " + (table == null ? 0 : table.Rows.Count));
        }
    }

    public class ASPxPivotCustomizationControl : ASPxWebControl
    {
        public string ASPxPivotGridID
        {
            get { return Get("ASPxPivotGridID", string.Empty); }
            set { ViewState["ASPxPivotGridID"] = value; }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            ASPxPivotGrid pivot = PivotFinder.Find(this, ASPxPivotGridID);
            if (pivot != null)
            {
                pivot.RenderFields(writer);
            }
        }
    }

    public class ASPxPivotGridExporter : ASPxWebControl
    {
        public string ASPxPivotGridID
        {
            get { return Get("ASPxPivotGridID", string.Empty); }
            set { ViewState["ASPxPivotGridID"] = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
        }

        /// <summary>
        /// The options and the field areas are ignored, and the raw table columns go out as
        /// tab-separated text named .xlsx, whereas DevExpress exports the pivot layout as a real
        /// workbook.
        /// </summary>
        public void ExportXlsxToResponse(string fileName, XlsxExportOptionsEx options)
        {
            ASPxPivotGrid pivot = PivotFinder.Find(this, ASPxPivotGridID);
            DataTable table = pivot == null ? null : pivot.DataSource as DataTable;
            List<KeyValuePair<string, string>> fields = table == null ? new List<KeyValuePair<string, string>>()
                : table.Columns.Cast<DataColumn>().Select(c => new KeyValuePair<string, string>(c.ColumnName, c.ColumnName)).ToList();
            DelimitedExport.Write(Page.Response, fileName + ".xlsx", "\t", table, fields);
        }
    }

    internal static class PivotFinder
    {
        internal static ASPxPivotGrid Find(Control from, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            Control container = from.NamingContainer ?? from.Page;
            return (container == null ? null : container.FindControl(id)) as ASPxPivotGrid;
        }
    }
}
