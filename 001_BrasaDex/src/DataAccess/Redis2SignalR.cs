/*
 * Relays state updates raised as events by RedisAccess to every connected SignalR client of
 * craEventHub. Start subscribes static handlers to six RedisAccess events and launches one
 * background thread. Each handler adds its item to a per-type queue under a shared lock and pulses
 * that lock. The thread takes items from the queues, waits on the lock when all of them are empty,
 * and broadcasts outside the lock. Shutdown unsubscribes the handlers and pulses the thread so
 * that it exits.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

using System.Threading;
using BrasaDex.Objects;

namespace BrasaDex.DataAccess
{
    public class Redis2SignalR
    {

        /// <summary>
        /// Obtained once in the static constructor and used only by the process loop thread to
        /// broadcast to all clients.
        /// </summary>
        private static IHubContext ms_signalRContext;

        /// <summary>
        /// True when no process loop should run. It is set at type initialisation and by Shutdown,
        /// cleared by Start, and read and written only under ms_locker.
        /// </summary>
        private static bool ms_finished;
        /// <summary>
        /// Guards every queue and ms_finished, and doubles as the Monitor on which the loop waits
        /// and which the handlers and Shutdown pulse.
        /// </summary>
        private static object ms_locker;
        private static Thread ms_processLoopThread;
        /// <summary>
        /// There is one queue per event type, created in Start. The handlers rely on Start having
        /// run, since the queues are null until then.
        /// </summary>
        private static Queue<ActiveCall> ms_queueActiveCall;
        private static Queue<AgentState> ms_queueAgentState;
        private static Queue<QueueState> ms_queueQueueState;
        private static Queue<long> ms_queueAllwworxServerId;
        private static Queue<ServerState> ms_queueServerState;
        private static Queue<SystemState> ms_queueSystemState;

        /// <summary>
        /// Runs once before first use. ms_finished starts true so that the first Start call sets
        /// everything up.
        /// </summary>
        static Redis2SignalR()
        {
            ms_finished = true;
            ms_locker = new object();
            ms_signalRContext = GlobalHost.ConnectionManager.GetHubContext<craEventHub>();
        }

        public Redis2SignalR() 
        { }

        /// <summary>
        /// Does nothing when already running. Fresh queues replace any from an earlier run, so
        /// items left unsent at Shutdown are dropped.
        /// </summary>
        public static void Start() 
        {
            lock (ms_locker)
            {
                if (ms_finished)
                {
                    ms_finished = false;
                    ms_queueActiveCall = new Queue<ActiveCall>();
                    ms_queueAgentState = new Queue<AgentState>();
                    ms_queueQueueState = new Queue<QueueState>();
                    ms_queueAllwworxServerId = new Queue<long>();
                    ms_queueServerState = new Queue<ServerState>();
                    ms_queueSystemState = new Queue<SystemState>();
                    //only start process loop after the event subscriptions are setup successfully - the Subscribe action can throw errors
                    RedisAccess.QueueStateEvent += new RedisAccess.QueueStateEventHandler(QueueStateHandler);
                    RedisAccess.AgentStateEvent += new RedisAccess.AgentStateEventHandler(AgentStateHandler);
                    RedisAccess.ActiveCallEvent += new RedisAccess.ActiveCallEventHandler(ActiveCallHandler);
                    RedisAccess.FensatixServerIdEvent += new RedisAccess.FensatixServerIdEventHandler(FensaTixServerIdHandler);
                    RedisAccess.ServerStateEvent += new RedisAccess.ServerStateEventHandler(ServerStateHandler);
                    RedisAccess.SystemStateEvent += new RedisAccess.SystemStateEventHandler(SystemStateHandler);
                    // Started last and inside the lock, so the loop cannot touch the queues until
                    // setup has finished and the lock is released.
                    ms_processLoopThread = new Thread(new ThreadStart(DoProcessLoop));
                    ms_processLoopThread.Start();
                }
                
            }
        }

        /// <summary>
        /// Does not join the thread. The loop sees ms_finished the next time it takes the lock and
        /// exits, possibly with items still queued.
        /// </summary>
        public static void Shutdown() 
        {
            lock (ms_locker)
            {
                if (!ms_finished)
                {
                    ms_finished = true;
                    // Removal works with a new delegate because delegates to the same static
                    // method compare equal.
                    RedisAccess.QueueStateEvent -= new RedisAccess.QueueStateEventHandler(QueueStateHandler);
                    RedisAccess.AgentStateEvent -= new RedisAccess.AgentStateEventHandler(AgentStateHandler);
                    RedisAccess.ActiveCallEvent -= new RedisAccess.ActiveCallEventHandler(ActiveCallHandler);
                    RedisAccess.FensatixServerIdEvent -= new RedisAccess.FensatixServerIdEventHandler(FensaTixServerIdHandler);
                    RedisAccess.ServerStateEvent -= new RedisAccess.ServerStateEventHandler(ServerStateHandler);
                    RedisAccess.SystemStateEvent -= new RedisAccess.SystemStateEventHandler(SystemStateHandler);
                    // Wakes the loop if it is blocked in Monitor.Wait, so it can see ms_finished
                    // and break.
                    Monitor.Pulse(ms_locker);
                }

            }
        }


        /// <summary>
        /// Each pass takes at most one item from each queue, so a burst on one queue interleaves
        /// with the others rather than holding them back.
        /// </summary>
        private static void DoProcessLoop() 
        {            
            while (true)
            {
                AgentState agentState = null;
                QueueState queueState = null;
                ActiveCall activeCall = null;
                long fensatixSeverId = 0;
                ServerState serverState = null;
                SystemState systemState = null;

                lock (ms_locker)
                {
                    // Checked on every pass, including right after waking from Wait, which is how
                    // Shutdown ends the thread.
                    if (ms_finished) { break; }
                    bool waitTillPulse = true;
                    if (ms_queueActiveCall.Any()) { activeCall = ms_queueActiveCall.Dequeue(); waitTillPulse = false; }
                    if (ms_queueAgentState.Any()) { agentState = ms_queueAgentState.Dequeue(); waitTillPulse = false; }
                    if (ms_queueQueueState.Any()) { queueState = ms_queueQueueState.Dequeue(); waitTillPulse = false; }
                    if (ms_queueAllwworxServerId.Any()) { fensatixSeverId = ms_queueAllwworxServerId.Dequeue(); waitTillPulse = false; }
                    if (ms_queueServerState.Any()) { serverState = ms_queueServerState.Dequeue(); waitTillPulse = false; }
                    if (ms_queueSystemState.Any()) { systemState = ms_queueSystemState.Dequeue(); waitTillPulse = false; }
                    // Wait releases the lock while blocked. After a pulse the pass ends with every
                    // local empty, and the next pass checks the queues again.
                    if (waitTillPulse) { Monitor.Wait(ms_locker); }
                }
                    
                // Broadcasting happens outside the lock, so handlers can keep enqueueing during
                // slow sends. Clients.All is dynamic, so each member name is the client-side
                // method invoked.
                if (activeCall != null) {
                    ms_signalRContext.Clients.All.ActiveCall(activeCall);
                }
                if(agentState != null){
                    ms_signalRContext.Clients.All.AgentState(agentState);
                }
                if(queueState != null){
                    ms_signalRContext.Clients.All.QueueState(queueState);
                }
                // Zero marks no item this pass, so an id of 0 taken from the queue is not
                // broadcast.
                if(fensatixSeverId != 0){
                    ms_signalRContext.Clients.All.FensatixServerId(fensatixSeverId);
                }
                if(serverState != null){
                    ms_signalRContext.Clients.All.ServerState(serverState);
                }
                if(systemState != null){
                    ms_signalRContext.Clients.All.SystemState(systemState);
                }
            }
        }


        /// <summary>
        /// Redis queue state event handler
        /// </summary>
        /// <param name="state"></param>
        public static void QueueStateHandler(QueueState state)
        {
            lock (ms_locker)
            {
                ms_queueQueueState.Enqueue(state);
                Monitor.Pulse(ms_locker);
            }

        }


        public static void AgentStateHandler(AgentState state)
        {
            lock (ms_locker)
            {
                ms_queueAgentState.Enqueue(state);
                Monitor.Pulse(ms_locker);
            }
        }

        public static void FensaTixServerIdHandler(long id)
        {
            lock (ms_locker)
            {
                ms_queueAllwworxServerId.Enqueue(id);
                Monitor.Pulse(ms_locker);
            }
        }

        /// <summary>
        /// Redis call state event handler
        /// </summary>
        /// <param name="activeCall"></param>
        public static void ActiveCallHandler(ActiveCall activeCall)
        {
            lock (ms_locker)
            {
                ms_queueActiveCall.Enqueue(activeCall);
                Monitor.Pulse(ms_locker);
            }
        }

        public static void ServerStateHandler(ServerState state) 
        {
            lock (ms_locker)
            {
                // Sets the display name on the received object itself before queueing, mapping its
                // Status text through ServerStatusToDisplayString.
                state.StatusName = ServerState.ServerStatusToDisplayString(state.Status.ToString());
                ms_queueServerState.Enqueue(state);
                Monitor.Pulse(ms_locker);
            }
        }

        public static void SystemStateHandler(SystemState state)
        {
            lock (ms_locker)
            {
                ms_queueSystemState.Enqueue(state);
                Monitor.Pulse(ms_locker);
            }
        }

    }

    /// <summary>
    /// Has no methods; it exists so that the static constructor can get its hub context and push to
    /// its clients.
    /// </summary>
    public class craEventHub : Hub
    {
        
    }
}
