/*
 * Plays a wave file synchronously a set number of times: the first argument is the file, the
 * optional second the repeat count, which defaults to 1.
 */
using System;
using System.IO;
using System.Media;

namespace PlaySound
{
    static class Program
    {
        /// <summary>
        /// PlaySound.exe "file.wav" repeat: plays the file repeat times.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("PlaySound \"file.wav\" [repeat]");
                return;
            }

            int repeat = 1;
            if (args.Length > 1)
            {
                // Convert.ToInt32 throws on a non-numeric count, so a bad second argument ends the
                // program before any sound plays.
                repeat = Convert.ToInt32(args[1]);
            }

            using (SoundPlayer player = new SoundPlayer(Path.GetFullPath(args[0])))
            {
                // A count of zero or less plays nothing.
                for (int i = 0; i < repeat; i++)
                {
                    player.PlaySync();
                }
            }
        }
    }
}
