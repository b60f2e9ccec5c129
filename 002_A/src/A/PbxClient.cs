using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelbeRa;
using BrasaDex;
using BrasaDex.DataAccess;

namespace A
{
  /// <summary>
  /// The client of one phone server (FensatixLoggerServer.pbxClient). It keeps a TCP connection to the server's
  /// ADDRESS:PORT and speaks the project's JSON-RPC (FensatixJsonRpc) over it, one JSON object a
  /// line each way. A line that carries the id of a request sent here is that request's reply; a
  /// line with the null request id (JsonRpc.NullJsonRpcRequestId) is a notification, named by its
  /// method and carrying its data under "object". Notifications use the FensatixJsonRpc method
  /// names: the history ones (call_history, queue_history, agent_history, line_use_history) replay
  /// what happened since the start times asked for, the others report live changes.
  /// </summary>
  internal sealed class PbxClient
  {
    private const string ParamObject = "object";
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private readonly object sync = new object();
    private readonly Dictionary<int, JsonRpcResponse> replies = new Dictionary<int, JsonRpcResponse>();
    private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
    private FENSATIX_SERVER server;
    private HistoryStartEventArgs window;
    private TcpClient client;
    private StreamWriter writer;
    private volatile bool running;
    private volatile bool connected;
    private volatile bool loggedIn;
    private volatile bool monitoring;

    public PbxClient(FENSATIX_SERVER server)
    {
      this.server = server;
    }

    /// <summary>
    /// The connection is up; the session on it is not yet logged in.
    /// </summary>
    public event EventHandler Connecting;
    /// <summary>
    /// The server accepted the ticket.
    /// </summary>
    public event EventHandler LoggedOn;
    /// <summary>
    /// Asks for the start times of the history that StartMonitoring requests.
    /// </summary>
    public event EventHandler<HistoryStartEventArgs> Initialize;
    public event EventHandler ServiceStarted;
    public event EventHandler<CallEventArgs> Call;
    public event EventHandler<QueueEventsEventArgs> QueueEvents;
    public event EventHandler<AgentEventsEventArgs> AgentEvents;
    public event EventHandler<LinesEventArgs> Lines;
    public event EventHandler<SystemShowEventArgs> ServerInfo;
    public event EventHandler<TimeSpan> TimeOffset;
    public event EventHandler<SitesEventArgs> Sites;
    public event EventHandler<UsersEventArgs> Users;
    public event EventHandler<RealtimeEventArgs> RealtimeQueues;
    public event EventHandler<StringListEventArgs> ActiveCalls;
    public event EventHandler<NC> PbxStarted;
    public event EventHandler<TC> ExpirationChanged;
    public event EventHandler<PortChangedEventArgs> PortChanged;

    public bool Running
    {
      get { return running; }
    }

    public bool Connected
    {
      get { return connected; }
    }

    public bool Monitoring
    {
      get { return monitoring && connected; }
    }

    /// <summary>
    /// Starts the connection thread, or, when it runs already, takes the server's new record and
    /// tries again at once: a waiting retry connects, a connection whose session is not logged in
    /// logs in with the new ticket.
    /// </summary>
    public void Start(FENSATIX_SERVER server)
    {
      lock (sync)
      {
        this.server = server;
        if (!running)
        {
          running = true;
          var thread = new Thread(Run);
          thread.IsBackground = true;
          thread.Start();
          return;
        }
      }
      if (connected && !loggedIn)
        Task.Run(new Action(StartSession));
      wakeUp.Set();
    }

    /// <summary>
    /// Closes the connection and ends the thread; requests still waiting get no reply.
    /// </summary>
    public void Stop()
    {
      running = false;
      Disconnect();
      wakeUp.Set();
    }

