/*
 * Runs every test on one long-lived STA thread with a Windows Forms synchronization context, and
 * starts the gateway and provisioning processes the form talks to. Run queues a test body onto
 * that thread, opens a Form1, waits for its start-up check to finish, and rethrows any failure on
 * the calling test thread. Click and WaitFor keep the message loop pumping so posted continuations
 * run. Get, Set and Text reach private Form1 fields by reflection. Services locates the built
 * assemblies, waits until each port accepts connections, and kills the processes on disposal.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalraNor.Tests
{
    /// <summary>
    /// Drives Form1 as Program.Main does: on an STA thread whose awaits come back through the
    /// Windows Forms message loop, pumped here with Application.DoEvents. Mono's synchronization
    /// context posts to the thread that first made one, so every test runs on that same thread.
    /// </summary>
    internal static class Window
    {
        /// <summary>
        /// Created once by the static initializer, this single queue and thread serve every test,
        /// which is why test parallelization is disabled for the assembly.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // This must be set before any queued action runs, so Form1's awaits post back to
                // this thread instead of the thread pool.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // When the queue is empty, the loop blocks; since it is never completed, the
                // background thread only ends with the process.
                foreach (var action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void Run(Action<Form1> body)
        {
            Exception failure = null;
            using var done = new ManualResetEventSlim();
            UiThreadWork.Add(() =>
            {
                try
                {
                    using var form = new Form1();
                    form.Show();
                    // The form is only handed to the test once its start-up gateway check has
                    // ended, meaning the status has left the checking text and Refresh is enabled.
                    WaitFor(() => Text(form, "gatewayStatusLabel") != "Checking Gateway..." && Get<Button>(form, "refreshButton").Enabled);
                    body(form);
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    done.Set();
                }
            });
            // The xUnit thread blocks here until the UI thread signals completion, and any failure
            // is then rethrown with its original stack trace.
            done.Wait();
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>Clicks a button and pumps until Refresh is enabled again, as every action leaves it.</summary>
        public static void Click(Form1 form, string button)
        {
            Get<Button>(form, button).PerformClick();
            WaitFor(() => Get<Button>(form, "refreshButton").Enabled);
        }

        public static void WaitFor(Func<bool> condition, double seconds = 20)
        {
            var stopwatch = Stopwatch.StartNew();
            // Timing out does not throw; it returns, and the caller's assertions report the
            // failure. With the default of 20 seconds and 10 ms sleeps, that allows roughly 2000
            // polls.
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // One last pump runs anything posted just as the condition became true.
            Application.DoEvents();
        }

        public static T Get<T>(Form1 form, string field) =>
            (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static void Set(Form1 form, string field, object value) =>
            typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);

        public static string Text(Form1 form, string control) => Get<Control>(form, control).Text;
    }

    /// <summary>Starts the built gateway and the provisioning stand-in, and stops them at the end.</summary>
    public sealed class Services : IDisposable
    {
        /// <summary>
        /// The port matches the one the gateway is started on below.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:45892") };
        private readonly List<Process> _processes = new List<Process>();

        public Services()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RalraNor.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Each Start call blocks until its port accepts a connection, so the provisioning
            // service is listening before the gateway is launched.
            Start(Path.Combine(root, "stubs", "Provisioning", "bin", "Debug", "net10.0", "Provisioning.dll"), 45893);
            Start(Path.Combine(root, "src", "Gateway", "bin", "Debug", "net10.0", "Gateway.dll"), 45892);
        }

        /// <summary>
        /// Task.Run keeps the await off the UI thread, so blocking on Result cannot wait on a
        /// continuation posted to the blocked thread.
        /// </summary>
        public string CurrentCode() => Code(Task.Run(() => _client.GetStringAsync("/api/local/pairing")).Result);

        public string NewCode() => Code(Task.Run(async () =>
            await (await _client.PostAsync("/api/local/pairing/refresh", null)).Content.ReadAsStringAsync()).Result);

        private static string Code(string json) => JsonDocument.Parse(json).RootElement.GetProperty("code").GetString();

        private void Start(string dll, int port)
        {
            _processes.Add(Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --Logging:LogLevel:Default=Warning")
            {
                WorkingDirectory = Path.GetDirectoryName(dll),
                UseShellExecute = false
            }));
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (stopwatch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Waiting for exit ensures both processes are gone by the time the fixture is disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (var process in _processes)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
