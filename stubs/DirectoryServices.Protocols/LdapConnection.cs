// Plain stand-in for the LDAP client of System.DirectoryServices.Protocols (Mono's Bind throws
// NotImplementedException): the members the login page calls, doing a real LDAPv3 simple bind over TCP.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    /// <summary>The directory server: "host" or "host:port", port 389 when none is given.</summary>
    public class LdapDirectoryIdentifier
    {
        internal readonly string Host;
        internal readonly int Port = 389;

        public LdapDirectoryIdentifier(string server)
        {
            Host = server;
            int i = server.LastIndexOf(':');
            int port;
            if (i > 0 && int.TryParse(server.Substring(i + 1), out port))
            {
                Host = server.Substring(0, i);
                Port = port;
            }
        }
    }

    public class LdapConnection : IDisposable
    {
        private const int TimeoutMs = 30000;
        private readonly LdapDirectoryIdentifier directory;
        private NetworkCredential credential;
        private TcpClient client;
        private int messageId;

        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server), null)
        {
        }

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential)
        {
            directory = identifier;
            this.credential = credential;
        }

        public NetworkCredential Credential
        {
            set { credential = value; }
        }

        /// <summary>
        /// Simple bind as user@domain (the user as given when the credential has no domain).
        /// A result code other than 0, or no server answering, throws LdapException.
        /// </summary>
        public void Bind()
        {
            string name = string.Empty;
            string password = string.Empty;
            // With no credential this sends an anonymous bind with an empty name and password; the
            // real class, under its default Negotiate authentication, uses the process's own
            // Windows identity instead.
            if (credential != null)
            {
                name = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.UserName + "@" + credential.Domain;
                password = credential.Password;
            }
            List<KeyValuePair<byte, byte[]>> result;
            try
            {
                if (client == null)
                {
                    client = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
                    client.Connect(directory.Host, directory.Port);
                }
                NetworkStream stream = client.GetStream();
                // This is always a simple bind with the password in clear text over plain TCP; the
                // real class does this only when its AuthType is set to Basic.
                byte[] request = Ber.Element(Ber.Sequence, Ber.Number(Ber.Integer, ++messageId),
                    Ber.Element(Ber.BindRequest, Ber.Number(Ber.Integer, 3),
                        Ber.Text(Ber.OctetString, name), Ber.Text(Ber.SimpleAuthentication, password)));
                stream.Write(request, 0, request.Length);
                byte tag;
                byte[] message;
                if (!Ber.Read(stream, out tag, out message))
                {
                    throw new LdapException("The LDAP server closed the connection.", null);
                }
                // LDAPMessage { messageID, bindResponse { resultCode, matchedDN, diagnosticMessage, ... } }
                List<KeyValuePair<byte, byte[]>> parts = Ber.Children(message);
                result = parts.Count < 2 || parts[1].Key != Ber.BindResponse ? null : Ber.Children(parts[1].Value);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                throw new LdapException("The LDAP server is unavailable: " + ex.Message, null);
            }
            if (result == null || result.Count < 3)
            {
                throw new LdapException("The LDAP server did not answer with a bind response.", null);
            }
            int code = Ber.ToNumber(result[0].Value);
            if (code != 0)
            {
                throw new LdapException("The LDAP server refused the bind (result code " + code + ").",
                    Encoding.UTF8.GetString(result[2].Value));
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }
    }

    public class LdapException : Exception
    {
        /// <summary>
        /// Unlike the real LdapException there is no ErrorCode here; the LDAP result code appears
        /// only in the message text.
        /// </summary>
        public LdapException(string message, string serverErrorMessage) : base(message)
        {
            ServerErrorMessage = serverErrorMessage;
        }

        /// <summary>The diagnostic message of the server's response; null when the server gave none.</summary>
        public string ServerErrorMessage { get; private set; }
    }
}
