// Stand-in for the game's creature classes (Character, Humanoid, Player, BaseAI, MonsterAI, Tameable,
// Procreation, Growup, EggGrow, Sadle, ZSyncAnimation), which can't be had here.
// Private fields keep the game's names, since the mod reads them by reflection.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private ZNetView m_nview;
    private float m_waterLevel;
    private float m_tarLevel;
}

public class Humanoid : Character
{
    private float m_attackDrawTime;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces) { }
}

public class Player : Humanoid { }

public class BaseAI : MonoBehaviour
{
    private Tameable m_tamable;
    private ZSyncAnimation m_animator;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HavePath(Vector3 target) => true;
}

public class MonsterAI : BaseAI { }

public class Tameable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSaddle() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetRemainingTime() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetName(long sender, string name, string authorId) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSaddle(bool enabled) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame() { }
}

public class Procreation : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private Tameable m_tameable;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsPregnant() => false;
}

public class Growup : MonoBehaviour
{
    private ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetPrefab() => null;
}

public class EggGrow : MonoBehaviour
{
    private ZNetView m_nview;
    private ItemDrop m_item;
}

public class Sadle : MonoBehaviour
{
    private ZNetView m_nview;
    private int m_speed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsLocalUser() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetStamina(float stamina) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseStamina(float v) { }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
}
