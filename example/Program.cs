/*
 * Joins the DK_Net link as a node named UI. Then, for each of four service managers, it subscribes
 * to the manager's update event, sends its request and blocks until the event fires or ten seconds
 * pass, and prints what the manager then holds. Only the product step decides the exit code: if it
 * times out, Main returns 1 before the other managers are asked. Otherwise every step runs, the
 * link is left and torn down, and Main returns 0.
 */
using System;
using System.Text;
using System.Threading;
using IxtaNex;

namespace Example
{
    /// <summary>
    /// What a UI does first: joins the DK_Net link, then asks the service for the product, the schedule,
    /// the telemetry and the disk health, and shows what came back.
    /// </summary>
    public static class Program
    {
        // Waits for EVENTS raisings of an event after REQUEST
        private static bool Await(Action<UpdateEventHandler> subscribe, Action request, int events = 1)
        {
            // Counts down from EVENTS; the IsSet check keeps a late extra raising from calling
            // Signal on a finished countdown, which would throw.
            CountdownEvent raised = new CountdownEvent(events);
            // Subscribing before the request means a reply that is raised at once, even on the
            // calling thread, is still counted.
            subscribe((sender, e) => { if (!raised.IsSet) raised.Signal(); });
            request();
            // False when the count has not reached zero within ten seconds, for example when only
            // one of the two product raisings arrived.
            return raised.Wait(TimeSpan.FromSeconds(10));
        }

        public static int Main()
        {
            DK_NetAPI.DK_NetStartup();
            DK_NetAPI.CreateNode(new StringBuilder("UI"));
            // Both buffers go to JoinNet with their 256-character capacity as the length it may
            // fill; netName is printed next.
            StringBuilder netName = new StringBuilder(256), processName = new StringBuilder(256);
            DK_NetAPI.JoinNet(new StringBuilder(""), new StringBuilder(""), new StringBuilder("localhost"), new StringBuilder("DKService"),
                netName, (uint)netName.Capacity, processName, (uint)processName.Capacity);
            Console.WriteLine("Joined the DK_Net link as {0}", netName);

            ProductManager product = ProductManager.GetInstance();
            // The product data is read only after its event has been raised twice.
            if (!Await(h => ProductManager.OnUpdatedData += h, product.RequestData, 2))
            {
                Console.WriteLine("The service does not answer on the port of the ServicePort setting.");
                return 1;
            }
            Console.WriteLine("Product: {0} {1}.{2} build {3}", product.GetProductName(), product.GetMajorVersionNumber(),
                product.GetMinorVersionNumber(), product.GetBuildNumber());
            Console.WriteLine("  Home {0}, Pro {1}, Server {2}, Enterprise {3}", product.IsDkHome(), product.IsDkPro(),
                product.IsDkServer(), product.IsDkEnterpriseServer());
            Console.WriteLine("  Trial {0}: {1} of {2} days left{3}", product.IsTrialware(), product.TrialDaysLeft(),
                product.TotalTrialDays(), product.IsExpired() ? ", expired" : "");

            ScheduleManager schedule = ScheduleManager.GetInstance();
            // The result is ignored here and below, so a timeout still goes on to print the
            // schedule and run the later steps.
            Await(h => ScheduleManager.OnUpdatedScheduleData += h, schedule.RequestScheduleData);
            Console.WriteLine("Schedule: IntelliMemory enabled {0}, fragmentation mitigation enabled {1}",
                schedule.IsIntelliMemoryEnabled(), schedule.IsFragMitigationEnabled());

            TelemetryManager telemetry = TelemetryManager.GetInstance();
            Await(h => TelemetryManager.OnUpdatedTelemetryData += h, telemetry.RequestData);
            Console.WriteLine("CPU usage by hour:");
            foreach (CPU_Usage usage in telemetry.cpu_UsageList)
            {
                Console.WriteLine("  {0,2}:00  {1,5:0.0} %", usage.Hour, usage.Percentage);
            }

            DiskHealthManager diskHealth = DiskHealthManager.GetInstance();
            Await(h => DiskHealthManager.OnUpdatedDiskHealthData += h, diskHealth.RequestDiskHealthData);
            Console.WriteLine("Disks:");
            foreach (DiskHealthData disk in diskHealth.diskHealthDataList.Values)
            {
                Console.WriteLine("  {0}: {1}", disk.ModelNumber, disk.HealthStatus);
            }

            // Tears down in the reverse order of setup: the net, then the node, then the library.
            DK_NetAPI.LeaveNet();
            DK_NetAPI.DeleteNode();
            DK_NetAPI.DK_NetCleanup();
            return 0;
        }
    }
}
