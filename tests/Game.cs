using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SvenMod.Tests
{
    /// <summary>
    /// The plug-in started once in this process, as the example starts it. Each test begins from a
    /// scene without the objects earlier tests made. Starts with other options run the example itself.
    /// </summary>
    internal static class Game
    {
        private static Host host;
        private static HashSet<GameObject> startup;

        /// <summary>Runs example commands and returns what they printed.</summary>
        public static string Run(params string[] lines)
        {
            var writer = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(writer);
            try
            {
                if (host == null)
                {
                    host = new Host();
                    startup = Engine.SceneObjects.ToHashSet();
                }
                foreach (string line in lines) host.Execute(line);
            }
            finally { Console.SetOut(console); }
            return writer.ToString();
        }

        /// <summary>Removes what earlier tests made and fixes the random sequence.</summary>
        public static void Reset()
        {
            Run();
            foreach (GameObject gameObject in Engine.SceneObjects)
                if (gameObject && !gameObject.transform.parent && !startup.Contains(gameObject)) UnityEngine.Object.DestroyImmediate(gameObject);
            RoR2.Language.SetCurrentLanguage("en");
            UnityEngine.Random.InitState(7);
        }

        /// <summary>Runs the example program on a script; folder, when given, holds its binaries.</summary>
        public static string Example(string options, string script, string folder = null, params (string, string)[] environment)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, script);
            var start = new ProcessStartInfo("dotnet", $"Example.dll {options} \"{file}\"")
            {
                WorkingDirectory = folder ?? AppContext.BaseDirectory, RedirectStandardOutput = true, UseShellExecute = false
            };
            foreach (var (name, value) in environment) start.Environment[name] = value;
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            File.Delete(file);
            return output;
        }
    }
}
