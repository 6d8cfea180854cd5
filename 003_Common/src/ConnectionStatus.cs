/*
 * Tracks server reachability separately for the client and the service process, and schedules the
 * next ping. SetOK and SetNoConnection write only the current process's state, stamp LastPing, set
 * a retry delay, and raise FireServerConnectionChanged when the state changed. IsNeedPing then
 * tells callers when to check again.
 */
using System;
using Common.Systems;

namespace Common
{
    public class ConnectionStatus
    {
        public ConnectionStatus()
        {
            ClientState = ConnectionState.ConnectionOk;
            ServiceState = ConnectionState.ConnectionOk;
        }

        public ConnectionState ClientState { get; private set; }

        public ConnectionState ServiceState { get; set; }

        /// <summary>
        /// Routes reads and writes to ClientState or ServiceState according to
        /// Configuration.IsService, so the status properties below describe this process only.
        /// </summary>
        public ConnectionState MyState
        {
            get
            {
                if (!Configuration.IsService)
                {
                    return ClientState;
                }
                return ServiceState;
            }
            private set
            {
                if (Configuration.IsService)
                {
                    ServiceState = value;
                    return;
                }
                ClientState = value;
            }
        }

        /// <summary>
        /// IsOK requires both sides to be at SlowConnection or better. These comparisons rely on
        /// ConnectionState values being ordered from best to worst.
        /// </summary>
        public bool IsOK => ClientState <= ConnectionState.SlowConnection && !(ServiceState > ConnectionState.SlowConnection);

        public bool IsCurrentOK => MyState <= ConnectionState.SlowConnection;

        public bool NoInternetConnection => MyState == ConnectionState.NoInternetConnection;

        public bool NoConnectionToServer => MyState == ConnectionState.NoConnectionToServer;

        public bool NoConnection => MyState >= ConnectionState.NoConnectionToServer;

        /// <summary>
        /// Success stretches the next ping to 10 minutes, while SetNoConnection shortens it to 1
        /// minute.
        /// </summary>
        public void SetOK(bool slow)
        {
            PingSleepDelay = new TimeSpan(0, 0, 10, 0);
            LastPing = DateTime.Now;
            var previousState = MyState;
            MyState = slow ? ConnectionState.SlowConnection : ConnectionState.ConnectionOk;
            if (MyState != previousState)
            {
                CommonEvents.FireServerConnectionChanged();
            }
        }

        public void SetNoConnection(bool internet)
        {
            PingSleepDelay = new TimeSpan(0, 0, 1, 0);
            LastPing = DateTime.Now;
            var previousState = MyState;
            MyState = internet ? ConnectionState.NoInternetConnection : ConnectionState.NoConnectionToServer;
            if (MyState != previousState)
            {
                CommonEvents.FireServerConnectionChanged();
            }
        }

        /// <summary>
        /// A new instance has LastPing DateTime.MinValue and a zero delay, so a ping is due at
        /// once. After SetOK at time T, the next ping is due from T plus 10 minutes.
        /// </summary>
        public bool IsNeedPing => LastPing + PingSleepDelay <= DateTime.Now;

        /// <summary>
        /// Replaced again by the next SetOK or SetNoConnection. LastPing is left unchanged.
        /// </summary>
        public void SetPingSleep(TimeSpan sleepDuration)
        {
            PingSleepDelay = sleepDuration;
        }

        public DateTime LastPing { get; private set; }

        public TimeSpan PingSleepDelay { get; private set; }
    }
}
