// Part of a plain stand-in for the DevExpress web controls: tree list built from a self-referencing DataTable.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Web.UI;

namespace DevExpress.Web.ASPxTreeList
{
    public class TreeListDataColumn
    {
        public string FieldName { get; set; }

        public string Caption { get; set; }
    }

    public class TreeListColumnCollection : Collection<TreeListDataColumn>
    {
    }

    public class TreeListNodeCollection : Collection<TreeListNode>
    {
    }

    public class TreeListNode
    {
        readonly ASPxTreeList tree;
        readonly DataRow row;

        internal TreeListNode(ASPxTreeList tree, DataRow row, string key)
        {
            this.tree = tree;
            this.row = row;
            Key = key;
        }

        public string Key { get; private set; }

        public TreeListNodeCollection ChildNodes { get; } = new TreeListNodeCollection();

        public bool Selected { get; set; }

        public object this[string fieldName]
        {
            get { return GetValue(fieldName); }
        }

        public object GetValue(string fieldName)
        {
            return fieldName != null && row.Table.Columns.Contains(fieldName) ? row[fieldName] : null;
        }

        public void Focus()
        {
            tree.FocusedKey = Key;
        }
    }

    public class TreeListCustomCallbackEventArgs : EventArgs
    {
        public TreeListCustomCallbackEventArgs(string argument)
        {
            Argument = argument;
        }

        public string Argument { get; private set; }
    }

    public delegate void TreeListCustomCallbackEventHandler(object sender, TreeListCustomCallbackEventArgs e);

    public class TreeListCustomDataCallbackEventArgs : EventArgs
    {
        public TreeListCustomDataCallbackEventArgs(string argument)
        {
            Argument = argument;
        }

        public string Argument { get; private set; }

        public object Result { get; set; }
    }

    public delegate void TreeListCustomDataCallbackEventHandler(object sender, TreeListCustomDataCallbackEventArgs e);

    [ParseChildren(true), PersistChildren(false)]
    public class ASPxTreeList : ASPxWebControl, ICallbackEventHandler
    {
        readonly Dictionary<string, TreeListNode> byKey = new Dictionary<string, TreeListNode>();
        string focusedKey;
        string callbackResult;

        public event TreeListCustomCallbackEventHandler CustomCallback;

        public event TreeListCustomDataCallbackEventHandler CustomDataCallback;

        public string KeyFieldName { get; set; }

        public string ParentFieldName { get; set; }

        public object DataSource { get; set; }

        public string ClientNodeClick { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();

        public TreeListNodeCollection Nodes { get; } = new TreeListNodeCollection();

        internal override bool ReplacesOnCallback
        {
            get { return true; }
        }

        // Set by TreeListNode.Focus(); otherwise the key the browser posted in the hidden field.
        internal string FocusedKey
        {
            get { return focusedKey ?? Posted(UniqueID + "$focused"); }
            set { focusedKey = value; }
        }

        public TreeListNode FocusedNode
        {
            get { return FindNodeByKeyValue(FocusedKey); }
        }

        public override void DataBind()
        {
            base.DataBind();
            ClearNodes();
            DataTable table = DataSource as DataTable;
            if (table == null || string.IsNullOrEmpty(KeyFieldName) || !table.Columns.Contains(KeyFieldName))
            {
                return;
            }
            List<TreeListNode> all = new List<TreeListNode>();
            foreach (DataRow row in table.Rows)
            {
                TreeListNode node = new TreeListNode(this, row, Convert.ToString(row[KeyFieldName]));
                all.Add(node);
                if (!byKey.ContainsKey(node.Key))
                {
                    byKey.Add(node.Key, node);
                }
            }
            bool hasParent = !string.IsNullOrEmpty(ParentFieldName) && table.Columns.Contains(ParentFieldName);
            foreach (TreeListNode node in all)
            {
                string parentKey = hasParent ? Convert.ToString(node[ParentFieldName]) : null;
                TreeListNode parent;
                if (parentKey != null && parentKey != node.Key && byKey.TryGetValue(parentKey, out parent))
                {
                    parent.ChildNodes.Add(node);
                }
                else
                {
                    Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// ExpandAll has an empty body in this stub, unlike DevExpress, where it expands every
        /// node. RenderNodes here always writes every child anyway.
        /// </summary>
        public void ExpandAll()
        {
        }

        /// <summary>
        /// RefreshVirtualTree has an empty body in this stub, while DevExpress rebuilds the nodes
        /// of a tree in virtual mode.
        /// </summary>
        public void RefreshVirtualTree()
        {
        }

        public void ClearNodes()
        {
            Nodes.Clear();
            byKey.Clear();
        }

        public TreeListNode FindNodeByKeyValue(string keyValue)
        {
            TreeListNode node;
            return keyValue != null && byKey.TryGetValue(keyValue, out node) ? node : null;
        }

        void ICallbackEventHandler.RaiseCallbackEvent(string eventArgument)
        {
            string value;
            if (IsDataCallback(eventArgument, out value))
            {
                TreeListCustomDataCallbackEventArgs e = new TreeListCustomDataCallbackEventArgs(value);
                CustomDataCallback?.Invoke(this, e);
                callbackResult = e.Result == null ? string.Empty : e.Result.ToString();
            }
            else
            {
                CustomCallback?.Invoke(this, new TreeListCustomCallbackEventArgs(value));
                callbackResult = RenderToString();
            }
        }

        string ICallbackEventHandler.GetCallbackResult()
        {
            return callbackResult ?? string.Empty;
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("data-tree", "true");
            if (!string.IsNullOrEmpty(ClientNodeClick))
            {
                writer.AddAttribute("data-nodeclick", ClientNodeClick);
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            string focused = FocusedKey ?? string.Empty;
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_focused");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID + "$focused");
            writer.AddAttribute(HtmlTextWriterAttribute.Value, focused);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            RenderNodes(writer, Nodes, 0, focused);
            writer.RenderEndTag();
        }

        void RenderNodes(HtmlTextWriter writer, TreeListNodeCollection nodes, int depth, string focused)
        {
            foreach (TreeListNode node in nodes)
            {
                writer.AddAttribute("data-key", node.Key);
                if (node.Key == focused)
                {
                    writer.AddAttribute("data-focused", "true");
                }
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "dxStub.nodeClick(this)");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                if (Columns.Count == 0)
                {
                    RenderCell(writer, node.Key, depth);
                }
                for (int i = 0; i < Columns.Count; i++)
                {
                    RenderCell(writer, Convert.ToString(node[Columns[i].FieldName]), i == 0 ? depth : 0);
                }
                writer.RenderEndTag();
                RenderNodes(writer, node.ChildNodes, depth + 1, focused);
            }
        }

        static void RenderCell(HtmlTextWriter writer, string text, int depth)
        {
            if (depth > 0)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, (depth * 20) + "px");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.WriteEncodedText(text ?? string.Empty);
            writer.RenderEndTag();
        }
    }
}
