/*
 * Each test launches the built service through ServiceRun and polls its event log, the agent's
 * output log and the agent's pid file until a condition holds or the wait fails. Startup, stop,
 * pause and continue, missing settings, a killed agent and an agent script that appears only after
 * startup are each covered. Signals go out only after Started, since ServiceRun.Signal needs
 * mono-service to be catching them.
 */
using Xunit;

namespace RoarAgentSVC.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartRunsTheAgentWithTheConfiguredSettings()
        {
            using var run = new ServiceRun();
            // 6002 lines are 3000 from each interleaved seq plus the one closing line each stream
            // prints, so stdout and stderr both land in the one log.
            run.Await(() => run.Started && run.AgentLog.Length >= 6002);
            Assert.Equal(6002, run.AgentLog.Length);
            // The service's environment sets URL to another value, so this line shows the
            // configured value reached the agent.
            Assert.Contains("out tester http://localhost:8080", run.AgentLog);
            Assert.Contains("err u7", run.AgentLog);
            Assert.Contains("Starting Roar Agent Service", run.Events);
            Assert.Contains("Agent EXEPATH: " + run.Dir + "agent.sh", run.Events);
        }

        [Fact]
        public void StopEndsTheServiceAndKillsTheAgent()
        {
            using var run = new ServiceRun();
            run.Await(() => run.Started && run.Agents.Length == 1);
            run.Signal("TERM");
            Assert.True(run.Service.WaitForExit(20000));
            // Alive counts a zombie as dead.
            Assert.False(ServiceRun.Alive(run.Agents[0]));
            Assert.Contains("Stopped Roar Agent Service successfully", run.Events);
            Assert.DoesNotContain("EntryType: 1\n", run.Events);
        }

        [Theory]
        [InlineData("EXEPATH", "Failed To Find App Settings EXE Path")]
        [InlineData("AGENT_UID", "Error in process start...")]
        public void AMissingSettingIsLoggedAndTheServiceKeepsRunning(string setting, string entry)
        {
            // The named setting is left out of the generated config.
            using var run = new ServiceRun(setting);
            run.Await(() => run.Started);
            // This gives a late error entry or agent launch time to appear before the checks.
            Thread.Sleep(1000);
            Assert.Contains(entry, run.Events);
            Assert.Empty(run.Agents);
            Assert.False(run.Service.HasExited);
        }

        [Fact]
        public void ContinueAfterPauseIsLoggedAndTheAgentKeepsRunning()
        {
            using var run = new ServiceRun();
            run.Await(() => run.Started && run.Agents.Length == 1);
            run.Signal("USR1");
            Thread.Sleep(1000);
            run.Signal("USR2");
            run.Await(() => run.Events.Contains("Continuing Roar Agent Service"));
            Assert.True(ServiceRun.Alive(run.Agents[0]));
        }
    }

    // The two below wait on the service's one-minute timer, so each has a class of its own and
    // they run side by side.
    public class RelaunchTests
    {
        [Fact]
        public void AKilledAgentIsRelaunched()
        {
            using var run = new ServiceRun();
            run.Await(() => run.Agents.Length == 1);
            System.Diagnostics.Process.GetProcessById(run.Agents[0]).Kill();
            // 75 seconds outlasts the one-minute timer; the relaunched agent appends a second pid.
            run.Await(() => run.Agents.Length == 2 && ServiceRun.Alive(run.Agents[1]), 75);
            Assert.Contains("Restarting Roar Agent Service", run.Events);
        }
    }

    public class RetryTests
    {
        [Fact]
        public void AnAgentMissingAtStartIsStartedOnceItExists()
        {
            using var run = new ServiceRun(writeAgent: false);
            run.Await(() => run.Started);
            run.WriteAgent();
            run.Await(() => run.Agents.Length == 1, 75);
        }
    }
}
