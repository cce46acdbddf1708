// Stand-in for the game's status machinery (global namespace): effects, statuses, the status
// manager of each character and the game's own effect types that the plug-in names. Plain
// behaviour written from what the plug-in calls; the game's own code is not here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public abstract class Effect : MonoBehaviour
{
    /// <summary>Seconds between the effect's activation and its action.</summary>
    public float Delay;

    protected EffectSynchronizer m_parentSynchronizer;

    private void Awake()
    {
        m_parentSynchronizer = GetComponentInParent<EffectSynchronizer>();
    }

    protected abstract void ActivateLocally(Character _affectedCharacter, object[] _infos);

    /// <summary>Acts on the character, after <see cref="Delay"/> when there is one.</summary>
    public void Affect(Character _affectedCharacter)
    {
        if (Delay > 0f) StartCoroutine(AffectLater(_affectedCharacter));
        else ActivateLocally(_affectedCharacter, new object[0]);
    }

    private IEnumerator AffectLater(Character character)
    {
        yield return new WaitForSeconds(Delay);
        ActivateLocally(character, new object[0]);
    }

    /// <summary>The names from the root down to the transform.</summary>
    internal static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

    internal static string Now => "[" + Time.time.ToString("F2", CultureInfo.InvariantCulture) + "]";
}

public class EffectSynchronizer : MonoBehaviour
{
    public Character OwnerCharacter { get; internal set; }
}

/// <summary>Another object that can carry a status's effects.</summary>
public class EffectSignature : MonoBehaviour
{
}

public class StatusEffect : EffectSynchronizer
{
    public string IdentifierName;

    /// <summary>Seconds the status lasts; 0 = until removed.</summary>
    public float Lifespan;

    public EffectSignature StatusEffectSignature;
    public Transform SpecialFXPrefab;
    public GlobalAudioManager.Sounds SpecialSFX;

    private string m_uid;
    internal float m_addedAt;
    internal Character m_affected;

    /// <summary>New for each instance.</summary>
    public string UID => m_uid ?? (m_uid = UIDs.Next("status"));

    internal void Activate()
    {
        foreach (var effect in GetComponentsInChildren<Effect>(true)) effect.Affect(m_affected);
    }
}

/// <summary>Removes a status from the character it acts on.</summary>
public class RemoveStatusEffect : Effect
{
    public string StatusIdentifier;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (_affectedCharacter && _affectedCharacter.StatusEffectMngr.GetStatusEffectOfName(StatusIdentifier))
            _affectedCharacter.StatusEffectMngr.RemoveStatusWithIdentifierName(StatusIdentifier);
    }
}

public class PlaySoundEffect : Effect
{
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
    }
}

public class ShootBlast : Effect
{
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Console.WriteLine(Now + " blast shot from " + (_affectedCharacter ? _affectedCharacter.Name : name));
    }
}

public class StatusEffectManager : MonoBehaviour
{
    private Character m_character;
    private readonly List<StatusEffect> m_statuses = new List<StatusEffect>();
    private readonly Dictionary<string, float> m_buildUps = new Dictionary<string, float>();

    public List<StatusEffect> Statuses => m_statuses;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>
    /// Adds a copy of the status under the character. The client that controls the character
    /// activates it at once; the others get that client's activation message a frame later.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _dealer, string[] _loadData)
    {
        if (!_statusEffect) return null;
        var status = Instantiate(_statusEffect, m_character.transform);
        status.name = _statusEffect.IdentifierName;
        status.OwnerCharacter = _dealer ? _dealer : m_character;
        status.m_affected = m_character;
        status.m_addedAt = Time.time;
        m_statuses.Add(status);
        status.gameObject.SetActive(true);
        Console.WriteLine(Effect.Now + " " + m_character.Name + " + " + status.IdentifierName
            + (status.OwnerCharacter != m_character ? " (from " + status.OwnerCharacter.Name + ")" : ""));
        if (m_character.IsPhotonPlayerLocal) status.Activate();
        else StartCoroutine(ActivationMessage(status.UID));
        return status;
    }

    private IEnumerator ActivationMessage(string uid)
    {
        yield return null;
        OnReceiveActivatedStatusEffects(uid);
    }

    /// <summary>The controlling client's message that a status was activated.</summary>
    public void OnReceiveActivatedStatusEffects(string _statusUID)
    {
        var status = m_statuses.Find(s => s && s.UID == _statusUID);
        if (status) status.Activate();
    }

    /// <summary>Adds the status once its build-up reaches 100.</summary>
    public void AddStatusEffectBuildUp(StatusEffect _statusEffect, float _buildUpValue, Character _dealerChar)
    {
        if (!_statusEffect) return;
        var id = _statusEffect.IdentifierName;
        m_buildUps.TryGetValue(id, out var total);
        total += _buildUpValue;
        Console.WriteLine(Effect.Now + " " + m_character.Name + " build-up of " + id + ": " + total.ToString(CultureInfo.InvariantCulture));
        if (total >= 100f)
        {
            total = 0f;
            AddStatusEffect(_statusEffect, _dealerChar, null);
        }
        m_buildUps[id] = total;
    }

    public StatusEffect GetStatusEffectOfName(string _statusName) =>
        m_statuses.Find(s => s && s.IdentifierName == _statusName);

    public void RemoveStatusWithIdentifierName(string _identifier)
    {
        foreach (var status in m_statuses.ToArray())
            if (status && status.IdentifierName == _identifier) Remove(status);
    }

    private void Remove(StatusEffect status)
    {
        m_statuses.Remove(status);
        Destroy(status.gameObject);
        Console.WriteLine(Effect.Now + " " + m_character.Name + " - " + status.IdentifierName);
    }

    private void LateUpdate()
    {
        foreach (var status in m_statuses.ToArray())
            if (status && status.Lifespan > 0f && Time.time - status.m_addedAt >= status.Lifespan) Remove(status);
    }
}

/// <summary>Unique identifiers for characters, items and statuses.</summary>
public static class UIDs
{
    private static int s_next;

    public static string Next(string kind) => kind + "-" + (++s_next);
}
