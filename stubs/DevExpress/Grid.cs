// Part of a plain stand-in for the DevExpress web controls: grid view, its settings and the export options.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using DevExpress.Web.Data;
using DevExpress.XtraPrinting;

namespace DevExpress.Export
{
    public enum ExportType
    {
        DataAware,
        WYSIWYG
    }
}

namespace DevExpress.XtraPrinting
{
    public class XlsxExportOptionsEx
    {
        public DevExpress.Export.ExportType ExportType { get; set; }
    }

    public class XlsExportOptionsEx
    {
        public DevExpress.Export.ExportType ExportType { get; set; }
    }

    public class CsvExportOptionsEx
    {
        public DevExpress.Export.ExportType ExportType { get; set; }

        public string Separator { get; set; }
    }

    public class PdfExportOptions
    {
    }

    public class DocxExportOptions
    {
    }

    public class RtfExportOptions
    {
    }
}

namespace DevExpress.Web.Data
{
    public class ASPxDataUpdateValues
    {
        public OrderedDictionary OldValues { get; } = new OrderedDictionary();

        public OrderedDictionary NewValues { get; } = new OrderedDictionary();
    }

    public class ASPxDataBatchUpdateEventArgs : EventArgs
    {
        public List<ASPxDataUpdateValues> UpdateValues { get; } = new List<ASPxDataUpdateValues>();

        public bool Handled { get; set; }
    }

    public delegate void ASPxDataBatchUpdateEventHandler(object sender, ASPxDataBatchUpdateEventArgs e);
}

namespace DevExpress.Web
{
    public enum GridHeaderFilterMode
    {
        CheckedList,
        List
    }

    public enum GridViewBatchStartEditAction
    {
        Click,
        DblClick
    }

    public abstract class GridViewColumn
    {
    }

    public class GridViewHeaderFilterSettings
    {
        public GridHeaderFilterMode Mode { get; set; }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public string FieldName { get; set; }

        public string Caption { get; set; }

        public bool ReadOnly { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewHeaderFilterSettings SettingsHeaderFilter { get; } = new GridViewHeaderFilterSettings();
    }

    public class GridViewColumnCollection : Collection<GridViewColumn>
    {
    }

    public class GridViewToolbarItem
    {
        public string Name { get; set; }

        public string Text { get; set; }
    }

    public class GridViewToolbarItemCollection : Collection<GridViewToolbarItem>
    {
    }

    [ParseChildren(true)]
    public class GridViewToolbar
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewToolbarItemCollection Items { get; } = new GridViewToolbarItemCollection();
    }

    public class GridViewToolbarCollection : Collection<GridViewToolbar>
    {
    }

    public class GridViewTextSettings
    {
        public string EmptyDataRow { get; set; } = "No data to display";
    }

    public class GridViewBatchEditSettings
    {
        public GridViewBatchStartEditAction StartEditAction { get; set; }
    }

