/*
 * Runs a Windows service, or a console loop when started interactively, that listens on the
 * default microphone for a configured wake word and then for one of a set of configured phrases.
 * Saying the wake word loads a second grammar built from the config's "phrase~payload" entries and
 * the service answers "yes". A matched voice command starts its payload as a process, and a
 * matched statement speaks its payload aloud. Either way the command grammar is then unloaded,
 * leaving only the wake word active. The service thread and the worker thread coordinate through
 * two static flags: the stop handlers clear one and wait on the other.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Speech.Synthesis;
using System.Speech.Recognition;
using System.IO;
using System.Configuration;

namespace PlutoNamespace
{
    class GenericServiceMain : ServiceBase
    {
        /// <summary>
        /// Cleared only by OnStop and OnShutdown; MainExecution polls it to decide when to finish.
        /// </summary>
        public static bool bKeepRunning = true;
        /// <summary>
        /// Set by the worker for the whole of MainExecution so the stop handlers can wait until it
        /// returns.
        /// </summary>
        public static bool bIsRunning = false;

        private const String Copyright = "Copyright";
        private const float fMinimumVersion = 3.5f;

        protected override void OnStart(string[] args)
        {
            bKeepRunning = true;
            // The worker owns the recognizer, so OnStart returns at once and the service manager
            // is not blocked.
            new System.Threading.Thread(MainExecution).Start();
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            int nWaitQuarterSeconds = 0;

            bKeepRunning = false;
            base.OnStop();

            // Polls every 250 ms; after 240 polls (60 seconds) it asks the service manager for
            // another minute and restarts the count.
            while (true == bIsRunning)
            {
                System.Threading.Thread.Sleep(250);
                nWaitQuarterSeconds++;
                if (nWaitQuarterSeconds >= (60 * 4))
                {
                    RequestAdditionalTime(1000 * 60);
                    nWaitQuarterSeconds = 0;
                }
            }
        }

        protected override void OnShutdown()
        {
            bKeepRunning = false;
            base.OnShutdown();

            // Unlike OnStop, this waits without requesting extra time.
            while (bIsRunning)
            {
                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Recognition runs on the engine's event threads, so this loop only keeps the objects
        /// alive; a stop is noticed within about one second.
        /// </summary>
        private static void MainExecution()
        {    
            bIsRunning = true;

            GenericServiceProcessing GSP = new GenericServiceProcessing();
            GSP._recognizer = new SpeechRecognitionEngine();
            GSP._synthesizer = new SpeechSynthesizer();

            GSP.LoadGrammar();

            while (bKeepRunning)
            {
                System.Threading.Thread.Sleep(1000);
            }

            bIsRunning = false;
        }

        static void Main(string[] args)
        {
          // On a console Main runs the loop directly; otherwise the service manager calls OnStart.
          if (Environment.UserInteractive)
          {
              // Nothing sets bKeepRunning to false on this path, so the loop runs until the
              // process ends.
              MainExecution();
          }
          else
          {
              // CanShutdown makes the service manager call OnShutdown at system shutdown.
              ServiceBase.Run(new GenericServiceMain() { CanShutdown = true });
          }
        }
    }

    public class GenericServiceProcessing
        {
            private const int MAX_PARAMETERS = 100;

            /// <summary>
            /// These static settings are read on first use of the class; a missing key makes
            /// ToString throw, so the type cannot be initialised.
            /// </summary>
            private static string programName = ConfigurationManager.AppSettings["ProgramName"].ToString();
            /// <summary>
            /// Carriage returns, newlines and tabs are stripped so a value written over several
            /// lines still splits cleanly on '|' and '~'.
            /// </summary>
            private static string statementReply = ConfigurationManager.AppSettings["StatementReply"].ToString().Replace("\r", "").Replace("\n", "").Replace("\t", "");
            private static string voiceCommand = ConfigurationManager.AppSettings["VoiceCommand"].ToString().Replace("\r", "").Replace("\n", "").Replace("\t", "");

            public SpeechRecognitionEngine _recognizer;
            public SpeechSynthesizer _synthesizer;
            /// <summary>
            /// The active command grammar. It is null until the first wake word and replaced on
            /// each later one.
            /// </summary>
            private Grammar cgr;

            void _recognizer_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
            {
                try
                {
                    // Entries are "phrase~payload" separated by '|'. The loops stop at Length-1,
                    // so the segment after the last '|' is skipped: "A~x|B~y|" yields A and B.
                    string[] sStatementValue = statementReply.Split('|');
                    string[] sVoiceCommandValue = voiceCommand.Split('|');

                    // The wake word is compared without regard to case, the same way phrases are
                    // compared below.
                    if (e.Result.Text.ToUpper() == programName.ToUpper())
                    {
                        Choices selectCommand = new Choices();

                        for (int i = 0; i < sVoiceCommandValue.Length-1; i++)
                        {
                            selectCommand.Add(sVoiceCommandValue[i].ToUpper().Substring(0,sVoiceCommandValue[i].IndexOf("~")));
                        }

                        for (int i = 0; i < sStatementValue.Length-1; i++)
                        {
                            selectCommand.Add(sStatementValue[i].ToUpper().Substring(0,sStatementValue[i].IndexOf("~")));
                        }

                        // A command grammar still loaded from an earlier wake word is replaced.
                        if (null != cgr && cgr.Loaded)
                        {
                            _recognizer.UnloadGrammar(cgr);
                        }
                        cgr = new Grammar(new GrammarBuilder(selectCommand));
                        cgr.Name = "commandGrammar";
                        _recognizer.RequestRecognizerUpdate();
                        _recognizer.LoadGrammar(cgr);

                        _synthesizer.Speak("yes");
                        return;
                    }

                    // Both lists are scanned even after a match, so a phrase present in both runs
                    // its command and speaks its reply.
                    for (int i = 0; i < sVoiceCommandValue.Length-1; i++)
                    {
                        if (e.Result.Text.ToUpper() == sVoiceCommandValue[i].ToUpper().Substring(0, sVoiceCommandValue[i].IndexOf("~")))
                        {
                            // The payload after the first '~' is upper-cased before it becomes the
                            // command line.
                            string sCommandLine = sVoiceCommandValue[i].ToUpper().Substring(sVoiceCommandValue[i].IndexOf("~")+1);

                            ExecuteCommandLine(sCommandLine, "", "");

                            _recognizer.RequestRecognizerUpdate();
                            _recognizer.UnloadGrammar(cgr);
                            _synthesizer.Speak("ok ");
                        }
                    }

                    for (int i = 0; i < sStatementValue.Length-1; i++)
                    {

                        if (e.Result.Text.ToUpper() == sStatementValue[i].ToUpper().Substring(0,sStatementValue[i].IndexOf("~")))      
                        {            
                            // Replies are spoken in upper case; an empty payload (phrase~) unloads
                            // the grammar silently.
                            string sReplyMessage = sStatementValue[i].ToUpper().Substring(sStatementValue[i].IndexOf("~")+1);

                            if (null != sReplyMessage && sReplyMessage.Length > 0)
                            {
                                _synthesizer.Speak(sReplyMessage);
                            }

                            _recognizer.RequestRecognizerUpdate();
                            _recognizer.UnloadGrammar(cgr);
                        } 
                    }

                }
                catch (Exception ex)
                {
                    _synthesizer.Speak("I do not understand.");
                }
            }

            private void ExecuteCommandLine(string sCommandLine, string sArgs, string sWorkingDirectory)
            {
                // Drops the first three characters and the last one before taking the extension,
                // which is compared in upper case.
                string tmpCommandLine = sCommandLine.Substring(3, sCommandLine.Length - 4).ToUpper();
                string sExt = Path.GetExtension(tmpCommandLine);
                ProcessStartInfo processStartInfo = new ProcessStartInfo(sCommandLine);

                // Batch files run through the shell without redirection; anything else starts
                // directly with stdout and stderr redirected.
                if (sExt == ".CMD" || sExt == ".BAT")
                {
                    processStartInfo.UseShellExecute = true;
                    processStartInfo.RedirectStandardOutput = false;
                    processStartInfo.RedirectStandardError = false;
                }
                else
                {
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.RedirectStandardOutput = true;
                    processStartInfo.RedirectStandardError = true;
                }

                processStartInfo.CreateNoWindow = true;
                processStartInfo.WorkingDirectory = sWorkingDirectory;

                Process process = new Process();
                process.StartInfo = processStartInfo;
                process.Start();
                if (processStartInfo.RedirectStandardOutput)
                {
                    // No data handlers are attached, so the redirected lines are read and
                    // discarded.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                // This only releases the Process object; the started program keeps running.
                process.Dispose();
            }

            public void LoadGrammar()
            {
                try
                {
                    // The wake-word grammar is built from the upper-cased program name; the exit
                    // grammar sits alongside it under its own name.
                    Grammar programEntry = new Grammar(new GrammarBuilder(programName.ToUpper()));
                    Grammar exitCommand = new Grammar(new GrammarBuilder("exit"));

                    programEntry.Name = "signalGrammar";
                    _recognizer.RequestRecognizerUpdate();
                    _recognizer.LoadGrammar(programEntry);

                    exitCommand.Name = "exitGrammar";
                    _recognizer.RequestRecognizerUpdate();
                    _recognizer.LoadGrammar(exitCommand);

                    _recognizer.SpeechRecognized +=
                      new EventHandler<SpeechRecognizedEventArgs>(_recognizer_SpeechRecognized);
                    // Any failure up to here is passed on, so that it ends the process and is
                    // reported instead of leaving it idle in the wait loop.
                    _recognizer.SetInputToDefaultAudioDevice();
                    // Multiple mode keeps recognising until cancelled and raises SpeechRecognized
                    // for each phrase.
                    _recognizer.RecognizeAsync(RecognizeMode.Multiple);
                }
                catch (Exception ex)
                {
                    throw;
                }
            }

        }

}
