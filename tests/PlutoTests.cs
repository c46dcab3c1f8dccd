using System;
using System.IO;
using System.Threading;
using PlutoNamespace;
using Xunit;

namespace PlutoTests
{
    public class PlutoTests
    {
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
        // expected lines, then stops it and returns what it spoke.
        private static string Talk(string heard, params string[] spoken)
        {
            string expected = Lines(spoken);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetIn(new StringReader(heard));
            Console.SetOut(output);
            TestService service = new TestService();
            try
            {
                service.Start();
                for (int i = 0; i < 100 && output.ToString() != expected; i++)
                {
                    Thread.Sleep(100);
                }
                service.Stop();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string Lines(params string[] lines)
        {
            return string.Concat(Array.ConvertAll(lines, line => line + Environment.NewLine));
        }

        [Fact]
        public void StatementIsRepliedOnceAfterTheWakeWord()
        {
            Assert.Equal(Lines("yes", "HELLO THERE", "yes"), Talk("hello\nPluto\nhello\nhello\nPluto", "yes", "HELLO THERE", "yes"));
        }

        [Fact]
        public void VoiceCommandRunsItsProgramOnceAfterTheWakeWord()
        {
            string notes = Path.Combine(Environment.CurrentDirectory, "notes.txt");
            File.Delete(notes);
            Assert.Equal(Lines("yes", "ok ", "yes"), Talk("Pluto\ntake a note\ntake a note\nPluto", "yes", "ok ", "yes"));
            for (int i = 0; i < 50 && !File.Exists(notes); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("Pluto took a note", File.ReadAllText(notes));
        }

        [Fact]
        public void VoiceCommandWithoutItsProgramIsNotUnderstood()
        {
            Assert.Equal(Lines("yes", "I do not understand."), Talk("Pluto\nrun missing", "yes", "I do not understand."));
        }

        [Fact]
        public void StopReturnsAfterTheMainLoopHasEnded()
        {
            Talk("Pluto", "yes");
            Assert.False(GenericServiceMain.bIsRunning);
        }
    }
}