    public class GridViewEditingSettings
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewBatchEditSettings BatchEditSettings { get; } = new GridViewBatchEditSettings();
    }

    public class ASPxGridViewCustomCallbackEventArgs : EventArgs
    {
        public ASPxGridViewCustomCallbackEventArgs(string parameters)
        {
            Parameters = parameters;
        }

        public string Parameters { get; private set; }
    }

    public delegate void ASPxGridViewCustomCallbackEventHandler(object sender, ASPxGridViewCustomCallbackEventArgs e);

    public class ASPxGridToolbarItemClickEventArgs : EventArgs
    {
        public ASPxGridToolbarItemClickEventArgs(GridViewToolbarItem item)
        {
            Item = item;
        }

        public GridViewToolbarItem Item { get; private set; }
    }

    public delegate void ASPxGridToolbarItemClickEventHandler(object source, ASPxGridToolbarItemClickEventArgs e);

    [ParseChildren(true), PersistChildren(false)]
    public class ASPxGridView : ASPxWebControl, IPostBackEventHandler, ICallbackEventHandler
    {
        bool autoColumns;
        string callbackResult;

        public event ASPxGridViewCustomCallbackEventHandler CustomCallback;

        public event ASPxGridToolbarItemClickEventHandler ToolbarItemClick;

        public event ASPxDataBatchUpdateEventHandler BatchUpdate;

        public object DataSource { get; set; }

        public string KeyFieldName { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewToolbarCollection Toolbars { get; } = new GridViewToolbarCollection();

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewTextSettings SettingsText { get; } = new GridViewTextSettings();

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridViewEditingSettings SettingsEditing { get; } = new GridViewEditingSettings();

        internal override bool ReplacesOnCallback
        {
            get { return true; }
        }

        DataTable Table
        {
            get { return DataSource as DataTable; }
        }

        IEnumerable<GridViewDataColumn> DataColumns
        {
            get { return Columns.OfType<GridViewDataColumn>(); }
        }

        public override void DataBind()
        {
            base.DataBind();
            DataTable table = Table;
            if (table != null && (autoColumns || Columns.Count == 0))
            {
                Columns.Clear();
                foreach (DataColumn column in table.Columns)
                {
                    Columns.Add(new GridViewDataColumn { FieldName = column.ColumnName, ReadOnly = true });
                }
                autoColumns = true;
            }
        }

        void EnsureBound()
        {
            if (DataSource == null)
            {
                DataBind();
            }
        }

        /// <summary>
        /// StartEdit has an empty body in this stub, so no row enters edit mode, unlike DevExpress,
        /// where it puts the row at that visible index into edit mode.
        /// </summary>
        public void StartEdit(int visibleIndex)
        {
        }

        /// <summary>
        /// CancelEdit has an empty body in this stub, while DevExpress ends the current edit and
        /// drops its changes.
        /// </summary>
        public void CancelEdit()
        {
        }

        public DataRow GetDataRow(int visibleIndex)
        {
            EnsureBound();
            DataTable table = Table;
            return table != null && visibleIndex >= 0 && visibleIndex < table.Rows.Count ? table.Rows[visibleIndex] : null;
        }

        string CellName(int row, string fieldName)
        {
            return UniqueID + "$r" + row + "$" + fieldName;
        }

        public void UpdateEdit()
        {
            EnsureBound();
            DataTable table = Table;
            if (table == null)
            {
                return;
            }
            ASPxDataBatchUpdateEventArgs e = new ASPxDataBatchUpdateEventArgs();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow row = table.Rows[i];
                ASPxDataUpdateValues values = null;
                foreach (GridViewDataColumn column in DataColumns)
                {
                    if (column.ReadOnly || column.FieldName == null || !table.Columns.Contains(column.FieldName))
                    {
                        continue;
                    }
                    string posted = Posted(CellName(i, column.FieldName));
                    if (posted == null || posted == Convert.ToString(row[column.FieldName]))
                    {
                        continue;
                    }
                    if (values == null)
                    {
                        values = new ASPxDataUpdateValues();
                        foreach (DataColumn field in table.Columns)
                        {
                            values.OldValues[field.ColumnName] = row[field];
                            values.NewValues[field.ColumnName] = row[field];
                        }
                        e.UpdateValues.Add(values);
                    }
                    values.NewValues[column.FieldName] = posted;
                }
            }
            if (e.UpdateValues.Count > 0)
            {
                BatchUpdate?.Invoke(this, e);
            }
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            GridViewToolbarItem item = Toolbars.SelectMany(t => t.Items).FirstOrDefault(i => i.Name == eventArgument);
            if (item != null)
            {
                ToolbarItemClick?.Invoke(this, new ASPxGridToolbarItemClickEventArgs(item));
            }
        }

        void ICallbackEventHandler.RaiseCallbackEvent(string eventArgument)
        {
            string value;
            if (IsDataCallback(eventArgument, out value))
            {
                callbackResult = string.Empty;
                return;
            }
            CustomCallback?.Invoke(this, new ASPxGridViewCustomCallbackEventArgs(value));
            callbackResult = RenderToString();
        }

        string ICallbackEventHandler.GetCallbackResult()
        {
            return callbackResult ?? string.Empty;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            EnsureBound();
            base.Render(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            foreach (GridViewToolbarItem item in Toolbars.SelectMany(t => t.Items))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "button");
                writer.AddAttribute(HtmlTextWriterAttribute.Value, item.Text ?? item.Name ?? string.Empty);
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, PostBackReference(item.Name));
                writer.RenderBeginTag(HtmlTextWriterTag.Input);
                writer.RenderEndTag();
            }
            List<GridViewDataColumn> columns = DataColumns.ToList();
            DataTable table = Table;
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            foreach (GridViewDataColumn column in columns)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.WriteEncodedText(column.Caption ?? column.FieldName ?? string.Empty);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            int count = table == null ? 0 : table.Rows.Count;
            for (int i = 0; i < count; i++)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (GridViewDataColumn column in columns)
                {
                    string value = column.FieldName != null && table.Columns.Contains(column.FieldName)
                        ? Convert.ToString(table.Rows[i][column.FieldName]) : string.Empty;
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    if (column.ReadOnly)
                    {
                        writer.WriteEncodedText(value);
                    }
                    else
                    {
                        writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
                        writer.AddAttribute(HtmlTextWriterAttribute.Name, CellName(i, column.FieldName));
                        writer.AddAttribute(HtmlTextWriterAttribute.Value, value);
                        writer.RenderBeginTag(HtmlTextWriterTag.Input);
                        writer.RenderEndTag();
                    }
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            if (count == 0)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddAttribute(HtmlTextWriterAttribute.Colspan, Math.Max(1, columns.Count).ToString());
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.WriteEncodedText(SettingsText.EmptyDataRow ?? string.Empty);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        void Export(string fileName, string extension, string separator)
        {
            EnsureBound();
            List<KeyValuePair<string, string>> fields = DataColumns
                .Select(c => new KeyValuePair<string, string>(c.FieldName, c.Caption ?? c.FieldName)).ToList();
            DelimitedExport.Write(Page.Response, fileName + "." + extension, separator, Table, fields);
        }

        /// <summary>
        /// The options argument is ignored, and the body is tab-separated text under an .xlsx name,
        /// unlike DevExpress, which writes a real Excel workbook.
        /// </summary>
        public void ExportXlsxToResponse(string fileName, XlsxExportOptionsEx options)
        {
            Export(fileName, "xlsx", "\t");
        }

        /// <summary>
        /// The options are ignored, and tab-separated text goes out under an .xls name, where
        /// DevExpress writes a real Excel file.
        /// </summary>
        public void ExportXlsToResponse(string fileName, XlsExportOptionsEx options)
        {
            Export(fileName, "xls", "\t");
        }

        /// <summary>
        /// Of the options only Separator is read, and ExportType is ignored. DevExpress takes
        /// ExportType into account.
        /// </summary>
        public void ExportCsvToResponse(string fileName, CsvExportOptionsEx options)
        {
            Export(fileName, "csv", options != null && !string.IsNullOrEmpty(options.Separator) ? options.Separator : "\t");
        }

        /// <summary>
        /// The options are ignored, and plain tab-separated text is sent with a .pdf extension,
        /// whereas DevExpress renders an actual PDF document.
        /// </summary>
        public void ExportPdfToResponse(string fileName, PdfExportOptions options)
        {
            Export(fileName, "pdf", "\t");
        }

        /// <summary>
        /// The options are ignored, and tab-separated text goes out as .docx, where DevExpress
        /// produces a Word document.
        /// </summary>
        public void ExportDocxToResponse(string fileName, DocxExportOptions options)
        {
            Export(fileName, "docx", "\t");
        }

        public void ExportRtfToResponse(string fileName, RtfExportOptions options)
        {
            // The options are ignored, and tab-separated text goes out as .rtf, where DevExpress
            // produces a rich text document.
            Export(fileName, "rtf", "\t");
        }
    }

    // Writes a header line and one line per row as delimited text, sends it as an attachment and ends the response.
    internal static class DelimitedExport
    {
        internal static string Build(string separator, DataTable table, IList<KeyValuePair<string, string>> fields)
        {
            StringBuilder text = new StringBuilder();
            text.Append(string.Join(separator, fields.Select(f => Cell(f.Value, separator)))).Append("\r\n");
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                {
                    text.Append(string.Join(separator, fields.Select(f => Cell(
                        f.Key != null && table.Columns.Contains(f.Key) ? Convert.ToString(row[f.Key]) : string.Empty, separator))));
                    text.Append("\r\n");
                }
            }
            return text.ToString();
        }

        static string Cell(string value, string separator)
        {
            value = value ?? string.Empty;
            if (value.Contains(separator) || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        internal static void Write(HttpResponse response, string fileName, string separator, DataTable table, IList<KeyValuePair<string, string>> fields)
        {
            response.Clear();
            response.ContentType = fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? "text/csv" : "application/octet-stream";
            response.ContentEncoding = Encoding.UTF8;
            response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(fileName));
            response.Write(Build(separator, table, fields));
            response.End();
        }
    }
}
