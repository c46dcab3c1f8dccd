// Stand-in for the Windows speech engine: what is spoken is written to standard output.
using System;

namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer
    {
        public void Speak(string textToSpeak)
        {
            Console.Out.WriteLine(textToSpeak);
        }
    }
}
