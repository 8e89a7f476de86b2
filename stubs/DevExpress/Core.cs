// Part of a plain stand-in for the DevExpress web controls: base class, containers, editors, callback.
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DevExpress.Web
{
    [ParseChildren(false), PersistChildren(true)]
    public class ASPxWebControl : WebControl
    {
        // One client class for every control; each control with a ClientInstanceName gets an instance.
        const string SharedScript = @"var dxStub = {
  Control: function (id, call, replace) { this.id = id; this.call = call; this.replace = replace; },
  done: function (result, ctx) { setTimeout(function () { ctx(result); }, 0); },
  fail: function (message) { if (window.console) { console.error(message); } },
  nodeClick: function (row) {
    var tree = row;
    while (tree && !(tree.getAttribute && tree.getAttribute('data-tree'))) { tree = tree.parentNode; }
    if (!tree) { return; }
    var key = row.getAttribute('data-key');
    document.getElementById(tree.id + '_focused').value = key;
    var rows = tree.getElementsByTagName('tr');
    for (var i = 0; i < rows.length; i++) { rows[i].removeAttribute('data-focused'); }
    row.setAttribute('data-focused', 'true');
    var fn = tree.getAttribute('data-nodeclick');
    if (fn && typeof window[fn] === 'function') { window[fn](key); }
  }
};
dxStub.Control.prototype = {
  GetMainElement: function () { return document.getElementById(this.id); },
  GetText: function () { var e = this.GetMainElement(); return e ? e.value : null; },
  SetText: function (s) { var e = this.GetMainElement(); if (e) { e.value = s == null ? '' : s; } },
  PerformCallback: function (arg, onDone) {
    var self = this;
    this.call('C|' + (arg == null ? '' : arg), function (r) {
      if (self.replace) { var e = self.GetMainElement(); if (e) { e.outerHTML = r; } }
      if (onDone) { onDone(r); }
    });
  },
  PerformCustomDataCallback: function (arg, onDone) {
    this.call('D|' + (arg == null ? '' : arg), function (r) { if (onDone) { onDone(r); } });
  }
};";

        static string globalTheme;
        static string globalThemeBaseColor;

        public ASPxWebControl()
            : base(HtmlTextWriterTag.Div)
        {
        }

        protected ASPxWebControl(HtmlTextWriterTag tag)
            : base(tag)
        {
        }

        /// <summary>
        /// Theme and base color are only stored here, and nothing in this stub reads them, whereas
        /// DevExpress applies the global theme when its controls render.
        /// </summary>
        public static string GlobalTheme
        {
            get { return globalTheme; }
            set { globalTheme = value; }
        }

        public static string GlobalThemeBaseColor
        {
            get { return globalThemeBaseColor; }
            set { globalThemeBaseColor = value; }
        }

        public string ClientInstanceName
        {
            get { return Get("ClientInstanceName", string.Empty); }
            set { ViewState["ClientInstanceName"] = value; }
        }

        internal T Get<T>(string key, T fallback)
        {
            object value = ViewState[key];
            return value == null ? fallback : (T)value;
        }

        // True when the client object refreshes its element with the HTML a PerformCallback returns.
        internal virtual bool ReplacesOnCallback
        {
            get { return false; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (ID == null)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            }
            base.AddAttributesToRender(writer);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page == null)
            {
                return;
            }
            ClientScriptManager scripts = Page.ClientScript;
            scripts.RegisterClientScriptBlock(typeof(ASPxWebControl), "dxStub", SharedScript, true);
            string call = "null";
            if (this is ICallbackEventHandler)
            {
                string reference = scripts.GetCallbackEventReference(this, "arg", "dxStub.done", "ctx", "dxStub.fail", true);
                int at = reference.IndexOf("WebForm_DoCallback", StringComparison.Ordinal);
                string owner = at > 0 ? reference.Substring(0, at) : string.Empty;
                call = "function (arg, ctx) { " + owner + "__theFormPostData = ''; " + owner + "__theFormPostCollection = []; "
                    + owner + "WebForm_InitCallback(); " + reference + "; }";
            }
            // The client object offers only GetMainElement, GetText, SetText, PerformCallback and
            // PerformCustomDataCallback, far fewer members than a DevExpress client object has.
            if (!string.IsNullOrEmpty(ClientInstanceName))
            {
                scripts.RegisterStartupScript(typeof(ASPxWebControl), "dx_" + ClientID,
                    "window['" + Js(ClientInstanceName) + "'] = new dxStub.Control('" + Js(ClientID) + "', " + call + ", "
                    + (ReplacesOnCallback ? "true" : "false") + ");", true);
            }
        }

        // Writes <div attr="value"...>text</div> on one line, without the writer's indentation inside.
        internal static void TextDiv(HtmlTextWriter writer, string text, params string[] attributes)
        {
            writer.WriteBeginTag("div");
            for (int i = 0; i + 1 < attributes.Length; i += 2)
            {
                writer.WriteAttribute(attributes[i], attributes[i + 1], true);
            }
            writer.Write(HtmlTextWriter.TagRightChar);
            writer.WriteEncodedText(text ?? string.Empty);
            writer.WriteEndTag("div");
        }

        internal static string Js(string s)
        {
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        }

        // A postback call; outside the Render phase (callbacks) the plain form is used.
        internal string PostBackReference(string argument)
        {
            if (Page == null || Page.IsCallback)
            {
                return "__doPostBack('" + Js(UniqueID) + "','" + Js(argument) + "')";
            }
            return Page.ClientScript.GetPostBackEventReference(this, argument);
        }

        internal static string Posted(string name)
        {
            HttpContext context = HttpContext.Current;
            return context == null ? null : context.Request.Form[name];
        }

        internal string RenderToString()
        {
            using (StringWriter text = new StringWriter())
            {
                using (HtmlTextWriter writer = new HtmlTextWriter(text))
                {
                    RenderControl(writer);
                }
                return text.ToString();
            }
        }

        // "C|x" is PerformCallback, "D|x" is PerformCustomDataCallback; anything else counts as PerformCallback.
        internal static bool IsDataCallback(string argument, out string value)
        {
            argument = argument ?? string.Empty;
            bool data = argument.StartsWith("D|", StringComparison.Ordinal);
            value = data || argument.StartsWith("C|", StringComparison.Ordinal) ? argument.Substring(2) : argument;
            return data;
        }
    }

    /// <summary>
    /// This and the four containers below render only a div around their children, with none of the
    /// DevExpress panel, layout, splitter or tab markup.
    /// </summary>
    public class ASPxPanel : ASPxWebControl
    {
    }

    public class ASPxFormLayout : ASPxWebControl
    {
    }

    public class ASPxSplitter : ASPxWebControl
    {
    }

    public class ContentControl : ASPxWebControl
    {
    }

    public class ASPxPageControl : ASPxWebControl
    {
    }

    public class ASPxLoadingPanel : ASPxWebControl
    {
        /// <summary>
        /// Renders nothing, unlike the DevExpress loading panel, which writes its hidden panel
        /// markup into the page.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    public class ASPxPopupControl : ASPxWebControl
    {
        public bool ShowOnPageLoad
        {
            get { return Get("ShowOnPageLoad", false); }
            set { ViewState["ShowOnPageLoad"] = value; }
        }

        public string HeaderText
        {
            get { return Get("HeaderText", string.Empty); }
            set { ViewState["HeaderText"] = value; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (!ShowOnPageLoad)
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
            }
        }

        /// <summary>
        /// The header is a plain div; DevExpress renders the popup as a floating window with its
        /// own header and close button.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (HeaderText.Length > 0)
            {
                TextDiv(writer, HeaderText);
            }
            base.RenderContents(writer);
        }
    }

    public class ASPxTextBox : ASPxWebControl, IPostBackDataHandler
    {
        public ASPxTextBox()
            : base(HtmlTextWriterTag.Input)
        {
        }

        public string Text
        {
            get { return Get("Text", string.Empty); }
            set { ViewState["Text"] = value; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            string value = postCollection[postDataKey];
            if (value == null || value == Text)
            {
                return false;
            }
            Text = value;
            return true;
        }

        /// <summary>
        /// Raises nothing, and this stub has no TextChanged event, while the DevExpress text box
        /// raises TextChanged after a posted change.
        /// </summary>
        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }
    }

    public class ASPxButton : ASPxWebControl, IPostBackEventHandler
    {
        public ASPxButton()
            : base(HtmlTextWriterTag.Input)
        {
        }

        public event EventHandler Click;

        public string Text { get; set; }

        public bool AutoPostBack { get; set; } = true;

        public string OnClientClick { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, AutoPostBack ? "submit" : "button");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Text ?? string.Empty);
            if (!string.IsNullOrEmpty(OnClientClick))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, OnClientClick);
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CallbackEventArgs : EventArgs
    {
        public CallbackEventArgs(string parameter)
        {
            Parameter = parameter;
        }

        public string Parameter { get; private set; }

        public string Result { get; set; }
    }

    public delegate void CallbackEventHandler(object source, CallbackEventArgs e);

    public class ASPxCallback : ASPxWebControl, ICallbackEventHandler
    {
        string result;

        public event CallbackEventHandler Callback;

        protected override void Render(HtmlTextWriter writer)
        {
        }

        void ICallbackEventHandler.RaiseCallbackEvent(string eventArgument)
        {
            string value;
            IsDataCallback(eventArgument, out value);
            CallbackEventArgs e = new CallbackEventArgs(value);
            Callback?.Invoke(this, e);
            result = e.Result;
        }

        string ICallbackEventHandler.GetCallbackResult()
        {
            return result ?? string.Empty;
        }
    }
}
