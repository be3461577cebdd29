/*
 * Ensures one running copy per user. InitializeAsFirstInstance tries to create a named mutex: the
 * creator starts a background thread that accepts pipe connections in a loop, and any later launch
 * instead sends its arguments as JSON through the pipe and gets false back. Received arguments are
 * passed to the application's SignalExternalCommandLineArgs on its dispatcher. Cleanup stops the
 * listener and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;

namespace Microsoft.Shell
{
    /// <summary>
    /// Lets one instance of the application run: the first takes a named mutex and listens on a
    /// named pipe; a later launch sends its command line down the pipe, where the first instance
    /// hands it to ISingleInstanceApp.SignalExternalCommandLineArgs, and then exits.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex singleInstanceMutex;
        private static CancellationTokenSource listening;
        private static string pipeName;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // Appending the user name gives each Windows user a separate mutex and pipe, so each
            // user can run a copy.
            var name = uniqueName + Environment.UserName;
            pipeName = "SingleInstance_" + name;
            // The mutex is requested as initially owned; the out value is true only when this call
            // created it.
            singleInstanceMutex = new Mutex(true, name, out var firstInstance);
            if (firstInstance)
            {
                listening = new CancellationTokenSource();
                // A background thread does not keep the process alive once the application exits.
                new Thread(Listen) { IsBackground = true, Name = "SingleInstance" }.Start();
            }
            else
            {
                // Skip(1) drops the executable's own path and sends only the real arguments.
                SignalFirstInstance(Environment.GetCommandLineArgs().Skip(1).ToList());
            }

            return firstInstance;
        }

        public static void Cleanup()
        {
            // Cancelling ends the pending wait in Listen, which then sees the request and returns.
            listening?.Cancel();
            if (singleInstanceMutex != null)
            {
                try
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex; that
                    // case is caught below.
                    singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Not owned by this thread (a later launch that never owned it).
                }
                singleInstanceMutex.Close();
                singleInstanceMutex = null;
            }
        }

        private static void SignalFirstInstance(IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    // Connect waits up to 3000 ms; a timeout or any other failure is swallowed by
                    // the catch.
                    client.Connect(3000);
                    using (var writer = new StreamWriter(client))
                    {
                        // Disposing the writer flushes and closes the pipe, which gives the reader
                        // its end of stream.
                        writer.Write(JsonConvert.SerializeObject(args));
                    }
                }
            }
            catch (Exception)
            {
                // The first instance is closing; this launch simply ends.
            }
        }

        private static void Listen()
        {
            while (!listening.IsCancellationRequested)
            {
                try
                {
                    // A new server stream is made for each message, and the limit of one instance
                    // means one sender is served at a time.
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        // Cancellation surfaces here as an AggregateException, which the catch
                        // below turns into a return.
                        server.WaitForConnectionAsync(listening.Token).Wait();
                        using (var reader = new StreamReader(server))
                        {
                            // ReadToEnd lasts until the sender closes its end; a JSON null becomes
                            // an empty list.
                            var args = JsonConvert.DeserializeObject<List<string>>(reader.ReadToEnd()) ?? new List<string>();
                            var app = Application.Current as TApplication;
                            // BeginInvoke queues the call on the UI thread without waiting, so the
                            // loop goes straight back to listening.
                            app?.Dispatcher.BeginInvoke(new Action(() => app.SignalExternalCommandLineArgs(args)));
                        }
                    }
                }
                catch (Exception)
                {
                    // Any other failure, such as bad JSON or a broken pipe, drops that message,
                    // and the loop listens again.
                    if (listening.IsCancellationRequested) return;
                }
            }
        }
    }
}
