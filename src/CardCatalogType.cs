namespace RoundsCardsOverview.Plugin;

/// <summary>
/// The first eleven values follow the type dropdown's options, because its index is cast to this
/// type. The rest are only used by the attack rule.
/// </summary>
internal enum CardCatalogType
{
    All,
    Attack,
    Block,
    Health,
    Damage,
    ProjectileSpeed,
    AttackSpeed,
    Bounces,
    ReloadTime,
    LifeSteal,
    Other,
    Spread,
    Recoil,
    KnockbackIntensity,
    Ammo,
    ProjectilesPerShot
}
