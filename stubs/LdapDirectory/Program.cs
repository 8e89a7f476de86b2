// Plain stand-in for the directory (Active Directory in production), a sign-in service that is not
// rebuilt: it listens where its settings (App.config) say and answers LDAPv3 simple binds from the
// users and passwords there; any other request ends the connection.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LdapDirectory
{
    internal static class Program
    {
        private const int InvalidCredentials = 49;

        private static void Main()
        {
            string[] address = ConfigurationManager.AppSettings["Address"].Split(':');
            TcpListener listener = new TcpListener(IPAddress.Parse(address[0]), int.Parse(address[1]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte tag;
                    byte[] message;
                    while (Ber.Read(stream, out tag, out message) && tag == Ber.Sequence)
                    {
                        // LDAPMessage { messageID, bindRequest { version, name, simple password } }
                        List<KeyValuePair<byte, byte[]>> parts = Ber.Children(message);
                        // Unlike Active Directory, which answers searches and other operations,
                        // this stub ends the connection on any request that is not a simple bind.
                        if (parts.Count < 2 || parts[1].Key != Ber.BindRequest)
                        {
                            break;
                        }
                        List<KeyValuePair<byte, byte[]>> bind = Ber.Children(parts[1].Value);
                        if (bind.Count < 3 || bind[2].Key != Ber.SimpleAuthentication)
                        {
                            break;
                        }
                        string diagnostic = Check(Encoding.UTF8.GetString(bind[1].Value), Encoding.UTF8.GetString(bind[2].Value));
                        byte[] response = Ber.Element(Ber.Sequence, Ber.Element(Ber.Integer, parts[0].Value),
                            Ber.Element(Ber.BindResponse, Ber.Number(Ber.Enumerated, diagnostic == null ? 0 : InvalidCredentials),
                                Ber.Text(Ber.OctetString, string.Empty), Ber.Text(Ber.OctetString, diagnostic)));
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Null when the name and password are a user's of the settings, else the diagnostic message.</summary>
        private static string Check(string name, string password)
        {
            string domain = "@" + ConfigurationManager.AppSettings["Domain"];
            if (name.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - domain.Length);
            }
            string[] user = ConfigurationManager.AppSettings["Users"].Split(';').Select(u => u.Split('/'))
                .FirstOrDefault(u => u.Length == 2 && string.Equals(u[0], name, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                return "Invalid credentials: no such user, data 525";
            }
            return user[1] == password ? null : "Invalid credentials: wrong password, data 52e";
        }
    }
}
