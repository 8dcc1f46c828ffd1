/*
 * Filters and sorts cards for the catalog by rarity, by a category and by a case-insensitive text
 * search over names and descriptions. A category is matched from two sources. The first is the
 * localization keys of each card's stat lines, mapped through GetProperty. The second is the
 * card's Gun, Block and CharacterStatModifiers components, checked for values that differ from
 * their neutral defaults. Attack and Block have their own checks, and every other category except
 * All goes through HasProperty. Everything is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Localization.Settings;

namespace RoundsCardsOverview.Plugin;

internal static class CardCatalogData
{
    /// <summary>
    /// The culture falls back from the selected locale to the current culture. A search that is
    /// empty after trimming keeps every card, and search itself must not be null. The description
    /// is searched only when its localized reference is non-empty. The result is a fresh array, so
    /// later changes to the source don't affect it.
    /// </summary>
    internal static IReadOnlyList<CardInfo> Filter(
        IEnumerable<CardInfo> cards,
        string search,
        CardInfo.Rarity? rarity,
        CardCatalogType type,
        CardCatalogSort sort,
        CultureInfo culture = null)
    {
        culture ??= LocalizationSettings.SelectedLocale?.Identifier.CultureInfo ?? CultureInfo.CurrentCulture;
        var query = search.Trim();
        var filtered = cards
            .Where(card => card != null && (rarity == null || card.rarity == rarity.Value) && MatchesType(card, type))
            .Select(card => (Card: card, Name: card.CardName))
            .Where(entry => query.Length == 0
                || Contains(culture, entry.Name, query)
                || (entry.Card.LocalizedCardDescription is { IsEmpty: false }
                    && Contains(culture, entry.Card.CardDescription, query)));
        // Display names are compared case-insensitively under the chosen culture, and the Unity
        // object name then breaks any remaining ties ordinally, which keeps the order stable.
        var names = StringComparer.Create(culture, true);
        return filtered
            .OrderByDescending(entry => sort == CardCatalogSort.Rarity ? (int)entry.Card.rarity : 0)
            .ThenBy(entry => entry.Name, names)
            .ThenBy(entry => entry.Card.name, StringComparer.Ordinal)
            .Select(entry => entry.Card)
            .ToArray();
    }

    private static bool Contains(CultureInfo culture, string value, string query) =>
        culture.CompareInfo.IndexOf(value, query, CompareOptions.IgnoreCase) >= 0;

    private static bool MatchesType(CardInfo card, CardCatalogType type) => type switch
    {
        CardCatalogType.Attack => AffectsAttack(card),
        CardCatalogType.Block => AffectsBlock(card),
        CardCatalogType.All => true,
        _ => HasProperty(card, type)
    };

    /// <summary>
    /// Stat lines are checked first and the Gun component is checked second. A reload stat is
    /// ignored when the card blocks on running out of ammo and that stat is not positive, because
    /// such a card is expected to change reload anyway.
    /// </summary>
    private static bool AffectsAttack(CardInfo card)
    {
        var blocksOnOutOfAmmo = BlocksOnOutOfAmmo(card);
        foreach (var stat in card.cardStats ?? Array.Empty<CardInfoStat>())
        {
            var key = GetStatKey(stat);
            var property = GetProperty(key);
            if ((property != CardCatalogType.ReloadTime || !blocksOnOutOfAmmo || stat.positive)
                && (property is (CardCatalogType.ReloadTime or CardCatalogType.AttackSpeed
                        or CardCatalogType.Spread or CardCatalogType.Recoil or CardCatalogType.KnockbackIntensity
                        or CardCatalogType.Ammo or CardCatalogType.ProjectilesPerShot)
                    || key is "STAT_AMMO" or "STAT_BULLETS"))
                return true;
        }
        var gun = card.GetComponent<Gun>();
        if (gun == null)
            return false;
        // For out-of-ammo blockers only a faster reload counts: reloadTime 0.8 counts, 1.5 does
        // not. For other cards any value other than 1 and 0 counts.
        var reloadChanged = blocksOnOutOfAmmo
            ? gun.reloadTime < 1f || gun.reloadTimeAdd < 0f
            : gun.reloadTime != 1f || gun.reloadTimeAdd != 0f;
        // The card counts as affecting attack unless every listed field holds its neutral value
        // and there are no projectile or spawn arrays with entries.
        return !(gun.damage == 1f && gun.bulletDamageMultiplier == 1f && gun.percentageDamage == 0f
            && gun.attackSpeed == 1f && !reloadChanged && gun.ammo == 0 && gun.ammoReg == 0f
            && gun.projectileSpeed == 1f && gun.projectielSimulatonSpeed == 1f && gun.projectileSize == 0f
            && gun.size == 0f && gun.gravity == 1f && gun.spread == 0f && gun.multiplySpread == 1f
            && gun.evenSpread == 0f && gun.drag == 0f && gun.reflects == 0 && gun.smartBounce == 0
            && gun.randomBounces == 0 && gun.bulletPortal == 0 && gun.bursts == 0
            && gun.numberOfProjectiles == 0 && gun.timeBetweenBullets == 0f && gun.knockback == 1f
            && gun.recoilMuiltiplier == 1f && gun.slow == 0f && gun.destroyBulletAfter == 0f
            && !gun.ignoreWalls && !gun.unblockable && !gun.lockGunToDefault && !gun.useCharge
            && !gun.dontAllowAutoFire && (gun.projectiles is not { Length: > 0 })
            && (gun.objectsToSpawn is not { Length: > 0 }));
    }

    /// <summary>
    /// Looks for a ReloadTigger under the object the card adds to the player, including inactive
    /// children. Returns true only when an inspector-set listener on its out-of-ammo event calls
    /// DoBlock on a PlayerDoBlock. Listeners added at runtime are not counted.
    /// </summary>
    private static bool BlocksOnOutOfAmmo(CardInfo card)
    {
        var addObject = card.GetComponent<CharacterStatModifiers>()?.AddObjectToPlayer;
        var reload = addObject == null ? null : addObject.GetComponentInChildren<ReloadTigger>(true);
        var outOfAmmo = reload == null ? null : reload.outOfAmmoEvent;
        if (outOfAmmo == null)
            return false;
        for (var i = 0; i < outOfAmmo.GetPersistentEventCount(); i++)
            if (outOfAmmo.GetPersistentTarget(i) is PlayerDoBlock
                && outOfAmmo.GetPersistentMethodName(i) == "DoBlock")
                return true;
        return false;
    }

    /// <summary>
    /// Checks the card flag or a block-cooldown stat line first. Failing that, it checks the first
    /// Block in the card's children for any non-default value.
    /// </summary>
    private static bool AffectsBlock(CardInfo card)
    {
        if (card.AffectsBlock
            || (card.cardStats ?? Array.Empty<CardInfoStat>()).Any(stat => GetStatKey(stat) == "STAT_BLOCK_COOLDOWN"))
            return true;
        var block = card.GetComponentInChildren<Block>();
        return block != null
            && (block.cdMultiplier != 1f
                || block.cdAdd != 0f
                || block.forceToAdd != 0f
                || block.forceToAddUp != 0f
                || block.additionalBlocks != 0
                || block.healing != 0f
                || block.autoBlock
                || (block.objectsToSpawn is { Count: > 0 }));
    }

    /// <summary>
    /// Returns null for a null stat or a missing localized reference. For an id reference it looks
    /// the key up through the table's shared data, giving null if the table is not found.
    /// </summary>
    internal static string GetStatKey(CardInfoStat stat)
    {
        var reference = stat?.LocalizedStat;
        if (reference == null)
            return null;
        var tableReference = reference.TableEntryReference;
        return tableReference.ReferenceType == UnityEngine.Localization.Tables.TableEntryReference.Type.Id
            ? LocalizationSettings.StringDatabase.GetTable(reference.TableReference)?.SharedData.GetKey(tableReference.KeyId)
            : tableReference.Key;
    }

    /// <summary>
    /// A null or unknown key maps to Other. Both reload keys map to ReloadTime.
    /// </summary>
    private static CardCatalogType GetProperty(string key) => key switch
    {
        "STAT_HP" => CardCatalogType.Health,
        "STAT_DMG" => CardCatalogType.Damage,
        "STAT_BULLET_SPEED" => CardCatalogType.ProjectileSpeed,
        "STAT_ATKSPD" => CardCatalogType.AttackSpeed,
        "STAT_BULLET_BOUNCES" => CardCatalogType.Bounces,
        "STAT_RELOAD_SPEED" or "STAT_RELOAD_TIME" => CardCatalogType.ReloadTime,
        "STAT_LIFE_STEAL" => CardCatalogType.LifeSteal,
        _ => CardCatalogType.Other
    };

    /// <summary>
    /// A stat line whose key is unknown or unresolved maps to Other, so Other matches any card with
    /// such a line. Only LifeSteal, ProjectileSpeed and Bounces fall back to component checks;
    /// other categories depend on stat lines alone.
    /// </summary>
    private static bool HasProperty(CardInfo card, CardCatalogType type)
    {
        if ((card.cardStats ?? Array.Empty<CardInfoStat>()).Any(stat => stat != null && GetProperty(GetStatKey(stat)) == type))
            return true;
        if (type == CardCatalogType.LifeSteal)
            return HasLifeStealEffect(card);
        if (type is not (CardCatalogType.ProjectileSpeed or CardCatalogType.Bounces))
            return false;
        var gun = card.GetComponent<Gun>();
        return gun != null && (type == CardCatalogType.Bounces
            ? gun.reflects != 0
            : gun.projectileSpeed != 1f);
    }

    /// <summary>
    /// Counts a nonzero lifeSteal value. It also counts a drain effect, which needs all of these: a
    /// self-targeted range trigger on the added object, a positive RegenerateAfterStandStill heal
    /// on it, and an inspector-set Go call on a DealDamageToPlayer that deals positive damage to
    /// the other player.
    /// </summary>
    private static bool HasLifeStealEffect(CardInfo card)
    {
        var stats = card.GetComponent<CharacterStatModifiers>();
        if (stats == null)
            return false;
        if (stats.lifeSteal != 0)
            return true;
        if (stats.AddObjectToPlayer == null)
            return false;
        var trigger = stats.AddObjectToPlayer.GetComponentInChildren<PlayerInRangeTrigger>(true);
        if (trigger == null || trigger.targetType != PlayerInRangeTrigger.TargetType.Self)
            return false;
        var regeneration = trigger.GetComponent<RegenerateAfterStandStill>();
        if (regeneration == null || regeneration.heal <= 0f)
            return false;
        var triggerEvent = trigger.triggerEvent;
        if (triggerEvent == null)
            return false;
        for (var i = 0; i < triggerEvent.GetPersistentEventCount(); i++)
            if (triggerEvent.GetPersistentTarget(i) is DealDamageToPlayer damage
                && damage.damage > 0f
                && damage.targetPlayer == DealDamageToPlayer.TargetPlayer.Other
                && triggerEvent.GetPersistentMethodName(i) == "Go")
                return true;
        return false;
    }
}
