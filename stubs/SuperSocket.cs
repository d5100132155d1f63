// Stand-in for SuperSocket.SocketBase, which NuGet does not serve: only the members ObmeTix calls.
// The WebSocket work itself is handed on to WebSocketSharp (see SuperWebSocket.cs).
namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TAppSession, TParam>(TAppSession session, TParam value);
}

namespace SuperSocket.SocketBase.Config
{
    public class ServerConfig
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public int ReceiveBufferSize { get; set; }
        public int MaxRequestLength { get; set; }
        public int SendBufferSize { get; set; }
        public int MaxConnectionNumber { get; set; }
    }
}

namespace SuperSocket.SocketBase.Command { }
namespace SuperSocket.SocketBase.Logging { }
namespace SuperSocket.SocketBase.Protocol { }
