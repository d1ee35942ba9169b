using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

/// <summary>
/// The start: does Unity's part. Runs the frames about 30 times a second and reads typed lines as
/// the players' taps; `wait` holds the lines after it, and the end of the input quits.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Session session = new Session(null);
        Console.WriteLine($"Data folder: {Firebase.LocalData.folder}");
        Console.Write(session.Do("help"));
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        DateTime resume = DateTime.MinValue;
        while (!FrameLoop.quitting)
        {
            while (!FrameLoop.quitting && DateTime.Now >= resume && lines.TryTake(out string line))
            {
                if (line.StartsWith("wait ") && double.TryParse(line.Substring(5), out double seconds))
                {
                    resume = DateTime.Now.AddSeconds(seconds);
                }
                else
                {
                    Console.Write(session.Do(line));
                }
            }
            session.Frame();
            Thread.Sleep(33);
        }
    }
}
