<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="ORMWeb._default" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>ORM Web</title>
    <script type="text/javascript">
        function ShowPopup() {
            document.getElementById('popupMensaje').style.display = 'block';
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h1>ORM Web<asp:Label ID="lblVersion" runat="server" /></h1>
        <div>
            <label for="txtUsuario">Usuario</label>
            <asp:TextBox ID="txtUsuario" runat="server" />
        </div>
        <div>
            <label for="txtClave">Contraseña</label>
            <asp:TextBox ID="txtClave" runat="server" TextMode="Password" />
        </div>
        <button id="btnLogin" runat="server" type="submit" onserverclick="btnLogin_Click">Ingresar</button>
        <div id="popupMensaje" style="display: none">
            <h2><asp:Label ID="lblTitle" runat="server" /></h2>
            <p><asp:Label ID="lblMessage" runat="server" /></p>
            <button type="button" onclick="document.getElementById('popupMensaje').style.display = 'none'">Aceptar</button>
        </div>
        <footer>&copy; <asp:Label ID="lblAño" runat="server" /></footer>
    </form>
</body>
</html>
