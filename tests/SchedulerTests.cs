/*
 * Checks ScheduleManager on Quartz: each ScheduleTask overload must give the matching trigger,
 * jobs must be named after their class and removable by name, and a scheduled instance must be the
 * one that runs. The first test reads triggers from the default scheduler of StdSchedulerFactory,
 * so ScheduleManager must register its jobs there.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Torritix.Services.PHome.Scheduler;
using Xunit;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService.Tests
{
    public class SchedulerTests
    {
        private class CountingJob : IJob
        {
            /// <summary>
            /// A field rather than a property, so it can be passed by ref to Interlocked; Quartz
            /// calls Execute on its own worker threads.
            /// </summary>
            public int Runs;

            public Task Execute(IJobExecutionContext context)
            {
                Interlocked.Increment(ref Runs);
                return Task.FromResult(0);
            }
        }

        public SchedulerTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public void EachFormGivesItsTriggerAndJobsAreNamedAndDeletedByClass()
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            DateTime start = DateTime.UtcNow.AddHours(1);
            // Worked forms: a start time with repeat count -1 and 60 s gives a trigger that
            // repeats forever. The arguments 2, 0, 0, 3, 30 give a trigger starting about two
            // hours from now that repeats three times every 30 s. The string form gives a cron
            // trigger that keeps the expression as given.
            manager.ScheduleTask(new CountingJob(), start, -1, 60);
            manager.ScheduleTask(new CountingJob(), 2, 0, 0, 3, 30);
            manager.ScheduleTask(new CountingJob(), "0 5 0 * * ?");
            // Names are filtered by class name because the shared scheduler may hold other jobs.
            string[] names = manager.GetJobNames().Where((string name) => { return name.Contains("CountingJob"); }).ToArray();
            Assert.Equal(3, names.Length);

            ITrigger[] triggers = names.Select((string name) => { return scheduler.GetTriggersOfJob(new JobKey(name)).Result.Single(); }).ToArray();
            ISimpleTrigger forever = triggers.OfType<ISimpleTrigger>().Single((ISimpleTrigger trigger) => { return trigger.RepeatCount == -1; });
            Assert.Equal(TimeSpan.FromSeconds(60), forever.RepeatInterval);
            Assert.Equal(start, forever.StartTimeUtc.UtcDateTime, TimeSpan.FromSeconds(1));
            ISimpleTrigger delayed = triggers.OfType<ISimpleTrigger>().Single((ISimpleTrigger trigger) => { return trigger.RepeatCount == 3; });
            Assert.Equal(TimeSpan.FromSeconds(30), delayed.RepeatInterval);
            Assert.Equal(DateTime.UtcNow.AddHours(2), delayed.StartTimeUtc.UtcDateTime, TimeSpan.FromMinutes(1));
            Assert.Equal("0 5 0 * * ?", triggers.OfType<ICronTrigger>().Single().CronExpressionString);

            foreach (string name in names)
            {
                Assert.True(manager.DeleteJob(name));
            }
            Assert.DoesNotContain(manager.GetJobNames(), (string name) => { return name.Contains("CountingJob"); });
            // A second delete of a name already removed returns false rather than throwing.
            Assert.False(manager.DeleteJob(names[0]));
        }

        [Fact]
        public void TheScheduledInstanceIsTheOneThatRuns()
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            CountingJob job = new CountingJob();
            manager.ScheduleTask(job);
            manager.Start();
            // Polls up to 50 times at 100 ms, five seconds in all, and stops at the first run.
            // Exactly one run shows that Quartz ran this instance rather than a new one, and ran
            // it only once.
            for (int i = 0; i < 50 && job.Runs == 0; i++)
            {
                Thread.Sleep(100);
            }
            manager.Stop();
            Assert.Equal(1, job.Runs);
        }
    }
}
