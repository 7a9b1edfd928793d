using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace RoarAgentSVC.Tests
{
    /// <summary>
    /// The built service under mono-service, started as the README does, in a temp folder of its
    /// own with its own config, lock file, event log folder and agent script.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/"));
        public readonly string Dir = Directory.CreateTempSubdirectory("roar").FullName + "/";
        public readonly Process Service;

        public ServiceRun(string omitSetting = null, bool writeAgent = true)
        {
            File.Copy(Built + "RoarAgentSVC.exe", Dir + "RoarAgentSVC.exe");
            File.Copy(Built + "libadvapi32.so", Dir + "libadvapi32.so");
            var settings = new Dictionary<string, string>
            {
                ["EXEPATH"] = Dir + "agent.sh", ["URL"] = "http://localhost:8080", ["AGENT_ID"] = "7",
                ["AGENT_NAME"] = "tester", ["AGENT_UID"] = "u7", ["JOB_QUEUE"] = "jobs", ["RESPONSE_QUEUE"] = "responses",
                ["AWS_REGION"] = "us-east-1", ["AWS_ACCESS_KEY_ID"] = "id", ["AWS_SECRET_ACCESS_KEY"] = "secret", ["WORK_DIR"] = Dir,
            };
            settings.Remove(omitSetting ?? "");
            File.WriteAllText(Dir + "RoarAgentSVC.exe.config", "<configuration><appSettings>"
                + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");
            if (writeAgent)
                WriteAgent();
            var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Dir}lock {Dir}RoarAgentSVC.exe") { WorkingDirectory = Dir };
            start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Dir + "events";
            // A setting the service's own environment has too: the agent gets the configured value.
            start.Environment["URL"] = "http://elsewhere";
            Service = Process.Start(start);
        }

        /// <summary>
        /// An agent that records its pid, prints 3000 lines to stdout while it prints 3000 to stderr,
        /// then one more line to each, then waits.
        /// </summary>
        public void WriteAgent()
        {
            File.WriteAllText(Dir + "agent.tmp", "#!/bin/sh\necho $$ >> \"${WORK_DIR}pids\"\nseq 3000 & seq 3000 >&2; wait\necho \"out $AGENT_NAME $URL\"\necho \"err $AGENT_UID\" >&2\nexec sleep 300\n");
            File.SetUnixFileMode(Dir + "agent.tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.Move(Dir + "agent.tmp", Dir + "agent.sh");
        }

        public string Events => Directory.Exists(Dir + "events")
            ? string.Join("\n", Directory.GetFiles(Dir + "events", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";

        public string[] AgentLog => File.Exists(Dir + "AgentSVCLog.txt") ? File.ReadAllLines(Dir + "AgentSVCLog.txt") : [];

        public int[] Agents => File.Exists(Dir + "pids") ? File.ReadAllLines(Dir + "pids").Select(int.Parse).ToArray() : [];

        public static bool Alive(int pid) => File.Exists($"/proc/{pid}/stat") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

        public bool Started => Events.Contains("Roar Agent Successfully Started");

        /// <summary>
        /// Sends a signal to the pid in the lock file, as the README says, once mono-service catches
        /// SIGTERM, SIGUSR1 and SIGUSR2 (it does after OnStart; before, SIGTERM ends it unstopped).
        /// </summary>
        public void Signal(string name)
        {
            Await(() => File.ReadLines($"/proc/{Service.Id}/status").Any(l => l.StartsWith("SigCgt:") && (Convert.ToInt64(l[7..].Trim(), 16) & 0x4a00) == 0x4a00));
            Process.Start("kill", $"-{name} {File.ReadAllText(Dir + "lock").Trim()}").WaitForExit();
        }

        public void Await(Func<bool> done, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.Now > end)
                    Assert.Fail("Timed out; event log:\n" + Events);
        }

        public void Dispose()
        {
            Service.Kill(true);
            foreach (var pid in Agents)
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            Service.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
