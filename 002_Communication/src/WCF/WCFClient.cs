/*
 * Client-side proxy for the duplex service contract, using the binding and address chosen by
 * ServiceContract. Most wrappers check that the channel is Opened, pass the current user's
 * GarsalixUserLocalPath as the appPath, and log any exception instead of throwing it. Their return
 * values differ: pause, cancel, clean and settings return false only when the channel is not open,
 * even after an exception, while start and resume return true only on a completed call. The
 * channel must be opened before use, and Join must be called to receive callbacks.
 */
using System;
using System.ServiceModel;
using Common;
using Common.Logger;

namespace Communication.WCF
{
    public class WCFClient : DuplexClientBase<IServiceContract>
    {
        /// <summary>
        /// The endpoint is Host followed by PipeName, and callbackContext receives the service's
        /// callback messages.
        /// </summary>
        public WCFClient(InstanceContext callbackContext) 
            : base(callbackContext, ServiceContract.CreateBinding(), new EndpointAddress(ServiceContract.Host + ServiceContract.PipeName))
        {
        }

        public new void Open()
        {
            base.Open();
        }

        /// <summary>
        /// Under Mono closing the duplex TCP channel never completes (it waits out the timeout and
        /// throws), so there the channel is aborted.
        /// </summary>
        public new void Close()
        {
            // Open and Close hide the base methods rather than override them, so a call through a
            // base-class reference skips the Mono abort handling.
            if (ServiceContract.OnMono) Abort(); else base.Close();
        }

        /// <summary>
        /// Returns false only when the channel is not open. The service is queried first, but
        /// during a local restore (unless ignoreRestore is set) its answer is discarded. Otherwise
        /// the local situation is replaced, and ProgressUpdate fires only when Equals reports a
        /// difference. After an exception it still returns true.
        /// </summary>
        public bool CheckSituation(bool ignoreRestore = false)
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    var situation = Channel.CheckSituation(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                    if (!ignoreRestore && Common.Systems.Configuration.CurrentUserConfiguration.ProgressSituation.IsRestoring)
                        return true;
                    if (!Common.Systems.Configuration.CurrentUserConfiguration.ProgressSituation.Equals(situation))
                    {
                        Common.Systems.Configuration.CurrentUserConfiguration.ProgressSituation = situation;
                        CommonEvents.FireProgressUpdate(Common.Systems.Configuration.CurrentUserConfiguration.ProgressSituation);
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.CheckSituation() " + ex, LogDetailLevel.Normal);
                // Under Mono a channel whose service has gone times out but stays Opened, so it is
                // aborted for the supervisor to open a new one.
                if (ServiceContract.OnMono && ex is TimeoutException) Abort();
            }

            return true;
        }

        /// <summary>
        /// True only when the call to the service returned; a closed channel or an exception gives
        /// false.
        /// </summary>
        public bool StartBackup()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.StartBackup(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.StartBackup() " + ex, LogDetailLevel.Normal);
            }

            return false;
        }

        /// <summary>
        /// No state check and no catch here, so a closed channel or a failed call throws to the
        /// caller.
        /// </summary>
        public void ClientDeleted()
        {
            LogWriter.LogEntry("WCFClient - ClientDeleted", LogDetailLevel.Debug);
            Channel.ClientDeleted();
        }

        /// <summary>
        /// False only when the channel is not open; an exception is logged and still returns true.
        /// </summary>
        public bool PauseBackup()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.PauseBackup(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.PauseBackup() " + ex, LogDetailLevel.Normal);
            }

            return true;
        }

        /// <summary>
        /// Passes on the service's answer; a closed channel or an exception gives false.
        /// </summary>
        public bool ResumeBackup()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    return Channel.ResumeBackup(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.PauseBackup() " + ex, LogDetailLevel.Normal);
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the channel is not open; failures are only logged.
        /// </summary>
        public void UpdateAvailable(string path)
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.UpdateAvailable(path);
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.UpdateAvailable() " + ex, LogDetailLevel.Normal);
            }

            return;
        }

        public bool CancelBackup()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.CancelBackup(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.CancelBackup() " + ex, LogDetailLevel.Normal);
            }

            return true;
        }

        /// <summary>
        /// Asks the service to clear the stored progress state for this user's path; it returns
        /// false only when the channel is not open.
        /// </summary>
        internal bool CleanState()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.CleanState(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.CancelBackup() " + ex, LogDetailLevel.Normal);
            }

            return true;
        }

        /// <summary>
        /// No state check; a failed Join is only logged, leaving this client unregistered for
        /// callbacks without telling the caller.
        /// </summary>
        public void Join()
        {
            try
            {
                Channel.Join();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.Join() " + ex, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Failures are only logged; the service does not remove this client from its list on
        /// Leave.
        /// </summary>
        public void Leave()
        {
            try
            {
                Channel.Leave();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.Leave() " + ex, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// The service reloads the system configuration and then this user's configuration; false
        /// is returned only when the channel is not open.
        /// </summary>
        public bool UpdateSettings()
        {
            try
            {
                if (State == CommunicationState.Opened)
                {
                    Channel.UpdateSettings(Common.Systems.Configuration.CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in WCFClient.PauseBackup() " + ex, LogDetailLevel.Normal);
            }

            return true;
        }
    }
}
