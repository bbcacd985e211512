using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the host against the stand-in's world, in a temporary game folder.
public class SeatbeltTests : IDisposable
{
    const string Ini = @"scripts\Seatbelt.ini";
    readonly string home = Environment.CurrentDirectory, folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Ped player = Game.Player.Character;
    Seatbelt script;

    public SeatbeltTests()
    {
        // Ini and the sound paths are relative, so switching the current directory gives each test
        // its own game folder.
        Environment.CurrentDirectory = Directory.CreateDirectory(folder).FullName;
        // The lengths of 100, 200 and 300 bytes let Sound tell the On, Off and Chime files apart.
        Wav("On", 100); Wav("Off", 200); Wav("Chime", 300);
        Game.LastInputMethod = InputMethod.MouseAndKeyboard;
        player.CurrentVehicle = null;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = home;
        Directory.Delete(folder, true);
    }

    static void Wav(string name, int bytes)
    {
        using (var writer = new WaveFileWriter(@"scripts\Seatbelt\Seatbelt" + name + ".wav", new WaveFormat(8000, 16, 1)))
            writer.Write(new byte[bytes], 0, bytes);
    }

    void Start(params string[] settings)
    {
        // With no arguments no file is written, so the script finds whatever file an earlier Start
        // left, or none.
        if (settings.Length > 0) File.WriteAllLines(Ini, new[] { "[Settings]" }.Concat(settings));
        script = new Seatbelt();
    }

    void Enter(VehicleKind kind, float speed = 0) => player.CurrentVehicle = new Vehicle(kind) { Speed = speed };

    // Runs frames of 100 ms and counts the sounds that the frames started.
    int Run(int milliseconds)
    {
        int sounds = 0;
        // Time goes in whole frames, so Run(150) runs two frames, or 200 ms.
        for (int time = 0; time < milliseconds; time += 100)
        {
            object before = Field("reader");
            script.RunFrame(100);
            // A sound counts when a frame leaves a different object in reader, so a frame that
            // starts two sounds counts once.
            if (Field("reader") != before) sounds++;
        }
        return sounds;
    }

    void Key(Keys key = Keys.B) { script.ReleaseKey(key); Run(100); }

    void Pad(int button = 20) { Game.LastInputMethod = InputMethod.GamePad; Game.ControlsJustPressed.Add(button); Run(200); }

    object Field(string name) => typeof(Seatbelt).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);
    /// <summary>
    /// This is null whenever the reader field is null.
    /// </summary>
    long? Sound => ((WaveStream)Field("reader"))?.Length;
    bool Buckled => !player.CanFlyThroughWindscreen;
    bool ExitBlocked => Game.DisabledControls.Contains(GTA.Control.VehicleExit);

    [Fact]
    public void SettingsAreWrittenWhenMissingAndEditsTakeEffectAtNextStart()
    {
        Start();
        Assert.Contains("KeyboardKey=B", File.ReadAllLines(Ini));
        // Spaces around names and values are trimmed and the semicolon line is skipped, so the key
        // is N and the button is 21.
        Start(" KeyboardKey = N", "; ControllerButton=20", "ControllerButton=21", "Chimes=1");
        Enter(VehicleKind.Car, 10);
        Assert.Equal(1, Run(10000));
        Key(); Pad(20);
        Assert.False(Buckled);
        Key(Keys.N);
        Assert.True(Buckled);
        Run(1000); Pad(21);
        Assert.False(Buckled);
    }

    [Fact]
    public void KeyTogglesTheBeltInACarOnly()
    {
        Start();
        Key();
        foreach (var kind in new[] { VehicleKind.Bike, VehicleKind.Boat, VehicleKind.Plane, VehicleKind.Heli, VehicleKind.Sub, VehicleKind.Train })
        {
            Enter(kind); Key();
        }
        Enter(VehicleKind.Car); Key(Keys.A);
        Assert.Null(Sound);
        Assert.False(Buckled || ExitBlocked);
        Key();
        Assert.True(Buckled);
    }

    [Fact]
    public void ButtonTogglesOnlyWhileTheGamepadIsTheLastInputAndNotOnABike()
    {
        Start();
        Enter(VehicleKind.Bike); Pad();
        Enter(VehicleKind.Car);
        Game.LastInputMethod = InputMethod.MouseAndKeyboard; Game.ControlsJustPressed.Add(20); Run(100);
        Assert.Null(Sound);
        Pad();
        Assert.True(Buckled);
    }

    [Fact]
    public void BuckledPlayerStaysInTheSeatUntilUnbuckled()
    {
        Start();
        Enter(VehicleKind.Car); Key(); Run(5000);
        Assert.True(Buckled && ExitBlocked);
        Key(); Run(1200);
        Assert.False(Buckled || ExitBlocked);
    }

    [Fact]
    public void DelaysBlockTheExitAndIgnoreToggles()
    {
        Start("BuckleDelay=2000", "UnbuckleDelay=1000");
        Enter(VehicleKind.Car); Key(); Run(1800); Key();
        Assert.True(Buckled);
        Run(200); Key(); Key();
        Assert.False(Buckled);
        // Counting both Key frames, 900 ms of the 1000 ms unbuckle delay have passed here, and
        // 1200 ms after the next Run.
        Run(700);
        Assert.True(ExitBlocked);
        Run(300);
        Assert.False(ExitBlocked);
    }

    [Fact]
    public void LeavingClearsBeltAndChime()
    {
        Start("Chimes=1");
        Enter(VehicleKind.Car, 10); Key(); Run(1100); Key(); Run(1000); Key();
        player.CurrentVehicle = null; Run(100);
        Assert.False(Buckled || ExitBlocked);
        // Leaving resets the chime count, so each new entry at speed 10 chimes within its first
        // frame even with Chimes=1.
        Enter(VehicleKind.Car, 10);
        Assert.Equal(1, Run(100));
        player.CurrentVehicle = null; Run(3000);
        Enter(VehicleKind.Car, 10);
        Assert.Equal(1, Run(100));
        Key();
        Assert.True(Buckled);
    }

    [Fact]
    public void ChimeBeepsAtMostEveryThreeSecondsAndChimesTimesWhenFasterThanFive()
    {
        Start();
        Enter(VehicleKind.Car, 5);
        Assert.Equal(0, Run(1000));
        player.CurrentVehicle.Speed = 6;
        Assert.Equal(1, Run(3000));
        // Together, 1 and 9 make ten chimes in 43 s, fewer than one every three seconds would
        // give, so the chime stops after a set number.
        Assert.Equal(9, Run(40000));
        Key(); Run(1100); Key();
        Assert.Equal(0, Run(2800));
        // After unbuckling, the chime waits about three seconds again: none within 2800 ms, one by
        // 3100 ms.
        Assert.Equal(1, Run(300));
        Start("EnableChime=false");
        Assert.Equal(0, Run(5000));
    }

    [Fact]
    public void SoundsPlayTheirFilesAtTheVolumeAndAMissingFilePlaysNothing()
    {
        Start("Volume=1.5");
        Enter(VehicleKind.Car, 10); Key();
        Assert.Equal(100, Sound);
        Assert.Equal(1.5f, ((WaveChannel32)Field("streaming")).Volume);
        Run(1000); Key();
        Assert.Equal(200, Sound);
        Run(3100);
        Assert.Equal(300, Sound);
        File.Delete(@"scripts\Seatbelt\SeatbeltOn.wav");
        Key();
        Assert.Null(Sound);
        Assert.True(Buckled);
    }
}
