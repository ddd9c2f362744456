/*
 * Stand-in for the Dorlemex game client, a host program that is not rebuilt here. Placed in a
 * release folder as Dorlemex.exe, it writes the arguments it was started with into
 * dorlemex-started.txt in its working folder and exits.
 */
using System.IO;

static class StandInGame {
    static void Main(string[] args) { File.WriteAllText("dorlemex-started.txt", string.Join(" ", args)); }
}
