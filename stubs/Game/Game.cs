// Stand-in for the game's own types: the menus, the cards and the effects that cards add. Written
// from the plugin's calls so that it runs on .NET; it is not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

/// <summary>Keeps the stack of open pages; only the top one shows.</summary>
public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    private readonly List<ListMenuPage> _open = new();

    private void Awake() => instance = this;

    internal void Open(ListMenuPage page)
    {
        if (_open.Count > 0)
            _open[^1].Hide();
        _open.Add(page);
        page.IsOpen = true;
        page.Show();
    }

    public void CloseTopPage()
    {
        if (_open.Count == 0)
            return;
        var top = _open[^1];
        _open.RemoveAt(_open.Count - 1);
        top.IsOpen = false;
        top.Hide();
        if (_open.Count > 0)
            _open[^1].Show();
    }
}

public class ListMenuPage : MonoBehaviour
{
    public float barHeight;
    private ListMenuButton firstSelected = null;

    public bool IsOpen { get; internal set; }

    public void Open() => ListMenu.instance.Open(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        gameObject.SetActive(true);
        if (firstSelected != null)
            EventSystem.current.SetSelectedGameObject(firstSelected.gameObject);
    }

    public void Hide() => gameObject.SetActive(false);
}

public class ListMenuButton : MonoBehaviour
{
    public bool hideBar;
    public float setBarHeight;
}

/// <summary>Shows its localized string in Text and follows locale changes.</summary>
public class UILocalizedString : MonoBehaviour
{
    public TextMeshProUGUI Text;
    internal LocalizedString m_localizedString;
    private UnityEvent m_onStringUpdated = new();

    private void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        OnLocaleChanged(null);
    }

    private void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;

    private void OnLocaleChanged(Locale locale)
    {
        if (m_localizedString == null)
            return;
        Text.text = m_localizedString.GetLocalizedString();
        m_onStringUpdated.Invoke();
    }

    public void ResetReference(string text)
    {
        m_localizedString = null;
        Text.text = text;
    }
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public ListMenuPage MainMenu;

    private void Awake() => instance = this;
}

public class EscapeMenuHandler : MonoBehaviour
{
    public bool isOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleEsc() => isOpen = !isOpen;
}

public class Optionshandler : MonoBehaviour
{
    public static Optionshandler instance;
    internal Transform m_optionsRoot;

    private void Awake() => instance = this;
}

public class DebugFPS : MonoBehaviour
{
    internal TextMeshProUGUI m_frameRateText;
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards;

    private void Awake() => instance = this;
}

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }

    public string cardName = "", cardDescription = "";
    public Rarity rarity;
    public bool AffectsBlock;
    public CardInfoStat[] cardStats;
    /// <summary>Set by the scene to the card's entry in the "Cards" table when it has a description.</summary>
    public LocalizedString LocalizedCardDescription;

    public string CardName => cardName;
    public string CardDescription => LocalizedCardDescription?.GetLocalizedString() ?? "";
}

public class CardInfoStat
{
    public bool positive;
    public LocalizedString LocalizedStat;
}

public class Gun : MonoBehaviour
{
    public float damage = 1f, bulletDamageMultiplier = 1f, percentageDamage, attackSpeed = 1f, reloadTime = 1f, reloadTimeAdd,
        ammoReg, projectileSpeed = 1f, projectielSimulatonSpeed = 1f, projectileSize, size, gravity = 1f, spread,
        multiplySpread = 1f, evenSpread, drag, timeBetweenBullets, knockback = 1f, recoilMuiltiplier = 1f, slow, destroyBulletAfter;
    public int ammo, reflects, smartBounce, randomBounces, bulletPortal, bursts, numberOfProjectiles;
    public bool ignoreWalls, unblockable, lockGunToDefault, useCharge, dontAllowAutoFire;
    public GameObject[] projectiles, objectsToSpawn;
}

public class Block : MonoBehaviour
{
    public float cdMultiplier = 1f, cdAdd, forceToAdd, forceToAddUp, healing;
    public int additionalBlocks;
    public bool autoBlock;
    public List<GameObject> objectsToSpawn = new();
}

public class CharacterStatModifiers : MonoBehaviour
{
    public GameObject AddObjectToPlayer;
    public float lifeSteal;
}

public class ReloadTigger : MonoBehaviour
{
    public UnityEvent outOfAmmoEvent = new();
}

/// <summary>The block itself happens in the game, which is not rebuilt here.</summary>
public class PlayerDoBlock : MonoBehaviour
{
    public void DoBlock() { }
}

public class PlayerInRangeTrigger : MonoBehaviour
{
    public enum TargetType { Any, Self, OtherPlayer }
    public TargetType targetType;
    public UnityEvent triggerEvent = new();
}

public class RegenerateAfterStandStill : MonoBehaviour
{
    public float heal;
}

/// <summary>The damage itself happens in the game, which is not rebuilt here.</summary>
public class DealDamageToPlayer : MonoBehaviour
{
    public enum TargetPlayer { Own, Other }
    public float damage;
    public TargetPlayer targetPlayer;

    public void Go() { }
}
