/*
 * STAND-IN for the game client: prints the arguments it was started with.
 */
using System;

namespace PelreTix.Stubs
{
    static class Jogo
    {
        static void Main(string[] args)
        {
            Console.WriteLine("jogo: " + string.Join(" | ", args));
        }
    }
}
