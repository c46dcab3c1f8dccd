// Stand-in for the Windows speech engine and microphone: the microphone is standard input, and
// each line read from it is one utterance, heard when it equals a phrase of a loaded grammar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Multiple
    }

    public class Choices
    {
        internal List<string> phrases = new List<string>();

        public void Add(string phrase)
        {
            phrases.Add(phrase);
        }
    }

    public class GrammarBuilder
    {
        internal List<string> phrases;

        public GrammarBuilder(string phrase)
        {
            phrases = new List<string> { phrase };
        }

        public GrammarBuilder(Choices alternateChoices)
        {
            phrases = new List<string>(alternateChoices.phrases);
        }
    }

    public class Grammar
    {
        internal List<string> phrases;

        public Grammar(GrammarBuilder builder)
        {
            phrases = builder.phrases;
        }

        public string Name { get; set; }

        public bool Loaded { get; internal set; }
    }

    /// <summary>
    /// The library's result also carries confidence, words and the matching grammar; this stub
    /// carries only the text.
    /// </summary>
    public class RecognitionResult
    {
        internal RecognitionResult(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result)
        {
            Result = result;
        }

        public RecognitionResult Result { get; private set; }
    }

    public class SpeechRecognitionEngine
    {
        private readonly List<Grammar> grammars = new List<Grammar>();
        private TextReader input;

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;

        public void LoadGrammar(Grammar grammar)
        {
            lock (grammars)
            {
                grammars.Add(grammar);
                grammar.Loaded = true;
            }
        }

        public void UnloadGrammar(Grammar grammar)
        {
            lock (grammars)
            {
                grammars.Remove(grammar);
                grammar.Loaded = false;
            }
        }

        public void RequestRecognizerUpdate()
        {
            // Grammars change at once here, so there is no update to wait for.
        }

        public void SetInputToDefaultAudioDevice()
        {
            input = Console.In;
        }

        /// <summary>
        /// The library throws InvalidOperationException when no grammar is loaded; this stub starts
        /// listening anyway.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            Thread listener = new Thread(Listen);
            listener.IsBackground = true;
            listener.Start();
        }

        private void Listen()
        {
            string line;
            // The listener stops when input runs out, whereas the library in Multiple mode keeps
            // recognizing until it is cancelled or stopped.
            while ((line = input.ReadLine()) != null)
            {
                string phrase = Recognize(line.Trim());
                EventHandler<SpeechRecognizedEventArgs> handler = SpeechRecognized;
                if (phrase != null && handler != null)
                {
                    handler(this, new SpeechRecognizedEventArgs(new RecognitionResult(phrase)));
                }
            }
        }

        private string Recognize(string utterance)
        {
            lock (grammars)
            {
                foreach (Grammar grammar in grammars)
                {
                    foreach (string phrase in grammar.phrases)
                    {
                        if (string.Equals(phrase, utterance, StringComparison.OrdinalIgnoreCase))
                        {
                            return phrase;
                        }
                    }
                }
            }
            return null;
        }
    }
}
