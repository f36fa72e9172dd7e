/*
 * Starts the program once for every test class in the "program" collection and gives the tests a
 * websocket client. ProgramFixture builds MyApplicationContext on an STA thread of its own and
 * runs its message loop there. Client connects to the program, queues every message the program
 * sends, and lets a test send and then wait for the next one. Field reads a private field of the
 * running context by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using solriVikPluginRunner;
using talnoNor;
using WebSocketSharp;
using Xunit;

namespace talnoNor.Tests
{
    // The program as Program.Main starts it: its application context on a UI thread of its own,
    // serving wss://127.0.0.1:11001. Its user settings go to a folder of the tests.
    public class ProgramFixture
    {
        internal readonly MyApplicationContext Context;
        /// <summary>
        /// Put into XDG_CONFIG_HOME before the context is built, so the program reads its settings
        /// from there; ServiceTests reads config.txt under it.
        /// </summary>
        public readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "talnoNor-tests-config");

        public ProgramFixture()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            ManualResetEventSlim ready = new ManualResetEventSlim();
            MyApplicationContext context = null;
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    // An exception here is kept and the event still set, so the test thread does
                    // not wait forever.
                    context = new MyApplicationContext();
                }
                catch (Exception e)
                {
                    error = e;
                }
                ready.Set();
                Application.Run(context);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            // Rethrows a constructor failure on the test thread, so the whole collection fails
            // with it.
            Context = context ?? throw error;
        }

        // Waits up to ten seconds for what the program does on its UI thread.
        public static bool Eventually(Func<bool> condition)
        {
            // 100 tries × 100 ms give the ten seconds; the condition is checked once more after
            // the loop, so its last value decides.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public T Field<T>(string name)
        {
            // GetField returns null for a wrong name, which here turns into a
            // NullReferenceException.
            return (T)typeof(MyApplicationContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Context);
        }
    }

    /// <summary>
    /// xUnit builds one ProgramFixture for all classes marked [Collection("program")] and passes it
    /// to their constructors.
    /// </summary>
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    // A browser's side of the socket: it trusts only the program's certificate.
    public sealed class Client : IDisposable
    {
        private readonly WebSocket _socket = new WebSocket("wss://127.0.0.1:11001");
        /// <summary>
        /// Filled on the socket's own thread by OnMessage and emptied by the test thread in Next.
        /// </summary>
        private readonly BlockingCollection<JObject> _replies = new BlockingCollection<JObject>();

        public Client()
        {
            string programCertificate = CertUtils.LoadCertificate().GetCertHashString();
            // Compares certificate hashes with the program's PFX, so exactly that certificate is
            // accepted whatever its chain errors.
            _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate.GetCertHashString() == programCertificate;
            _socket.OnMessage += (sender, e) => _replies.Add(JObject.Parse(e.Data));
            _socket.Connect();
            Assert.Equal(WebSocketState.Open, _socket.ReadyState);
        }

        /// <summary>
        /// Takes whatever arrives next, so it assumes replies come in order; a message the program
        /// sends unasked would be returned here.
        /// </summary>
        public JObject Send(object message)
        {
            Post(message);
            return Next();
        }

        public void Post(object message)
        {
            _socket.Send(JsonConvert.SerializeObject(message));
        }

        /// <summary>
        /// Fails the test with "no reply" if nothing arrives within the given seconds, 90 by
        /// default.
        /// </summary>
        public JObject Next(int seconds = 90)
        {
            Assert.True(_replies.TryTake(out JObject reply, seconds * 1000), "no reply");
            return reply;
        }

        public void Dispose()
        {
            _socket.Close();
        }

        public static string Base64(string text)
        {
            // The text is encoded as UTF-8 before Base64, as the program's fileContent expects.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }
    }
}
