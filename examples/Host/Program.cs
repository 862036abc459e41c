// The start: loads the plug-in into a game world and runs it at about 20 frames a second, while
// the lines typed on standard input run in order; the end of input acts as quit.
using System.Collections.Concurrent;
using UnityEngine;

var world = World.Start(args);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string typed; (typed = Console.ReadLine()) != null;)
        lines.Add(typed);
    lines.Add("quit");
}) { IsBackground = true }.Start();

float resumeAt = 0f;
for (string line = null; line?.Trim() != "quit";)
{
    Engine.Frame();
    if (Time.realtimeSinceStartup >= resumeAt && lines.TryTake(out line))
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.FirstOrDefault() == "wait")
            resumeAt = Time.realtimeSinceStartup + World.Number(words[1]);
        else if (words.FirstOrDefault() != "quit")
        {
            try { world.Run(line); }
            catch (Exception error) { Console.WriteLine("Could not run '" + line + "': " + error.Message); }
        }
    }
    Thread.Sleep(50);
}
world.Stop();
