/*
 * Drives the feedback job end to end from the title screen. Each test runs with its own temporary
 * folder as the persistent data path, a known feedback key, and console output captured in memory.
 * The constructor saves the previous environment values and the console writer, and Dispose
 * restores them and removes the folder. Both tests click the "?" bubble and poll frames until the
 * mailto link is logged. One test then inspects the upload held by a local FeedbackServer; the
 * other points the endpoint at a closed port and checks the fallback message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Phalanx.Player;
using Phalanx.Stubs;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>
    /// The "send feedback" job (FeedbackOverlay's "?" bubble) from the start's <c>click ?</c>: with the
    /// feedback server stand-in running and PHALANX_FEEDBACK_ENDPOINT pointing at it, the bundle lands in
    /// the server's folder; with nothing listening, the mail asks the player to attach the zip.
    /// </summary>
    [Collection("Game")]
    public class FeedbackTests : IDisposable
    {
        private const string EndpointVariable = "PHALANX_FEEDBACK_ENDPOINT";
        private const string KeyVariable = "PHALANX_FEEDBACK_KEY";
        /// <summary>
        /// The game and the FeedbackServer must share this key, so both sides read this one
        /// constant.
        /// </summary>
        private const string TestKey = "test-feedback-key";

        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID suffix gives every test a
        /// separate root holding both the game data and the server folder.
        /// </summary>
        private readonly string _root;
        private readonly string _dataPath;
        private readonly string _oldDataPath, _oldEndpoint, _oldKey;
        private readonly TextWriter _oldOut;
        /// <summary>
        /// The tests read log lines such as "[OpenURL] mailto:" from this writer instead of from
        /// the real console.
        /// </summary>
        private readonly StringWriter _out = new StringWriter();

        public FeedbackTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "phalanx-feedback-" + Guid.NewGuid().ToString("N"));
            _dataPath = Path.Combine(_root, "data");
            Directory.CreateDirectory(_dataPath);
            // The previous values are read before they are overwritten so that Dispose can put
            // them back, including null for a variable that was unset.
            _oldDataPath = Environment.GetEnvironmentVariable(Application.PersistentDataPathVariable);
            _oldEndpoint = Environment.GetEnvironmentVariable(EndpointVariable);
            _oldKey = Environment.GetEnvironmentVariable(KeyVariable);
            Environment.SetEnvironmentVariable(Application.PersistentDataPathVariable, _dataPath);
            Environment.SetEnvironmentVariable(KeyVariable, TestKey);
            _oldOut = Console.Out;
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            // Resetting the engine first ensures the next test boots a fresh game rather than this
            // one's scene.
            Engine.Reset();
            Console.SetOut(_oldOut);
            Environment.SetEnvironmentVariable(Application.PersistentDataPathVariable, _oldDataPath);
            Environment.SetEnvironmentVariable(EndpointVariable, _oldEndpoint);
            Environment.SetEnvironmentVariable(KeyVariable, _oldKey);
            // Cleanup errors are ignored so that a file still held open cannot turn a passed test
            // into a failure.
            try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        [Fact]
        public void ClickingTheBubbleUploadsTheBundleToTheFeedbackServer()
        {
            using FeedbackServer server = FeedbackServer.Start(0, Path.Combine(_root, "server"), TestKey);
            // Port 0 makes the OS pick a free port, so the endpoint is set from the server's Url
            // only after it has started.
            Environment.SetEnvironmentVariable(EndpointVariable, server.Url);

            Session session = BootAndClickBubble();

            // The link is percent-encoded, so it is unescaped before plain-text phrases are
            // searched for.
            string mail = Uri.UnescapeDataString(MailLine());
            Assert.Contains("Report bundle uploaded", mail);

            // Exactly one file may reach the server for one click.
            string uploaded = Assert.Single(Directory.GetFiles(server.Folder));
            Assert.EndsWith(".zip", uploaded);
            // The bundle records the scene it was made in, and that is Title here because the
            // bubble was clicked from the start screen.
            Assert.Matches(new Regex(@"Scene\s*:\s*Title"), ReadEntry(uploaded, "state.txt"));

            // The stored file is the bundle the game made, and the mail quotes its address on the server.
            string local = Assert.Single(Directory.GetFiles(Path.Combine(_dataPath, "Feedback"), "*.zip"));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(uploaded));
            // The quoted address is the server Url joined with "files/" and the stored file's
            // name.
            Assert.Contains(server.Url + "files/" + Path.GetFileName(uploaded), mail);

            // Two frame steps give the on-screen notice time to appear after the mail has opened.
            session.Run(Session.FrameStep * 2);
            Assert.Contains("Report uploaded", session.Show());
        }

        [Fact]
        public void WithNoServerTheMailAsksToAttachTheZip()
        {
            // The endpoint names a port with no listener, so the presign request fails and the
            // game falls back to asking for an attachment.
            Environment.SetEnvironmentVariable(EndpointVariable, $"http://127.0.0.1:{ClosedPort()}/");

            Session session = BootAndClickBubble();

            Assert.Contains("[Feedback] presign endpoint failed", _out.ToString());
            string mail = Uri.UnescapeDataString(MailLine());
            Assert.Contains("Please ATTACH the file", mail);
            string zip = Assert.Single(Directory.GetFiles(Path.Combine(_dataPath, "Feedback"), "*.zip"));
            // In this case the mail must name the local zip's full path so the player can find it.
            Assert.Contains(zip, mail);
            Assert.Matches(new Regex(@"Scene\s*:\s*Title"), ReadEntry(zip, "state.txt"));

            session.Run(Session.FrameStep * 2);
            // The on-screen notice uses lower-case wording, unlike the mail.
            Assert.Contains("please attach the file", session.Show());
        }

        /// <summary>Boots the game as the start does, clicks the "?" bubble, and runs frames until the
        /// mail link has been opened (the upload is a coroutine waiting on real HTTP).</summary>
        private Session BootAndClickBubble()
        {
            // A reset before booting keeps a scene left by an earlier test from being mistaken for
            // Title.
            Engine.Reset();
            var session = new Session();
            session.Boot();
            Assert.Equal("Title", Engine.ActiveScene);
            Assert.Contains(GUIHost.Labels, l => l.text == "?");

            string clicked = session.Execute("click ?");
            // A reply containing this text fails the test here, instead of later as a 30-second
            // timeout.
            Assert.DoesNotContain("nothing visible reads", clicked);
            var clock = Stopwatch.StartNew();
            // Each turn advances 0.1 s of game time and sleeps 10 ms of real time so the HTTP work
            // can progress, giving up after 30 seconds of wall-clock time.
            while (!_out.ToString().Contains("[OpenURL] mailto:") && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                session.Run(0.1f);
                Thread.Sleep(10);
            }
            // Checked again after the loop so that a timeout fails with a clear assertion.
            Assert.Contains("[OpenURL] mailto:", _out.ToString());
            return session;
        }

        private string MailLine()
        {
            // Single requires exactly one mailto line, and Trim strips a trailing '\r' left over
            // from splitting Windows line endings on '\n'.
            string line = _out.ToString().Split('\n').Single(l => l.StartsWith("[OpenURL] mailto:"));
            return line.Trim();
        }

        private static string ReadEntry(string zip, string name)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            // GetEntry returns null for a missing name, which the next assertion turns into a
            // clear failure.
            ZipArchiveEntry entry = archive.GetEntry(name);
            Assert.NotNull(entry);
            using var reader = new StreamReader(entry.Open());
            return reader.ReadToEnd();
        }

        /// <summary>A local port nothing listens on (taken from the OS, then released).</summary>
        private static int ClosedPort()
        {
            // Binding to port 0 takes a free port from the OS, and stopping the listener leaves
            // nothing listening on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
