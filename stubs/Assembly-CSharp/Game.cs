/*
 * Stand-in of the game's session: a Game that creates one instance of every GameComponent subclass
 * loaded, the current game, its tick counter, the dev-mode preference and a console log. Not the
 * game.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    public abstract class GameComponent
    {
    }

    public class Game
    {
        private readonly List<GameComponent> components = new List<GameComponent>();

        public TickManager tickManager = new TickManager();

        public Game()
        {
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(ModHost.SafeTypes))
            {
                if (!type.IsAbstract && typeof(GameComponent).IsAssignableFrom(type) && type.GetConstructor(new[] { typeof(Game) }) != null)
                {
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>
        /// Only moves the counter; the game's tick manager runs each tick's updates for things and
        /// components as it advances.
        /// </summary>
        public void DoTicks(int count) => TicksGame += count;
    }

    public static class Prefs
    {
        public static bool DevMode { get; set; }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);

        public static void Warning(string text) => Console.WriteLine("Warning: " + text);

        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }
}
