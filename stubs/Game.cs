// Stand-in for the game's own classes (a host): plain fields, and damage that lowers health by the
// hit's total.
using UnityEngine;

public interface Interactable { }

public interface Hoverable { }

public class CraftingStation : MonoBehaviour, Interactable, Hoverable { }

public class Location : MonoBehaviour { }

public class TerrainModifier : MonoBehaviour { }

public class ItemDrop : MonoBehaviour { }

public class EffectList { }

public class ZNetView : MonoBehaviour { public bool m_persistent; }

public class Piece : MonoBehaviour
{
    public string m_name, m_description;
    public bool m_groundOnly, m_canBeRemoved, m_clipGround;
    public Requirement[] m_resources;
    public Sprite m_icon;
    public EffectList m_placeEffect;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount, m_amountPerLevel;
        public bool m_recover;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public float m_health = 100f;
    public bool m_noRoofWear, m_noSupportWear;
    public MaterialType m_materialType;
    public EffectList m_destroyedEffect, m_hitEffect;

    /// <summary>
    /// The raw total is subtracted at once, with none of the game's resistances or networking.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class HitData
{
    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public struct DamageTypes
    {
        /// <summary>
        /// There are only three damage types here, fewer than in the game.
        /// </summary>
        public float m_blunt, m_fire, m_lightning;

        public float GetTotalDamage() => m_blunt + m_fire + m_lightning;
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public int m_toolTier;
    public float m_attackForce;
    public bool m_hitProps = true, m_hitCharacters = true, m_hitFriendly = true, m_hitOwner = true;

    private void OnEnable() { }
}
