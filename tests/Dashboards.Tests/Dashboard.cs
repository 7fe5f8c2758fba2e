/*
 * Gives the dashboard tests one shared data gateway and a way to build and await components. On
 * first use the sample data is loaded, every Time, Start and End attribute is shifted so the
 * sample's anchor instant becomes now, and the result goes to a new temp file that OPSMGR_DATA
 * names before the gateway is made. Component injects that gateway and one shared error service;
 * WaitFor blocks on a named property change.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Unity;

namespace Dashboards.Tests
{
    /// <summary>
    /// The console's part for the tests: the sample management group (its times moved so that
    /// 2024-01-01T12:00Z is now) behind the in-process gateway, and components built up and
    /// awaited as the composition engine does.
    /// </summary>
    static class Dashboard
    {
        public static readonly Guid Cluster = new Guid("c1000000-0000-0000-0000-000000000001");
        public static readonly Guid Web01 = new Guid("b1000000-0000-0000-0000-000000000001");
        public static readonly Guid Web02 = new Guid("b1000000-0000-0000-0000-000000000002");
        public static readonly Guid Db01 = new Guid("b1000000-0000-0000-0000-000000000003");
        public static readonly Guid App01 = new Guid("b1000000-0000-0000-0000-000000000004");

        static readonly Lazy<DataGateway> LazyGateway = new Lazy<DataGateway>(() =>
        {
            var anchor = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var shift = DateTime.UtcNow - anchor;
            var data = XElement.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Dashboard).Assembly.CodeBase).LocalPath), "dashboards.xml"));
            foreach (var a in data.Descendants().Attributes().Where(a => a.Name == "Time" || a.Name == "Start" || a.Name == "End"))
                a.Value = XmlConvert(((DateTime)a).ToUniversalTime() + shift);
            var path = Path.Combine(Path.GetTempPath(), "dashboards-" + Guid.NewGuid() + ".xml");
            data.Save(path);
            Environment.SetEnvironmentVariable("OPSMGR_DATA", path);
            return new DataGateway("localhost");
        });

        static string XmlConvert(DateTime time)
        {
            return time.ToString("o");
        }

        public static DataGateway Gateway
        {
            get { return LazyGateway.Value; }
        }

        public static readonly TraceErrorService Errors = new TraceErrorService();

        /// <summary>A component with the gateway and the error service injected, as the engine builds it before binding it.</summary>
        public static T Component<T>() where T : new()
        {
            // With no context, any continuations the component schedules run on the thread pool
            // instead of waiting for this thread, which WaitFor then blocks.
            SynchronizationContext.SetSynchronizationContext(null);
            var container = new UnityContainer();
            container.RegisterInstance<IDataGateway>(Gateway);
            container.RegisterInstance<IDisplayErrorService>(Errors);
            // BuildUp injects into an instance made here rather than constructing it through the
            // container, hence the new() constraint.
            return container.BuildUp(new T());
        }

        /// <summary>Runs the action and waits until the component announces the property.</summary>
        public static void WaitFor(INotifyPropertyChanged component, string propertyName, Action action)
        {
            using (var changed = new ManualResetEventSlim())
            {
                PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == propertyName) changed.Set(); };
                // Subscribed before the action runs, so an announcement raised during the action
                // is not missed.
                component.PropertyChanged += handler;
                action();
                var announced = changed.Wait(TimeSpan.FromSeconds(30));
                component.PropertyChanged -= handler;
                // Errors is static, so the message lists every error recorded since the class was
                // first used, not only this component's.
                if (!announced)
                    throw new TimeoutException(propertyName + " was not announced; errors: " + string.Join("; ", Errors.Errors.Select(e => e.ToString())));
            }
        }
    }
}
