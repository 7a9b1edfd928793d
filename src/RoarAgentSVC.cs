/*
 * Runs as a Windows service that launches an external agent executable, whose path and environment
 * come from appSettings, and keeps it running. OnStart reports a pending start, launches the agent
 * through GetExePath and ExecuteCommand, then starts a one-minute timer. OnTimer relaunches the
 * agent when it has exited or was never started, and OnStop stops the timer before killing the
 * agent. The agent and timer fields are shared between the service control thread and timer pool
 * threads under agentLock. The agent's output goes to AgentSVCLog.txt under WORK_DIR, and service
 * events go to the RoarAgentLog event log through WriteToLog.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;

namespace RoarAgentSVC
{
    public class RoarAgentSVC : ServiceBase
    {
        /// <summary>
        /// The values follow the Win32 service current-state codes, since they are handed to
        /// SetServiceStatus inside ServiceStatus.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Sequential layout lets this struct marshal field by field as the native status block;
        /// the code sets only dwCurrentState and dwWaitHint, so every other field stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        /// <summary>
        /// Holds the running agent, or null when a launch failed or after OnStop; OnTimer replaces
        /// it on each relaunch.
        /// </summary>
        Process agent;
        Timer timer;
        // OnTimer runs on a pool thread; OnStop and OnTimer take this lock to kill or relaunch the agent.
        readonly object agentLock = new object();
        // The agent's stdout and stderr are read on two threads; this lock keeps their appends to
        // AgentSVCLog.txt from failing on each other's open file.
        readonly object agentLogLock = new object();
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog roarAgentEventLog;
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// The EventLog created here replaces the one built in InitializeComponent, so every entry
        /// goes through this instance with source RoarAgentSVC in log RoarAgentLog.
        /// </summary>
        public RoarAgentSVC()
        {
            InitializeComponent();
            roarAgentEventLog = new EventLog();
            if (!EventLog.SourceExists("RoarAgentSVC"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RoarAgentSVC",
                    "RoarAgentLog");
            }
            roarAgentEventLog.Source = "RoarAgentSVC";
            roarAgentEventLog.Log = "RoarAgentLog";

        }

        /// <summary>
        /// ExecuteCommand returns null instead of throwing when the launch fails, so OnStart still
        /// reaches the Running report and the timer retries the launch. An exception from any other
        /// step is logged, and Running is then not reported here.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Update the service state to Start Pending
                var serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
                WriteToLog("Starting Roar Agent Service", EventLogEntryType.Information);
                agent = ExecuteCommand(GetExePath());
                WriteToLog("Roar Agent Successfully Started", EventLogEntryType.Information);
                timer = new Timer(); // 1 second = 1000 milliseconds, 1 minute = 60000 milliseconds
                timer.Interval = 60000;               //the timer interval is set to 60 seconds or one minute.
                // Each tick checks the agent, so an agent that exits is relaunched within about
                // one interval; for example, an exit ten seconds after a tick is handled about
                // fifty seconds later.
                timer.Elapsed += new ElapsedEventHandler(OnTimer);
                timer.Start();

                // Update the service state to Running
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                WriteToLog("Error while starting the service...\r\n" + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The order matters: Stop Pending is reported first, the timer is stopped, the agent is
        /// killed and waited on, and Stopped is reported last.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // Update the service state to Stop Pending
                var serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
                WriteToLog("Stopping Roar Agent Service", EventLogEntryType.Information);
                // The timer stops before the agent is killed, and OnTimer checks it under agentLock, so
                // a tick that is already running does not relaunch the agent.
                timer.Stop();
                WriteToLog("Stopped Roar Agent Service successfully", EventLogEntryType.Information);
                timer.Dispose();
                // Kill the agent process if it's still running
                lock (agentLock)
                {
                    // The agent is null here if the last launch failed, and then there is nothing
                    // to kill.
                    if (agent != null)
                    {
                        if (!agent.HasExited)
                            agent.Kill();
                        // Waiting for exit means the process is gone before its handle is disposed
                        // and Stopped is reported.
                        agent.WaitForExit();
                        agent.Dispose();
                        agent = null;
                    }
                }

                // Update the service state to Stopped
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                WriteToLog("Error in process start..\r\n" + ex.Message, EventLogEntryType.Error);
            }


        }

        /// <summary>
        /// Continue only writes a log entry; the agent and the timer are left as they are.
        /// </summary>
        protected override void OnContinue()
        {
            //Everytime the service is continued 
            try
            {
                WriteToLog("Continuing Roar Agent Service", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                WriteToLog("Error while continuing the service..\r\n" + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The whole check runs under agentLock, so it cannot overlap OnStop's kill or another
        /// tick's relaunch.
        /// </summary>
        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            try
            {
                lock (agentLock)
                {
                    // A tick that comes after OnStop has stopped the timer does not relaunch the agent.
                    if (!timer.Enabled)
                        return;
                    if (agent != null)
                    {
                        // Refresh clears the Process object's cached information before HasExited
                        // is read.
                        agent.Refresh();
                    }
                    // An exited agent is disposed before it is replaced, and a live agent is left
                    // alone. If ExecuteCommand returns null again, the next tick takes the null
                    // branch.
                    if (agent != null && agent.HasExited)
                    {
                        WriteToLog("Restarting Roar Agent Service", EventLogEntryType.Information);
                        agent.Dispose();
                        agent = ExecuteCommand(GetExePath());
                    }
                    else if (agent == null)
                    {
                        WriteToLog("Restarting Roar Agent Service", EventLogEntryType.Information);
                        agent = ExecuteCommand(GetExePath());
                    }

                }
            }
            catch (Exception ex)
            {
                WriteToLog("Error while trying to restart the service...\r\n" + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the EXEPATH setting, or an empty string when it is missing or empty. The empty
        /// string is passed on to ExecuteCommand as is.
        /// </summary>
        private string GetExePath()
        {
            string exePath = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["EXEPATH"])) { WriteToLog("Failed To Find App Settings EXE Path", EventLogEntryType.Error); }
                else
                {
                    WriteToLog("Agent EXEPATH: " + ConfigurationManager.AppSettings["EXEPATH"], EventLogEntryType.Information);
                    exePath = ConfigurationManager.AppSettings["EXEPATH"];
                }
            }
            catch (Exception ex)
            {
                WriteToLog("Error while getting the service executable.\r\n" + ex.Message, EventLogEntryType.Error);
            }

            return exePath;

        }

        private Process ExecuteCommand(string command)
        {
            Process _process = null;
            try
            {
                WriteToLog("Running command...." + command, EventLogEntryType.Information);
                ProcessStartInfo startInfo = new ProcessStartInfo(command);
                // Each listed setting is copied into the child's environment. A missing key yields
                // null, so ToString throws, and the catch below returns null without starting
                // anything.
                var agentVariableNames = new List<string>() { "URL", "AGENT_ID", "AGENT_NAME", "AGENT_UID", "JOB_QUEUE", "RESPONSE_QUEUE", "AWS_REGION", "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY", "WORK_DIR" };
                foreach (string name in agentVariableNames)
                    startInfo.EnvironmentVariables[name] = ConfigurationManager.AppSettings[name].ToString();

                startInfo.CreateNoWindow = true;
                // Shell execution must be off for the standard streams to be redirected and for
                // the environment variables above to reach the child.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                _process = new Process();
                _process.StartInfo = startInfo;
                _process.EnableRaisingEvents = true;

                _process.OutputDataReceived += (sender, e) =>
                {
                    // WORK_DIR is joined to the file name with no separator, so it needs a
                    // trailing one; for example, C:\agent\ gives C:\agent\AgentSVCLog.txt. Write
                    // errors are swallowed so they do not reach the stream reader.
                    try { lock (agentLogLock) File.AppendAllText(ConfigurationManager.AppSettings["WORK_DIR"].ToString() + "AgentSVCLog.txt", e.Data == null ? null : e.Data + Environment.NewLine); }
                    catch (Exception) { }
                };

                // Stderr lines go to the same file as stdout, so the two streams interleave in the
                // order their handlers take agentLogLock.
                _process.ErrorDataReceived += (sender, e) =>
                {
                    try { lock (agentLogLock) File.AppendAllText(ConfigurationManager.AppSettings["WORK_DIR"].ToString() + "AgentSVCLog.txt", e.Data == null ? null : e.Data + Environment.NewLine); }
                    catch (Exception) { }

                };
                _process.Start();
                // Asynchronous reads can begin only after Start; from then on each line raises the
                // handlers above.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                WriteToLog("Error in process start...\r\n" + ex.Message, EventLogEntryType.Warning);
                // If Start throws after the Process object exists, that object is dropped rather
                // than returned.
                _process = null;
            }

            // This is null if setup failed before the Process was created or Start threw, so the
            // timer relaunches the agent.
            return _process;

        }

        //Print on Windows Event Logs
        private void WriteToLog(string msg, EventLogEntryType type)
        {
            // The source is checked before every write, and empty Log or Source values fall back
            // to fixed names. Exceptions thrown by these calls are not caught here and reach the
            // caller.
            if (!EventLog.SourceExists("RoarAgentSVC"))
            {
                System.Diagnostics.EventLog.CreateEventSource("RoarAgentSVC",
                    "RoarAgentLog");
            }
            if (string.IsNullOrEmpty(roarAgentEventLog.Log))
                roarAgentEventLog.Log = "RoarAgentLog";
            if (string.IsNullOrEmpty(roarAgentEventLog.Source))
                roarAgentEventLog.Source = "RoarAgentService";

            roarAgentEventLog.WriteEntry(msg, type);

        }

        private void roarAgentEventLog_EntryWritten(object sender,
    EntryWrittenEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanPauseAndContinue lets the service control manager send pause and continue requests,
        /// and OnContinue handles the continue request.
        /// </summary>
        private void InitializeComponent()
        {
            this.roarAgentEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.roarAgentEventLog)).BeginInit();
            // 
            // roarAgentEventLog
            // 
            this.roarAgentEventLog.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.roarAgentEventLog_EntryWritten);
            // 
            // RoarAgentSVC
            // 
            this.ServiceName = "RoarAgentSVC";
            this.CanPauseAndContinue = true;
            ((System.ComponentModel.ISupportInitialize)(this.roarAgentEventLog)).EndInit();

        }
    }
}
