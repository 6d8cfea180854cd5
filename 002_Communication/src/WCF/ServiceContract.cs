/*
 * Service side of the local duplex channel between client processes and the service. Instances are
 * per session, but the user list and the handler delegates are static, so all sessions share them;
 * hosting code assigns the delegates, and the backup operations forward the appPath to them, doing
 * nothing when a handler is null. Join registers the caller's callback channel, and the broadcast
 * methods walk every registered callback, removing any whose call throws.
 */
using System;
using System.Collections.Generic;
using Common;
using static Common.Systems.Configuration;
using Common.Logger;
using System.ServiceModel;

namespace Communication.WCF
{
    /// <summary>
    /// Each client session gets its own instance, so anything that must outlive a session is kept
    /// in static fields.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class ServiceContract : IServiceContract
    {
        public const string PipeName = "BrasaToServicePipes";
        public const string PipeHost = "net.pipe://localhost/garsalix/";
        /// <summary>
        /// Under Mono a net.pipe channel cannot carry the duplex session, so there the service and
        /// WCFClient use TCP on 127.0.0.1, with ReplyCorrelation for the callbacks' replies; on
        /// Windows the named pipe stays.
        /// </summary>
        public static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        public static readonly string Host = OnMono ? "net.tcp://127.0.0.1:8733/garsalix/" : PipeHost;
        /// <summary>
        /// On Mono, the NetTcpBinding elements are copied into a CustomBinding, and
        /// ReplyCorrelation is inserted at index 0, above them in the channel stack.
        /// </summary>
        public static System.ServiceModel.Channels.Binding CreateBinding()
        {
            if (!OnMono) return new NetNamedPipeBinding();
            var binding = new System.ServiceModel.Channels.CustomBinding(new NetTcpBinding());
            binding.Elements.Insert(0, new ReplyCorrelation());
            return binding;
        }
        /// <summary>
        /// Shared by every session and by the static broadcast methods.
        /// </summary>
        static readonly List<User> Users = new List<User>();
        private static User _user;

        /// <summary>
        /// Looks up the user configuration by appPath and returns its current progress situation.
        /// </summary>
        public ProgressSituation CheckSituation(string appPath)
        {
            return Common.Systems.Configuration.GetUserConfiguration(appPath).ProgressSituation;
        }

        public void StartBackup(string appPath)
        {
            if(Backup!= null)  Backup(appPath);
        }

        public void ClientDeleted()
        {
            LogWriter.LogEntry("ServiceContract - ClientDeleted", LogDetailLevel.Debug);
            ThrottlePing?.Invoke();
        }

        public void PauseBackup(string appPath)
        {
            if (Pause != null) Pause(appPath);
        }

        public bool ResumeBackup(string appPath)
        {
            // With no handler assigned, resume reports false.
            return Resume != null && Resume(appPath);
        }

        public void CancelBackup(string appPath)
        {
            if (Cancel != null) Cancel(appPath);
        }

        /// <summary>
        /// The system configuration is reloaded before the user configuration found by appPath.
        /// </summary>
        public void UpdateSettings(string appPath)
        {
            Common.Systems.Configuration.System.Load();
            Common.Systems.Configuration.GetUserConfiguration(appPath).Load();
        }

        public void CleanState(string appPath)
        {
            Common.Systems.Configuration.GetUserConfiguration(appPath).ProgressSituation.CleanState();
        }

        public void UpdateAvailable(String path)
        {
            if (StartUpdate != null) StartUpdate(path);
        }
        public delegate void DoBackup(string userConfigPath);
        public delegate void DoPause(string userConfigPath);
        public delegate bool DoResume(string userConfigPath);
        public delegate void DoCancel(string userConfigPath);
        public delegate void DoMessage(string message);
        public delegate void Update(String path);

        public delegate void DoThrottlePing();

        public static DoBackup Backup;
        public static DoCancel Cancel;
        public static DoPause Pause;
        public static DoResume Resume;
        public static DoMessage Message;
        public static Update StartUpdate;
        public static DoThrottlePing ThrottlePing;

        #region Users
        /// <summary>
        /// Takes the current session's callback channel, registers it, and sends it the connection
        /// state as an integer string; then it sends "Start" to every registered user, including
        /// the new one. A client that joins twice is registered twice.
        /// </summary>
        public void Join()
        {
            var client = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IClientCallback>();
            var user = new User(client);
            Users.Add(user);
            user.Callback.Message("ConnectStatus", ((int) Common.Systems.Configuration.ConnectionStatus.MyState).ToString() );
            _user = user;
            var i = 0;
            // The index advances only after a successful call, because Remove shifts the next user
            // into the failed user's slot.
            while (i < Users.Count)
            {
                var me = Users[i];
                try
                {
                    me.Callback.Message("Start", null);
                    i++;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in ServiceContract.Join: {0}", ex.ToString()), LogDetailLevel.Minimal);
                    Users.Remove(me);
                }
            }
        }
        
        /// <summary>
        /// Sends "End" to everyone; the calling client stays in Users, and only users whose
        /// callback throws are removed.
        /// </summary>
        public void Leave()
        {
            var i = 0;
            while (i < Users.Count)
            {
                var me = Users[i];
                try
                {
                    me.Callback.Message("End", null);
                    i++;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in ServiceContract.Leave: {0}", ex.ToString()), LogDetailLevel.Minimal);
                    Users.Remove(me);
                }
            }
        }
        
        /// <summary>
        /// Always takes the first user and removes it whether or not the "Close" call succeeded, so
        /// the list is empty when the method returns.
        /// </summary>
        public static void Close(string path)
        {
            while (Users.Count > 0)
            {
                var me = Users[0];
                try
                {
                    me.Callback.Message("Close", path);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in ServiceContract.Close: {0}", ex.ToString()), LogDetailLevel.Minimal);
                }
                Users.Remove(me);
            }
        }

        /// <summary>
        /// An empty list, or a list in which every failing client has been removed, gives true.
        /// Once one client answers false, the &amp;&amp; stops asking the rest, but the loop still
        /// walks them.
        /// </summary>
        public static bool AllClientsIsReadyToUpdate()
        {
            var clientIsReady = true;

            var i = 0;
            while (i < Users.Count)
            {
                var me = Users[i];
                try
                {
                    clientIsReady = clientIsReady && me.Callback.ClientIsReady();
                    i++;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in ServiceContract.AllClientsIsReadyToUpdate: {0}", ex.ToString()), LogDetailLevel.Minimal);
                    Users.Remove(me);
                }
            }

            return clientIsReady;
        }

        /// <summary>
        /// Pushes the current connection state, as its integer value in text, to every client and
        /// drops any that fail.
        /// </summary>
        public static void ServerConnectionChanged()
        {
            var i = 0;
            while (i < Users.Count)
            {
                var me = Users[i];
                try
                {
                    me.Callback.Message("ConnectStatus", ((int)Common.Systems.Configuration.ConnectionStatus.MyState).ToString());
                    i++;
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in ServiceContract.AllClientsIsReadyToUpdate: {0}", ex.ToString()), LogDetailLevel.Minimal);
                    Users.Remove(me);
                }
            }
        }

        #endregion

        #region Internal Types

        /// <summary>
        /// Wraps one client's callback channel for the shared list.
        /// </summary>
        private class User
        {
            public readonly IClientCallback Callback;

            public User(IClientCallback callback)
            {
                Callback = callback;
            }
        }

        #endregion

        
    }
}
