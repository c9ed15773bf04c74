// Console host standing in for the engine's player, written for this project, not the engine's
// code. Usage: PelnoZa.Host [-scene NAME] [-persistentDataPath DIR] [-pelnoza-touch-preview] < script
// Boots the first scene, runs one frame, prints the screen, then runs one command a line from
// standard input (type help for the list) until quit or the end of input.
namespace PelnoZa.Host
{
    public static class Program
    {
        public static int Main()
        {
            var host = new ConsoleHost(System.Console.Out);
            host.Boot();
            host.Frame();
            System.Console.Write(host.Screen());
            host.Run(System.Console.In);
            return UnityEngine.Debug.Errors.Count == 0 ? 0 : 1;
        }
    }
}
