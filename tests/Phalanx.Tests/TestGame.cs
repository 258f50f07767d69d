using System;
using System.IO;
using Phalanx.Player;
using UnityEngine;
using Xunit;

namespace Phalanx.Tests
{
    /// <summary>The game as the start boots it, saving into a fresh temporary folder.</summary>
    internal static class TestGame
    {
        public static Session Boot()
        {
            // A new folder per boot keeps one test's saves from being read by the next.
            Environment.SetEnvironmentVariable(Application.PersistentDataPathVariable,
                Path.Combine(Path.GetTempPath(), "phalanx-tests", Guid.NewGuid().ToString("N")));
            // Static state is reset before the session boots, so nothing carries over from an
            // earlier test.
            Engine.Reset();
            Phalanx.Core.EventBus.Clear();
            var session = new Session();
            session.Boot();
            return session;
        }

        /// <summary>Runs the commands in order; each must have found what it acts on.</summary>
        public static string Do(this Session session, params string[] commands)
        {
            string output = "";
            foreach (string command in commands)
            {
                output = session.Execute(command);
                // A command that matched nothing or hit a disabled control fails the test here.
                // Call Execute directly when either is expected.
                Assert.DoesNotContain("nothing visible reads", output);
                Assert.DoesNotContain("is disabled", output);
            }
            // Only the last command's output is returned.
            return output;
        }
    }
}
