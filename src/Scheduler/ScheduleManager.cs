using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Scheduler
{
    /// <summary>
    /// Schedules the service's jobs with Quartz. Each job is named after its class with a unique suffix, and the job
    /// instance that was scheduled is the one that runs.
    /// </summary>
    public class ScheduleManager : IJobFactory
    {
        private static ScheduleManager myInstance;
        private static readonly object myLock = new object();
        private readonly IScheduler myScheduler;
        private readonly Dictionary<JobKey, IJob> myJobs = new Dictionary<JobKey, IJob>();

        private ScheduleManager()
        {
            myScheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            myScheduler.JobFactory = this;
        }

        /// <summary>
        /// A scheduler that was stopped can't start again, so a new one takes its place.
        /// </summary>
        public static ScheduleManager GetInstance()
        {
            lock (myLock)
            {
                if (myInstance == null || myInstance.myScheduler.IsShutdown)
                {
                    myInstance = new ScheduleManager();
                }
                return myInstance;
            }
        }

        public void ScheduleTask(IJob job)
        {
            Schedule(job, TriggerBuilder.Create().StartNow());
        }

        /// <summary>
        /// Runs the job first at startUtc, then every intervalSeconds; a repeatCount of -1 repeats it for ever.
        /// </summary>
        public void ScheduleTask(IJob job, DateTime startUtc, int repeatCount, int intervalSeconds)
        {
            Schedule(job, TriggerBuilder.Create().StartAt(startUtc).WithSimpleSchedule((SimpleScheduleBuilder schedule) =>
            {
                schedule.WithIntervalInSeconds(intervalSeconds);
                if (repeatCount < 0)
                {
                    schedule.RepeatForever();
                }
                else
                {
                    schedule.WithRepeatCount(repeatCount);
                }
            }));
        }

        /// <summary>
        /// Runs the job first after the given delay, then as the other form does.
        /// </summary>
        public void ScheduleTask(IJob job, int hours, int minutes, int seconds, int repeatCount, int intervalSeconds)
        {
            ScheduleTask(job, DateTime.UtcNow.Add(new TimeSpan(hours, minutes, seconds)), repeatCount, intervalSeconds);
        }

        public void ScheduleTask(IJob job, string cronExpression)
        {
            Schedule(job, TriggerBuilder.Create().WithCronSchedule(cronExpression));
        }

        public List<string> GetJobNames()
        {
            return myScheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result.Select((JobKey key) => { return key.Name; }).ToList();
        }

        public bool DeleteJob(string name)
        {
            JobKey key = new JobKey(name);
            lock (myJobs)
            {
                myJobs.Remove(key);
            }
            return myScheduler.DeleteJob(key).Result;
        }

        public void Start()
        {
            myScheduler.Start().Wait();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Scheduler started.");
        }

        /// <summary>
        /// Waits for the running jobs to end.
        /// </summary>
        public void Stop()
        {
            myScheduler.Shutdown(true).Wait();
            Logger.GetInstance().LogEvent(this.GetType().Name, LogLevel.INFO, "Scheduler stopped.");
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            lock (myJobs)
            {
                return myJobs[bundle.JobDetail.Key];
            }
        }

        public void ReturnJob(IJob job)
        {
        }

        private void Schedule(IJob job, TriggerBuilder trigger)
        {
            string name = job.GetType().Name + "." + Guid.NewGuid().ToString("N");
            IJobDetail detail = JobBuilder.Create(job.GetType()).WithIdentity(name).Build();
            lock (myJobs)
            {
                myJobs[detail.Key] = job;
            }
            myScheduler.ScheduleJob(detail, trigger.WithIdentity(name).Build()).Wait();
        }
    }
}
