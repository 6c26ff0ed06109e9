// Stand-in for the product's DKService: listens on a loopback port, reads the UI's framed
// commands and answers them from the documents of its --state folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Diskeeper.Core;
using IxtaNex;

namespace DKService
{
    public delegate void CommandHandler(Request request);

    /// <summary>
    /// One command of a UI connection: its id, its arguments and the way back.
    /// </summary>
    public class Request
    {
        public uint CmdId;
        public XElement Args;
        public StateStore State;
        public ServiceConnection Connection;

        public string Arg(string name)
        {
            XElement element = Args.Element(name);
            return element == null ? "" : element.Value;
        }

        public long ArgNumber(string name)
        {
            long value;
            long.TryParse(Arg(name), out value);
            return value;
        }

        public void Reply(uint cmdId, XElement body)
        {
            Connection.Send(cmdId, body);
        }
    }

    /// <summary>
    /// One UI connected to the service.
    /// </summary>
    public class ServiceConnection
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new object();

        public ServiceConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public NetworkStream Stream
        {
            get { return _stream; }
        }

        public void Send(uint cmdId, XElement body)
        {
            Send(cmdId, Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting)));
        }

        public void Send(uint cmdId, byte[] body)
        {
            lock (_sendLock)
            {
                try
                {
                    RpcFrame.Write(_stream, cmdId, body);
                }
                catch (IOException)
                {
                    // The UI went away; its reader ends the connection.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Close()
        {
            _client.Close();
        }
    }

    public class DKServiceHost
    {
        private readonly int _port;
        private readonly StateStore _state;
        private readonly Dictionary<uint, CommandHandler> _commands = new Dictionary<uint, CommandHandler>();
        private readonly Dictionary<string, DkNetHandler> _dkNetHandlers = new Dictionary<string, DkNetHandler>();
        private readonly List<ServiceConnection> _connections = new List<ServiceConnection>();
        private readonly object _commandLock = new object();
        private TcpListener _listener;

        public DKServiceHost(int port, string stateDir)
        {
            _port = port;
            _state = new StateStore(stateDir);

            RegistryCommands.Register(_commands);
            ConfigCommands.Register(_commands);
            ProductCommands.Register(_commands);
            LicenceCommands.Register(_commands);
            SettingsCommands.Register(_commands);
            ListCommands.Register(_commands);
            EngineCommands.Register(_commands);
            MeasuredCommands.Register(_commands);
            DkNetRequest.Register(_dkNetHandlers);
        }

        public StateStore State
        {
            get { return _state; }
        }

        public void Start()
        {
            RegistryCommands.SetInstallTimeOnFirstStart(_state);

            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { Name = "DKService accept", IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_connections)
            {
                foreach (ServiceConnection connection in _connections)
                {
                    connection.Close();
                }
                _connections.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;     // stopped
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                ServiceConnection connection = new ServiceConnection(client);
                lock (_connections)
                {
                    _connections.Add(connection);
                }
                new Thread(() => Serve(connection)) { Name = "DKService connection", IsBackground = true }.Start();
            }
        }

        private void Serve(ServiceConnection connection)
        {
            uint cmdId;
            byte[] body;
            try
            {
                while (RpcFrame.Read(connection.Stream, out cmdId, out body))
                {
                    Dispatch(connection, cmdId, body);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            lock (_connections)
            {
                _connections.Remove(connection);
            }
            connection.Close();
        }

        private void Dispatch(ServiceConnection connection, uint cmdId, byte[] body)
        {
            if (cmdId == RpcFrame.DkNetRequest)
            {
                DispatchDkNet(connection, body);
                return;
            }

            CommandHandler handler;
            if (!_commands.TryGetValue(cmdId, out handler))
            {
                Console.Error.WriteLine("DKService stand-in: command {0} is not known", cmdId);
                return;
            }

            Request request = new Request();
            request.CmdId = cmdId;
            request.Args = XElement.Parse(Encoding.UTF8.GetString(body));
            request.State = _state;
            request.Connection = connection;
            Run(cmdId.ToString(), () => handler(request));
        }

        private void DispatchDkNet(ServiceConnection connection, byte[] body)
        {
            DkNetRequest request = DkNetRequest.Parse(body);
            request.State = _state;
            request.Connection = connection;

            DkNetHandler handler;
            if (!_dkNetHandlers.TryGetValue(request.Destination + " " + request.Verb, out handler))
            {
                Console.Error.WriteLine("DKService stand-in: {0} {1} is not known", request.Destination, request.Verb);
                request.Reply(ConstantAPP_STATUS._STATUS_NOT_SUPPORTED, "");
                return;
            }
            // Every request is answered, a handler's failure with a failure status
            if (!Run(request.Verb, () => handler(request)))
            {
                request.Reply(ConstantAPP_STATUS._STATUS_ERROR, "");
            }
        }

        private bool Run(string command, Action handler)
        {
            lock (_commandLock)
            {
                try
                {
                    handler();
                    return true;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("DKService stand-in: {0} failed: {1}", command, ex);
                    return false;
                }
            }
        }
    }
}