    /// <summary>
    /// Sends the request and waits for its reply. Without a connection, or without a reply in
    /// time, the reply is an InternalError response.
    /// </summary>
    public JsonRpcResponse Send(JsonRpcRequest request)
    {
      lock (sync)
      {
        if (!connected)
          return new JsonRpcResponse(request, JsonRpcError.InternalError, "Server not connected");
        replies[request.ID] = null;
        writer.WriteLine(request.ToString(Formatting.None));
        DateTime until = DateTime.UtcNow + ReplyTimeout;
        while (connected && replies[request.ID] == null)
        {
          TimeSpan left = until - DateTime.UtcNow;
          if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left))
            break;
        }
        JsonRpcResponse reply = replies[request.ID];
        replies.Remove(request.ID);
        return reply ?? new JsonRpcResponse(request, JsonRpcError.InternalError, "No reply from server");
      }
    }

    /// <summary>
    /// From now on the notifications are raised as events. Asks for the server's details, its
    /// sites, users and queues, and for the history since the start times Initialize gave.
    /// </summary>
    public void StartMonitoring()
    {
      monitoring = true;
      HistoryStartEventArgs start = window ?? new HistoryStartEventArgs();
      Post(FensatixJsonRpc.RequestServerInfo());
      Post(FensatixJsonRpc.RequestMultisiteList());
      Post(FensatixJsonRpc.RequestUserList());
      Post(FensatixJsonRpc.RequestQueueList());
      Post(FensatixJsonRpc.RequestCallHistory(start.CallHistoryStartTime));
      Post(FensatixJsonRpc.RequestQueueHistory(start.QueueHistoryStartTime));
      Post(FensatixJsonRpc.RequestAgentHistory(start.AgentHistoryStartTime));
      Post(FensatixJsonRpc.RequestLineUseHistory(start.LineHistoryStartTime));
    }

    /// <summary>
    /// Asks for the active call list without waiting; it arrives as an active_call_list
    /// notification.
    /// </summary>
    public void RequestActiveCalls()
    {
      Post(FensatixJsonRpc.RequestActiveCallList());
    }

    private void Post(JsonRpcRequest request)
    {
      lock (sync)
      {
        if (writer != null)
          writer.WriteLine(request.ToString(Formatting.None));
      }
    }

    private void Run()
    {
      while (running)
      {
        FENSATIX_SERVER current = server;
        try
        {
          var tcp = new TcpClient();
          lock (sync)
            client = tcp;
          tcp.Connect(current.ADDRESS, (int)current.PORT);
          NetworkStream stream = tcp.GetStream();
          var reader = new StreamReader(stream, new UTF8Encoding(false));
          lock (sync)
          {
            writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.NewLine = "\n";
            writer.AutoFlush = true;
            connected = true;
          }
          Raise(Connecting, EventArgs.Empty);
          Task.Run(new Action(StartSession));
          string line;
          while (running && (line = reader.ReadLine()) != null)
          {
            if (line.Length != 0)
              Receive(line);
          }
        }
        catch (Exception ex)
        {
          if (running)
            ErrorLog.LogError("Phone server {0}:{1}: {2}", current.ADDRESS, current.PORT, ex.Message);
        }
        Disconnect();
        if (running)
          wakeUp.WaitOne(RetryDelay);
      }
    }

    private void Disconnect()
    {
      lock (sync)
      {
        connected = false;
        loggedIn = false;
        monitoring = false;
        writer = null;
        if (client != null)
          client.Close();
        client = null;
        Monitor.PulseAll(sync);
      }
    }

    /// <summary>
    /// Logs in with the server's ticket; once the server accepts it, asks for the history window
    /// and reports the service as started. Without a ticket the session waits for a login sent
    /// through Send.
    /// </summary>
    private void StartSession()
    {
      try
      {
        FENSATIX_SERVER current = server;
        if (!connected || loggedIn || string.IsNullOrEmpty(current.TICKET))
          return;
        JsonRpcResponse reply = Send(FensatixJsonRpc.RequestTicket(current.TICKET));
        if (reply[FensatixJsonRpc.ERROR] != null)
        {
          ErrorLog.LogError("Phone server {0} refused the ticket", current.ADDRESS);
          return;
        }
        loggedIn = true;
        Raise(LoggedOn, EventArgs.Empty);
        var start = new HistoryStartEventArgs();
        Raise(Initialize, start);
        window = start;
        Raise(ServiceStarted, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        ErrorLog.Log(ex);
      }
    }

    private void Receive(string line)
    {
      try
      {
        JsonRpcRequest message = JsonRpcRequest.Parse(line);
        if (message.ID != JsonRpc.NullJsonRpcRequestId)
        {
          var reply = new JsonRpcResponse(message);
          lock (sync)
          {
            if (replies.ContainsKey(reply.ID))
            {
              replies[reply.ID] = reply;
              Monitor.PulseAll(sync);
            }
          }
          return;
        }
        Dispatch((string)message[FensatixJsonRpc.MethodPropertyName], message[ParamObject]);
      }
      catch (Exception ex)
      {
        ErrorLog.Log(ex);
      }
    }

    /// <summary>
    /// Raises the event a notification stands for. The server's start, key expiry and port
    /// notifications are raised at any time, the data notifications only while monitoring.
    /// </summary>
    private void Dispatch(string method, JToken data)
    {
      long serverId = server.FENSATIX_SERVER_ID;
      if (method == FensatixJsonRpc.MethodServerStatus)
        Raise(PbxStarted, data.ToObject<NC>());
      else if (method == FensatixJsonRpc.MethodKeyInfo)
        Raise(ExpirationChanged, data.ToObject<TC>());
      else if (method == FensatixJsonRpc.MethodPortReconfig)
        Raise(PortChanged, data.ToObject<PortChangedEventArgs>());
      else if (!monitoring)
        return;
      else if (method == FensatixJsonRpc.MethodCallHistory || method == FensatixJsonRpc.MethodCallDetails)
      {
        foreach (RenveTec.AcdLogEntry call in Items<RenveTec.AcdLogEntry>(data))
        {
          call.ServerID = serverId;
          Raise(Call, new CallEventArgs(call, serverId, method == FensatixJsonRpc.MethodCallHistory));
        }
      }
      else if (method == FensatixJsonRpc.MethodQueueHistory || method == FensatixJsonRpc.MethodQueueStats)
        Raise(QueueEvents, new QueueEventsEventArgs(Items<QueueEvent>(data), method == FensatixJsonRpc.MethodQueueHistory));
      else if (method == FensatixJsonRpc.MethodAgentHistory || method == FensatixJsonRpc.MethodAgentStats)
        Raise(AgentEvents, new AgentEventsEventArgs(Items<AgentEvent>(data), method == FensatixJsonRpc.MethodAgentHistory));
      else if (method == FensatixJsonRpc.MethodLinesInUseHistory || method == FensatixJsonRpc.MethodLinesInUse)
        Raise(Lines, new LinesEventArgs(Items<LineEvent>(data), method == FensatixJsonRpc.MethodLinesInUseHistory));
      else if (method == FensatixJsonRpc.MethodServer)
      {
        var info = data.ToObject<SystemInfo>();
        Raise(ServerInfo, new SystemShowEventArgs(info));
        if (info.UTC_TIME != default(DateTime))
          Raise(TimeOffset, info.UTC_TIME - DateTime.UtcNow);
      }
      else if (method == FensatixJsonRpc.MethodMultisiteList)
      {
        // This server's own entry names the site it belongs to.
        List<SiteInfo> sites = Items<SiteInfo>(data);
        SiteInfo own = sites.FirstOrDefault(site => site.ADDRESS == server.ADDRESS);
        Raise(Sites, new SitesEventArgs(sites, own == null ? null : own.SITE_NAME));
      }
      else if (method == FensatixJsonRpc.MethodUserList)
      {
        // The list is the server's whole user list.
        List<UserInfo> users = Items<UserInfo>(data);
        foreach (UserInfo user in users)
          user.FENSATIX_SERVER_ID = serverId;
        Raise(Users, new UsersEventArgs(null, null, null, users));
      }
      else if (method == FensatixJsonRpc.MethodQueueList)
      {
        List<QueueRealtimeInfo> queues = Items<QueueRealtimeInfo>(data);
        foreach (QueueRealtimeInfo queue in queues)
          queue.FENSATIX_SERVER_ID = serverId;
        Raise(RealtimeQueues, new RealtimeEventArgs(queues));
      }
      else if (method == FensatixJsonRpc.MethodActiveCallList)
        Raise(ActiveCalls, new StringListEventArgs(Items<string>(data)));
    }

    /// <summary>
    /// The data of a notification is one item or an array of them.
    /// </summary>
    private static List<T> Items<T>(JToken data)
    {
      if (data == null)
        return new List<T>();
      if (data is JArray)
        return data.Select(item => item.ToObject<T>()).ToList();
      return new List<T> { data.ToObject<T>() };
    }

    /// <summary>
    /// A failing handler is logged, so the connection goes on reading.
    /// </summary>
    private void Raise<T>(EventHandler<T> handler, T args)
    {
      if (handler == null)
        return;
      try
      {
        handler(this, args);
      }
      catch (Exception ex)
      {
        ErrorLog.Log(ex);
      }
    }

    private void Raise(EventHandler handler, EventArgs args)
    {
      if (handler != null)
        Raise(new EventHandler<EventArgs>(handler), args);
    }
  }
}
