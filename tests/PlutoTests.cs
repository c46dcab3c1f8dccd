using System;
using System.IO;
using System.Threading;
using PlutoNamespace;
using Xunit;

namespace PlutoTests
{
    public class PlutoTests
    {
        /// <summary>
        /// Lets the tests start and stop the service through public calls.
        /// </summary>
        private class TestService : GenericServiceMain
        {
            public void Start()
            {
                OnStart(new string[0]);
            }

            public void Stop()
            {
                OnStop();
            }
        }

        // Starts the service with the heard lines as its microphone, waits until it has spoken the
        // expected lines, stops it and checks that it spoke those lines and no others.
        private static void Talk(string heard, params string[] spoken)
        {
            // Each spoken line gets its own line ending, so "yes" and "HELLO THERE" become "yes",
            // newline, "HELLO THERE", newline.
            string expected = string.Concat(Array.ConvertAll(spoken, line => line + Environment.NewLine));
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(heard));
            Console.SetOut(output);
            TestService service = new TestService();
            try
            {
                service.Start();
                // Polls for at most 100 × 100 ms, ten seconds, and exits early once the output
                // matches; a wrong reply fails only after the full wait.
                for (int i = 0; i < 100 && output.ToString() != expected; i++)
                {
                    Thread.Sleep(100);
                }
                service.Stop();
            }
            finally
            {
                // Standard output is restored even if Start or Stop throws, so later tests write
                // to the real console again.
                Console.SetOut(console);
            }
            Assert.Equal(expected, output.ToString());
        }

        [Fact]
        public void StatementIsRepliedOnceAfterTheWakeWord()
        {
            // The "hello" before the wake word and the repeat after the reply both go unanswered.
            Talk("hello\nPluto\nhello\nhello\nPluto", "yes", "HELLO THERE", "yes");
            Talk("Pluto\nPluto\nhello\nhello", "yes", "yes", "HELLO THERE");
        }

        [Fact]
        public void VoiceCommandRunsItsProgramOnceAfterTheWakeWord()
        {
            string notes = Path.Combine(Environment.CurrentDirectory, "notes.txt");
            // Removing any earlier notes file keeps a stale note from passing the check below.
            File.Delete(notes);
            Talk("Pluto\ntake a note\ntake a note\nPluto", "yes", "ok ", "yes");
            // The note appears some time after the reply, so this waits up to five seconds for a
            // non-empty file.
            for (int i = 0; i < 50 && !(File.Exists(notes) && new FileInfo(notes).Length > 0); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("Pluto took a note", File.ReadAllText(notes));
        }

        [Fact]
        public void VoiceCommandWithoutItsProgramIsNotUnderstood()
        {
            Talk("Pluto\nrun missing", "yes", "I do not understand.");
        }

        [Fact]
        public void StopReturnsAfterTheMainLoopHasEnded()
        {
            Talk("Pluto", "yes");
            // The flag is static and is read only after Stop has returned.
            Assert.False(GenericServiceMain.bIsRunning);
        }
    }
}
