// Stand-in for the game and its .NET script hook, which can't run here: only the members that
// src/Seatbelt.cs calls, over a world that a host (the example or a test) sets by hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace GTA
{
    public class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyUp;

        // The host's part: one frame of the given game time, then the controls just pressed are spent.
        public void RunFrame(int milliseconds)
        {
            Game.GameTime += milliseconds;
            Game.DisabledControls.Clear();
            Tick?.Invoke(this, EventArgs.Empty);
            Game.ControlsJustPressed.Clear();
        }

        public void ReleaseKey(Keys key) => KeyUp?.Invoke(this, new KeyEventArgs(key));
    }

    public class ScriptSettings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith(";") && equals > 0)
                    settings.values[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultValue)
        {
            if (!values.TryGetValue(section + "]" + name, out string text))
                return defaultValue;
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return defaultValue; }
        }
    }

    public enum InputMethod { MouseAndKeyboard, GamePad }

    public enum Control { VehicleExit = 75 }

    public static class Game
    {
        public static Player Player { get; } = new Player();
        /// <summary>
        /// The host can set this here to advance time, whereas in the library GameTime only reads
        /// the game's clock.
        /// </summary>
        public static int GameTime { get; set; }
        public static InputMethod LastInputMethod { get; set; }
        public static HashSet<int> ControlsJustPressed { get; } = new HashSet<int>();
        public static HashSet<Control> DisabledControls { get; } = new HashSet<Control>();

        public static void DisableControlThisFrame(Control control) => DisabledControls.Add(control);
    }

    public class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public enum VehicleKind { Car, Bike, Boat, Plane, Heli, Sub, Train }

    public class Ped
    {
        public Vehicle CurrentVehicle { get; set; }
        public bool CanFlyThroughWindscreen { get; set; } = true;
        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInBoat => In(VehicleKind.Boat);
        public bool IsInPlane => In(VehicleKind.Plane);
        public bool IsInHeli => In(VehicleKind.Heli);
        public bool IsOnBike => In(VehicleKind.Bike);
        public bool IsInSub => In(VehicleKind.Sub);
        public bool IsInTrain => In(VehicleKind.Train);
        private bool In(VehicleKind kind) => CurrentVehicle?.Model.Kind == kind;
    }

    public class Vehicle
    {
        public Vehicle(VehicleKind kind) => Model = new Model { Kind = kind };
        public Model Model { get; }
        public float Speed { get; set; }
    }

    public class Model
    {
        public VehicleKind Kind { get; set; }
        public bool IsCar => Kind == VehicleKind.Car;
    }
}

namespace GTA.Native
{
    public enum Hash : ulong { }

    public static class Function
    {
        // Carries out the one native the script calls: is-control-just-pressed(pad, control).
        public static T Call<T>(Hash hash, params object[] arguments)
        {
            // Any other hash throws here and the pad argument is ignored, whereas the library
            // passes every native to the game.
            if ((ulong)hash != 0x580417101DDB492F)
                throw new NotSupportedException("Native " + hash + " is not in the stand-in.");
            return (T)(object)Game.ControlsJustPressed.Contains(Convert.ToInt32(arguments[1]));
        }
    }
}
