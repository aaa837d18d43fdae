// Stand-in for FluentFTP's FtpClientSocks5Proxy, which the project's FluentFTP release, 33, lacks.
// Written from FTPService's one use: an FtpClient whose control and data connections go through a SOCKS5 proxy
// (RFC 1928 CONNECT, with RFC 1929 user/password when the ProxyInfo has credentials).
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FluentFTP.Proxy
{
    public class FtpClientSocks5Proxy : FtpClientProxy
    {
        public FtpClientSocks5Proxy(ProxyInfo proxy) : base(proxy)
        {
        }

        protected override FtpClient Create()
        {
            return new FtpClientSocks5Proxy(Proxy);
        }

        protected override void Connect(FtpSocketStream stream)
        {
            Connect(stream, Host, Port, InternetProtocolVersions);
        }

        protected override Task ConnectAsync(FtpSocketStream stream, CancellationToken token)
        {
            return ConnectAsync(stream, Host, Port, InternetProtocolVersions, token);
        }

        protected override void Connect(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions)
        {
            ConnectAsync(stream, host, port, ipVersions, CancellationToken.None).GetAwaiter().GetResult();
        }

        protected override async Task ConnectAsync(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions, CancellationToken token)
        {
            await stream.ConnectAsync(Proxy.Host, Proxy.Port, ipVersions, token);

            var credentials = Proxy.Credentials;
            bool useLogin = credentials != null && !string.IsNullOrEmpty(credentials.UserName);
            stream.Write(useLogin ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, 0, useLogin ? 4 : 3);
            byte[] reply = await ReadAsync(stream, 2, token);
            if (reply[1] == 2 && useLogin)
            {
                byte[] user = Encoding.UTF8.GetBytes(credentials.UserName);
                byte[] pass = Encoding.UTF8.GetBytes(credentials.Password ?? string.Empty);
                byte[] login = new byte[3 + user.Length + pass.Length];
                login[0] = 1;
                login[1] = (byte)user.Length;
                user.CopyTo(login, 2);
                login[2 + user.Length] = (byte)pass.Length;
                pass.CopyTo(login, 3 + user.Length);
                stream.Write(login, 0, login.Length);
                if ((await ReadAsync(stream, 2, token))[1] != 0)
                {
                    throw new FtpException("SOCKS5 proxy refused the user name or password");
                }
            }
            else if (reply[1] != 0)
            {
                throw new FtpException("SOCKS5 proxy accepts none of the offered authentication methods");
            }

            byte[] name = Encoding.ASCII.GetBytes(host);
            byte[] request = new byte[7 + name.Length];
            request[0] = 5;
            request[1] = 1;
            request[3] = 3;
            request[4] = (byte)name.Length;
            name.CopyTo(request, 5);
            request[5 + name.Length] = (byte)(port >> 8);
            request[6 + name.Length] = (byte)port;
            stream.Write(request, 0, request.Length);

            byte[] head = await ReadAsync(stream, 5, token);
            if (head[1] != 0)
            {
                throw new FtpException("SOCKS5 proxy could not connect, reply " + head[1]);
            }
            // the bound address: IPv4, a name with its length in head[4], or IPv6; then the port
            int rest = head[3] == 1 ? 3 : head[3] == 4 ? 15 : head[4];
            await ReadAsync(stream, rest + 2, token);
        }

        private static async Task<byte[]> ReadAsync(FtpSocketStream stream, int count, CancellationToken token)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read, token);
                if (n <= 0)
                {
                    throw new FtpException("SOCKS5 proxy closed the connection");
                }
                read += n;
            }
            return buffer;
        }
    }
}
