// Stand-in for the game's audio and visual effects (global namespace): the audio manager and its
// sounds, VFX systems, emitters that follow a weapon, and the game's PlayVFX effect. Nothing is
// heard or drawn: each play and stop is a console line with the time.
using System;
using System.Globalization;
using UnityEngine;

public static class Global
{
    public static GlobalAudioManager AudioManager = new GlobalAudioManager();
}

public class SplitableSoundSource
{
}

public class GlobalAudioManager
{
    public enum Sounds
    {
        NONE,
        SFX_Swing,
        SFX_Miss,
        SFX_Chime,
        SFX_Hum,
    }

    /// <summary>Fixed seed, so a run picks the same pitches every time.</summary>
    internal static readonly Random Random = new Random(7);

    /// <summary>
    /// The volume and spatial blend arguments are ignored in this stub, so only the pitch and
    /// fade-in reach the console line, whereas the game's audio manager applies them to the sound
    /// it plays.
    /// </summary>
    public SplitableSoundSource PlaySoundAtPosition(Sounds _sound, Transform _pos, float _fadeInTime = 0f, float _volume = 1f,
        float _spatialBlend = 1f, float _minPitch = 1f, float _maxPitch = 1f) =>
        Play(_sound, "at " + _pos.position, _fadeInTime, _minPitch, _maxPitch);

    public SplitableSoundSource PlaySoundAndFollow(Sounds _sound, Transform _follow, float _fadeInTime = 0f, float _volume = 1f,
        float _spatialBlend = 1f, float _minPitch = 1f, float _maxPitch = 1f) =>
        Play(_sound, "following " + Effect.PathOf(_follow), _fadeInTime, _minPitch, _maxPitch);

    public void StopSound(Sounds _sound, SplitableSoundSource _source, float _fadeOutTime = 0f, bool _instant = false)
    {
        Console.WriteLine(Effect.Now + " sound " + _sound + " stops (fade " + _fadeOutTime.ToString(CultureInfo.InvariantCulture) + "s)");
    }

    private static SplitableSoundSource Play(Sounds sound, string where, float fadeIn, float minPitch, float maxPitch)
    {
        var pitch = minPitch + (float)Random.NextDouble() * (maxPitch - minPitch);
        Console.WriteLine(Effect.Now + " sound " + sound + " plays " + where + ", pitch " + pitch.ToString("F2", CultureInfo.InvariantCulture)
            + (fadeIn > 0f ? ", fade in " + fadeIn.ToString(CultureInfo.InvariantCulture) + "s" : ""));
        return new SplitableSoundSource();
    }
}

public static class CharacterSoundManager
{
    /// <summary>One of the given sounds.</summary>
    public static GlobalAudioManager.Sounds FindSound(GlobalAudioManager.Sounds[] _sounds) =>
        _sounds == null || _sounds.Length == 0 ? GlobalAudioManager.Sounds.NONE : _sounds[GlobalAudioManager.Random.Next(_sounds.Length)];
}

public class VFXSystem : MonoBehaviour
{
    public void Play(Character _character)
    {
        foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Play(false);
        foreach (var emitter in GetComponentsInChildren<VFXParticlesOnWeapon>()) emitter.Follow(_character);
        Console.WriteLine(Effect.Now + " VFX " + name + " plays at " + transform.position + " under "
            + (transform.parent ? Effect.PathOf(transform.parent) : "the world"));
    }
}

/// <summary>An emitter that follows the character's weapon in a slot.</summary>
public class VFXParticlesOnWeapon : MonoBehaviour
{
    public Weapon.WeaponSlot Slot;
    public bool CheckSkinnedMeshRenderer;

    private Weapon m_weapon;

    internal void Follow(Character character)
    {
        m_weapon = character ? (Slot == Weapon.WeaponSlot.MainHand ? character.CurrentWeapon : character.LeftHandWeapon) : null;
        Console.WriteLine(Effect.Now + " emitter " + name + " follows " + (m_weapon ? m_weapon.Name : "no weapon") + " in the " + Slot
            + (CheckSkinnedMeshRenderer ? ", skinned meshes included" : ""));
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (m_weapon && m_weapon.CurrentVisual) transform.position = m_weapon.CurrentVisual.transform.position;
    }
}

public class PlayVFX : Effect
{
    public enum e_ParentMode
    {
        /// <summary>Under the status, so it moves with the character.</summary>
        Normal,
        /// <summary>Under the character itself.</summary>
        Character,
        /// <summary>In the world, where it started.</summary>
        World,
    }

    public bool HitPos;
    public e_ParentMode ParentMode;
    public bool VfxAlreadyInst;
    public VFXSystem VFX;

    private VFXSystem m_startVFX;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (!m_startVFX)
        {
            if (!VFX) return;
            m_startVFX = VfxAlreadyInst ? VFX : Instantiate(VFX);
        }
        var parent = ParentMode == e_ParentMode.Normal ? transform
            : ParentMode == e_ParentMode.Character && _affectedCharacter ? _affectedCharacter.transform : null;
        m_startVFX.transform.SetParent(parent, false);
        m_startVFX.transform.position = _affectedCharacter ? _affectedCharacter.transform.position : transform.position;
        m_startVFX.gameObject.SetActive(true);
        m_startVFX.Play(_affectedCharacter);
    }
}
