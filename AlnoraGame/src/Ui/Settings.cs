using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// 사용자 설정입니다. 보기 동작 줄이기, 음악/효과음 볼륨, 전체 화면, 스윙 표시 값을
/// user://settings.cfg에 저장하고 불러옵니다.
/// </summary>
public static class Settings
{
    private const string FilePath = "user://settings.cfg";

    /// <summary>설정 파일에 저장되는 보기 동작 줄이기 값입니다.</summary>
    private static bool _reducedMotion;

    /// <summary>있으면 <see cref="ReducedMotion"/>이 이 값을 돌려줍니다. 설정 파일에는 저장되지 않습니다.</summary>
    private static bool? _motionOverride;

    /// <summary>보기 동작 줄이기 여부입니다. 값을 설정하면 덮어쓰기 값이 해제됩니다.</summary>
    public static bool ReducedMotion
    {
        get => _motionOverride ?? _reducedMotion;
        set
        {
            _motionOverride = null;
            _reducedMotion = value;
        }
    }

    /// <summary>저장된 값과 상관없이 <see cref="ReducedMotion"/>을 주어진 값으로 덮어씁니다.</summary>
    public static void OverrideReducedMotion(bool on)
    {
        _motionOverride = on;
    }

    /// <summary>user://settings.cfg을 읽어 불러옵니다. 파일을 읽지 못하면 현재 값을 그대로 둡니다.</summary>
    public static void Load()
    {
        var config = new ConfigFile();
        if (config.Load(FilePath) != Error.Ok)
        {
            return;
        }

        // Reads into the backing field so loading leaves any override in place.
        _reducedMotion = (bool)config.GetValue("general", "reduced_motion", _reducedMotion);
        // Each missing key keeps the current value as its default, so a partial file changes only
        // the keys it holds.
        MusicVolume = (int)config.GetValue("audio", "music", MusicVolume);
        SfxVolume = (int)config.GetValue("audio", "sfx", SfxVolume);
        Fullscreen = (bool)config.GetValue("display", "fullscreen", Fullscreen);
        SwingReadout = (bool)config.GetValue("duel", "swing_readout", SwingReadout);
    }

    /// <summary>현재 값을 설정 파일에 씁니다.</summary>
    public static void Save()
    {
        var config = new ConfigFile();
        // The backing field is saved, not ReducedMotion, so an override is never persisted.
        config.SetValue("general", "reduced_motion", _reducedMotion);
        config.SetValue("audio", "music", MusicVolume);
        config.SetValue("audio", "sfx", SfxVolume);
        config.SetValue("display", "fullscreen", Fullscreen);
        config.SetValue("duel", "swing_readout", SwingReadout);
        // The result of Save is ignored; a failed write goes unreported.
        config.Save(FilePath);
    }

    /// <summary>음악 볼륨 값입니다.</summary>
    public static int MusicVolume { get; set; } = 7;
    /// <summary>효과음 볼륨 값입니다.</summary>
    public static int SfxVolume { get; set; } = 7;
    /// <summary>전체 화면 여부입니다.</summary>
    public static bool Fullscreen { get; set; } = true;
    /// <summary>대결 중 스윙 표시 여부입니다.</summary>
    public static bool SwingReadout { get; set; } = true;
}
