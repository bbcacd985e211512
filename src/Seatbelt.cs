/*
 * Adds a toggleable seatbelt for the player in a game script. While buckled, the player cannot fly
 * through the windscreen and the vehicle-exit control is disabled. A keyboard key or controller
 * button calls ToggleSeatbelt; both are read from an INI file, which is created with defaults if
 * absent. ToggleSeatbelt flips IsBuckled, starts a timed lockout and plays a WAV through NAudio.
 * OnTick runs each frame: it resets state when the player is on foot, ends the lockout once game
 * time passes ActionFinishedTime, applies the buckled effects and plays a limited run of chimes
 * while an unbuckled car moves.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using NAudio.Wave;
using Control = GTA.Control;

public class Seatbelt : Script
{
    /// <summary>
    /// reader, streaming and output form the chain for the sound currently playing. They stay alive
    /// while it plays and are disposed by StopAndDisposeOutput before the next sound starts.
    /// </summary>
    private WaveStream reader;
    private WaveChannel32 streaming;
    private ScriptSettings config;
    private bool IsBuckled = false;
    private Keys ToggleKey = Keys.B;
    private int ControllerButtonID = 20;

    private Vehicle LastVehicle = null;

    string PathOn = @"scripts\Seatbelt\SeatbeltOn.wav";
    string PathOff = @"scripts\Seatbelt\SeatbeltOff.wav";
    string PathChime = @"scripts\Seatbelt\SeatbeltChime.wav";
    private DirectSoundOut output = null;

    private float volumeSound = 1.0f;

    // Chime variables
    private int NextChimeTime = 0;
    private bool EnableChime = true;
    /// <summary>
    /// Chimes played since the last unbuckle or vehicle exit, capped by ChimeMaxBeeps.
    /// </summary>
    private int ChimeCount = 0;
    private int ChimeMaxBeeps = 10;

    /// <summary>
    /// ActionFinishedTime and ChimeAllowedTime are game-time stamps in milliseconds, compared
    /// against Game.GameTime.
    /// </summary>
    private int ActionFinishedTime = 0;
    private int ChimeAllowedTime = 0;
    private int UnbuckleDelay = 1000;
    private int BuckleDelay = 1000;
    /// <summary>
    /// True during the lockout after a toggle. Further toggles are ignored and exiting is blocked
    /// until OnTick clears it.
    /// </summary>
    private bool IsChangingSeatbelt = false;

    private string iniPath = @"scripts\Seatbelt.ini";

    public Seatbelt()
    {
        LoadSettings();
        Tick += OnTick;
        KeyUp += OnKeyUp;
    }

    private void LoadSettings()
    {
        // The file is written only when missing, so user edits survive. A missing key falls back
        // to the default passed to GetValue below.
        if (!File.Exists(iniPath))
        {
            string[] lines = new string[]
            {
                "[Settings]",
                "; The key you press to put your seatbelt On/Off",
                "KeyboardKey=B",
                "; The button you press to put your Seatbelt On/Off",
                "ControllerButton=20",
                "; Enable the chime when driving with your Seatbelt Off?",
                "EnableChime=true",
                "; How many times the Chime can repeat",
                "Chimes=10",
                "; Volume for Seatbelt and Chime sounds, 0.0-2.0",
                "Volume=1.0",
                "; Delay in ms before you can put on your Seatbelt when getting in the vehicle",
                "BuckleDelay= 1000",
                "; Delay in ms before you can exit the vehicle after taking your Seatbelt Off",
                "UnbuckleDelay=1000"
            };
            File.WriteAllLines(iniPath, lines);
        }
        config = ScriptSettings.Load(iniPath);
        ControllerButtonID = config.GetValue("Settings", "ControllerButton", 20);
        ToggleKey = config.GetValue("Settings", "KeyboardKey", Keys.B);
        ChimeMaxBeeps = config.GetValue("Settings", "Chimes", 10);
        EnableChime = config.GetValue("Settings", "EnableChime", true);
        volumeSound = config.GetValue("Settings", "Volume", 1.0f);
        BuckleDelay = config.GetValue("Settings", "BuckleDelay", 1000);
        UnbuckleDelay = config.GetValue("Settings", "UnbuckleDelay", 1000);
    }

    private void OnTick(object sender, EventArgs e)
    {
        Ped player = Game.Player.Character;

        // Leaving the vehicle clears all belt and chime state, so the next entry
        // starts unbuckled with a full chime budget.
        if (!player.IsInVehicle() )
        {
            ResetSeatbeltState();
        }

        if (IsChangingSeatbelt)
        {
            // Exit stays blocked through the lockout, so with UnbuckleDelay=1000 the player waits
            // about a second after unbuckling before leaving.
            Game.DisableControlThisFrame(Control.VehicleExit);
            if (Game.GameTime > ActionFinishedTime)
                IsChangingSeatbelt = false;
        }

        if (IsBuckled)
        {
            player.CanFlyThroughWindscreen = false;
            // Blocked every frame while buckled, so the player must unbuckle before exiting.
            Game.DisableControlThisFrame(Control.VehicleExit);
        }
        else
        {
            player.CanFlyThroughWindscreen = true;
        }

        // Chime: only when not buckled, while moving in a car
        if (EnableChime && !IsBuckled && !IsChangingSeatbelt && player.IsInVehicle() && Game.GameTime > ChimeAllowedTime)
        {
            Vehicle veh = player.CurrentVehicle;
            if (veh != null && veh.Model.IsCar && veh.Speed > 5.0f)
            {
                if (Game.GameTime > NextChimeTime && ChimeCount < ChimeMaxBeeps)
                {
                    PlaySound(PathChime);
                    // Chimes come at least 3000 ms apart. With Chimes=10, at most ten play per
                    // unbuckle, spanning roughly 30 seconds.
                    NextChimeTime = Game.GameTime + 3000;
                    ChimeCount++;
                }
            }
        }

        // Controller input for toggling seatbelt
        if (Game.LastInputMethod == InputMethod.GamePad)
        {
            // The native call takes 0 and ControllerButtonID, and its true result triggers a
            // toggle. Repeats within the lockout are ignored by ToggleSeatbelt.
            if (player.IsInVehicle() && Function.Call<bool>((Hash)0x580417101DDB492F, 0, ControllerButtonID))
            {
                // Same vehicle filter as OnKeyUp: boats, planes, helicopters, bikes, subs and
                // trains cannot use the belt.
                if (!player.IsInBoat && !player.IsInPlane && !player.IsInHeli && !player.IsOnBike &&
                    !player.IsInSub && !player.IsInTrain)
                {
                    ToggleSeatbelt();
                }
            }
        }
    }

    private void ToggleSeatbelt()
    {
        Ped player = Game.Player.Character;
        Vehicle veh = player.CurrentVehicle;

        // Both branches require no active lockout, so a press during BuckleDelay or UnbuckleDelay
        // does nothing.
        if (!IsBuckled && !IsChangingSeatbelt)
        {
            IsBuckled = true;
            IsChangingSeatbelt = true;
            ActionFinishedTime = Game.GameTime + BuckleDelay;
            LastVehicle = veh;
            PlaySound(PathOn);
        }
        else if (IsBuckled && !IsChangingSeatbelt)
        {
            IsBuckled = false;
            IsChangingSeatbelt = true;
            ChimeCount = 0;
            // Example: at GameTime 50000 with UnbuckleDelay 1000, exit unlocks after 51000 and
            // chimes may start after 53000.
            ChimeAllowedTime = Game.GameTime + UnbuckleDelay + 2000;
            ActionFinishedTime = Game.GameTime + UnbuckleDelay;
            PlaySound(PathOff);
        }
    }

    /// <summary>
    /// Runs on every tick while the player is on foot, so it must stay cheap and repeatable.
    /// </summary>
    private void ResetSeatbeltState()
    {
        IsBuckled = false;
        IsChangingSeatbelt = false;
        Game.Player.Character.CanFlyThroughWindscreen = true;
        LastVehicle = null;
        ChimeCount = 0;
        ChimeAllowedTime = 0;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Listening on KeyUp means holding the key toggles only once.
        if (e.KeyCode == ToggleKey && Game.Player.Character.IsInVehicle())
        {
            if (!Game.Player.Character.IsInBoat && !Game.Player.Character.IsInPlane && !Game.Player.Character.IsInHeli &&
                !Game.Player.Character.IsOnBike && !Game.Player.Character.IsInSub && !Game.Player.Character.IsInTrain)
            {
                ToggleSeatbelt();
            }
        }
    }

    private void PlaySound(string path)
    {
        // Any exception while loading or playing skips the sound and leaves the seatbelt state
        // unchanged.
        try
        {
            // Disposing the previous output first ensures only one sound plays at a time. A new
            // chime cuts off a buckle sound still playing.
            StopAndDisposeOutput();
            if (File.Exists(path))
            {
                reader = new WaveFileReader(path);
                streaming = new WaveChannel32(reader);
                output = new DirectSoundOut();
                output.Init(streaming);
                // Multiplies sample amplitude; the INI suggests 0.0 to 2.0.
                streaming.Volume = volumeSound;
                output.Play();
            }
        }
        catch { }
    }

    private void StopAndDisposeOutput()
    {
        if (output != null)
        {
            // Playback is stopped before the streams it reads from are disposed.
            output.Stop();
            output.Dispose();
            output = null;
        }
        if (reader != null)
        {
            reader.Dispose();
            reader = null;
        }
        if (streaming != null)
        {
            streaming.Dispose();
            streaming = null;
        }
    }
}
