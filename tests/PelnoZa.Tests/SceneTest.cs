using System;
using System.IO;
using System.Linq;
using PelnoZa.Gameplay.Resources;
using PelnoZa.Host;
using PelnoZa.World.Resources;
using UnityEngine;
using Xunit;

// The engine stand-in is one world per process, so scene tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoZa.Tests
{
    /// <summary>Boots the game through the console host with a save folder of its own, and plays typed commands as a player would.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly ConsoleHost Host;
        protected readonly StringWriter Output = new();
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "pelnoza-tests", Guid.NewGuid().ToString("N"));

        protected SceneTest(string scene = null)
        {
            Environment.SetEnvironmentVariable("PELNOZA_DATA_PATH", DataPath);
            Host = new ConsoleHost(Output);
            Host.Boot(scene);
            Host.Frame();
        }

        /// <summary>Runs the commands, one a line, and returns the screen.</summary>
        protected string Play(string script)
        {
            foreach (var line in script.Split('\n')) Assert.True(Host.Execute(line.Trim()));
            Assert.Empty(UnityEngine.Debug.Errors);
            Assert.DoesNotContain("error", Output.ToString());
            return Host.Screen();
        }

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
        protected static PlayerResourceInteraction Player => Find<PlayerResourceInteraction>();
        protected static WorldResourcePile[] GroundPiles =>
            UnityEngine.Object.FindObjectsByType<WorldResourcePile>(FindObjectsSortMode.None).Where(pile => !pile.IsCarried).ToArray();

        /// <summary>From the spawn: to the first tree, harvest it and pick up the raw wood.</summary>
        protected const string HarvestAndCarry = "hold a 1.3\nhold e 1.8\npress e";
        /// <summary>From there: to the sawmill, put the wood in, saw it, bring the planks out and pick them up.</summary>
        protected const string SawPlanks = "hold d 3.6\npress e\npress e\nwait 4.2\npress e\npress e";

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
