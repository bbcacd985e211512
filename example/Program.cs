// Plays the game's part: creates the Seatbelt script in the current folder (the game folder), reads
// the player's input from standard input, one command a line, and runs frames of 100 ms of game time.
using System;
using System.Globalization;
using System.Windows.Forms;
using GTA;

static class Program
{
    static void Main()
    {
        var script = new Seatbelt();
        Ped player = Game.Player.Character;
        bool ExitDisabled() => Game.DisabledControls.Contains(GTA.Control.VehicleExit);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Appending a space makes words[1] exist for every line. A missing argument is then
            // the empty string, whose parse throws, so "speed" alone prints the command list just
            // as an unknown command does.
            string[] words = (line.Trim() + " ").Split(' ');
            // end starts at the current game time. With "wait 250" at 500 ms it becomes 750, and
            // the loop below runs frames to 600, 700 and 800; without a wait exactly one frame
            // runs.
            int end = Game.GameTime;
            try
            {
                switch (words[0])
                {
                    case "enter": player.CurrentVehicle = new Vehicle((VehicleKind)Enum.Parse(typeof(VehicleKind), words[1], true)); break;
                    case "speed": player.CurrentVehicle.Speed = float.Parse(words[1], CultureInfo.InvariantCulture); break;
                    case "key": Game.LastInputMethod = InputMethod.MouseAndKeyboard; script.ReleaseKey((Keys)Enum.Parse(typeof(Keys), words[1], true)); break;
                    case "pad": Game.LastInputMethod = InputMethod.GamePad; Game.ControlsJustPressed.Add(int.Parse(words[1])); break;
                    case "wait": end += int.Parse(words[1]); break;
                    case "exit":
                        // This sees what the previous frame's Tick disabled, because each frame
                        // clears the disabled controls before the script runs again.
                        if (ExitDisabled()) Console.WriteLine("The exit is blocked.");
                        else player.CurrentVehicle = null;
                        break;
                    default: throw new FormatException();
                }
            }
            catch (Exception)
            {
                // Any failure lands here, including setting a speed while on foot, and the frame
                // below still runs afterwards.
                Console.WriteLine("Commands: enter car|bike|boat|plane|heli|sub|train, speed N, key NAME, pad N, wait MS, exit");
            }
            do script.RunFrame(100); while (Game.GameTime < end);
            Vehicle vehicle = player.CurrentVehicle;
            Console.WriteLine($"{Game.GameTime} ms: {(vehicle == null ? "on foot" : $"{vehicle.Model.Kind} at speed {vehicle.Speed}")}, " +
                $"exit {(ExitDisabled() ? "disabled" : "allowed")}, {(player.CanFlyThroughWindscreen ? "can" : "cannot")} fly through the windscreen");
        }
    }
}
